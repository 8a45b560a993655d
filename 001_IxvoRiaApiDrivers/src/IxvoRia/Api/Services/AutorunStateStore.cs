using System.Collections.Concurrent;

namespace IxvoRia.Api.Services;

/// <summary>
/// Tracks the "is an autorun / plan currently executing on this telescope?" state driven by
/// AsiAir events (see <see cref="AsiAirEventDispatcher"/>). Keyed by telescope id so
/// multi-instance deployments stay isolated.
/// </summary>
public sealed class AutorunStateStore
{
    /// <summary>
    /// Snapshot and page live in separate maps, so updating one never touches the other atomically.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AutorunSnapshot> _byTelescope = new();
    private readonly ConcurrentDictionary<Guid, string> _pageByTelescope = new();

    public AutorunSnapshot? Get(Guid telescopeId)
        => _byTelescope.TryGetValue(telescopeId, out var snap) ? snap : null;

    public void Set(Guid telescopeId, AutorunSnapshot snapshot)
    {
        // The last writer wins; concurrent Sequence events may store out of order.
        _byTelescope[telescopeId] = snapshot;
    }

    /// <summary>The AsiAir page the user is currently viewing (last page observed). "plan" if unknown.</summary>
    public string GetPage(Guid telescopeId)
        => _pageByTelescope.TryGetValue(telescopeId, out var page) ? page : "plan";

    public void SetPage(Guid telescopeId, string page)
    {
        _pageByTelescope[telescopeId] = page;
    }

    /// <summary>
    /// Afterwards Get returns null and GetPage falls back to "plan".
    /// </summary>
    public void Clear(Guid telescopeId)
    {
        _byTelescope.TryRemove(telescopeId, out _);
        _pageByTelescope.TryRemove(telescopeId, out _);
    }
}
