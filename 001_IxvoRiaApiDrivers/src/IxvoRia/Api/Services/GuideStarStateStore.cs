/*
 * Keeps one GuideStarState value per telescope id in a concurrent dictionary. Each setter replaces
 * only its own fields through a with-expression, so lock position, pixel scale and camera size can
 * arrive in any order without erasing each other. Get returns Empty for unknown ids, ClearLock
 * keeps scale and dimensions, and Clear drops the whole entry.
 */
using System.Collections.Concurrent;

namespace IxvoRia.Api.Services;

/// <summary>
/// Singleton server-side mirror of the guide-star chart's render state
/// (lock position, pixel scale, camera dimensions). Detached from
/// <see cref="Pages.Tpv.GuideStarChart"/> so the cropped-stream endpoint
/// can read the same .NET-authoritative lock the chart paints — without
/// duplicating PHD2-queried state in JS.
/// </summary>
public sealed class GuideStarStateStore
{
    /// <summary>
    /// Values are readonly record structs, so a caller of Get holds a copy that later updates
    /// cannot change.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, GuideStarState> _byTelescope = new();

    public GuideStarState Get(Guid telescopeId)
        => _byTelescope.TryGetValue(telescopeId, out var s) ? s : GuideStarState.Empty;

    /// <summary>
    /// The first call for a telescope creates an entry whose pixel scale and camera size stay zero
    /// until their own setters run.
    /// </summary>
    public void SetLockPosition(Guid telescopeId, double x, double y)
        => _byTelescope.AddOrUpdate(
            telescopeId,
            _ => new GuideStarState
            {
                LockX = x,
                LockY = y,
                HasLock = true,
            },
            (_, cur) => cur with
            {
                LockX = x,
                LockY = y,
                HasLock = true,
            });

    public void SetPixelScale(Guid telescopeId, double arcsecPerPx)
        => _byTelescope.AddOrUpdate(
            telescopeId,
            _ => new GuideStarState { PixelScaleArcsec = arcsecPerPx },
            (_, cur) => cur with { PixelScaleArcsec = arcsecPerPx });

    public void SetCameraDimensions(Guid telescopeId, int w, int h)
        => _byTelescope.AddOrUpdate(
            telescopeId,
            _ => new GuideStarState { CamWidth = w, CamHeight = h },
            (_, cur) => cur with { CamWidth = w, CamHeight = h });

    /// <summary>
    /// For an unknown id this adds an Empty entry, which Get reports the same as no entry.
    /// </summary>
    public void ClearLock(Guid telescopeId)
        => _byTelescope.AddOrUpdate(
            telescopeId,
            _ => GuideStarState.Empty,
            (_, cur) => cur with { HasLock = false, LockX = 0, LockY = 0 });

    public void Clear(Guid telescopeId)
        => _byTelescope.TryRemove(telescopeId, out _);
}

public readonly record struct GuideStarState(
    bool HasLock,
    double LockX,
    double LockY,
    double PixelScaleArcsec,
    int CamWidth,
    int CamHeight)
{
    /// <summary>
    /// Equal to default(GuideStarState), since every field is false or zero.
    /// </summary>
    public static GuideStarState Empty => new(false, 0, 0, 0, 0, 0);
}
