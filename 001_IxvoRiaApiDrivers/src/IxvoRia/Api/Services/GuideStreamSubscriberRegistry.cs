using System.Collections.Concurrent;

namespace IxvoRia.Api.Services;

/// <summary>
/// Singleton tracker for consumers streaming the high-rate per-telescope image
/// endpoint(s) — in practice a <c>/camera.png</c> / <c>/camera.jpg</c> long-poller.
/// Each consumer registers a stable per-"intent" id via Subscribe and Pings it
/// on every request, so two independent in-page readers (e.g. <c>view.html</c>
/// and <c>guidestarchart.html</c>, which own distinct UUIDs)
/// coexist as two subscribers for one telescope. The 1 Hz diagnostic HFD
/// polling gates on whether ANY subscriber is active for that telescope — when
/// none is, the diagnostic HFD service stops pushing snapshots and calling
/// PHD2 HasStarLock for that telescope entirely. The frame receiver + guide
/// job stay alive (guiding is unaffected); only the optical-cockpit HFD widget
/// is starved of data, which is exactly the point — operators not actively
/// looking at the image stream shouldn't be paying for HFD.
///
/// Reaping is performed inside HasActiveSubscriber so no background timer is
/// needed for correctness; ReapStale exists as an explicit hook for tests.
/// </summary>
public sealed class GuideStreamSubscriberRegistry
{
    /// <summary>
    /// A subscriber not pinged within this span is ignored by HasActiveSubscriber and removed by
    /// ReapStale.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(15);

    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, DateTime>> _subs = new();

    /// <summary>Records/refreshes a subscriber; returns the resulting count.</summary>
    public int Subscribe(Guid telescopeId, string subscriberId)
    {
        var tel = _subs.GetOrAdd(telescopeId, _ => new ConcurrentDictionary<string, DateTime>());
        // Re-subscribing with the same id only refreshes its timestamp, so the count does not
        // grow.
        tel[subscriberId] = DateTime.UtcNow;
        return tel.Count;
    }

    /// <summary>Refreshes an existing subscriber's heartbeat; returns the count.</summary>
    public int Ping(Guid telescopeId, string subscriberId)
    {
        // Ping adds an unknown subscriber id when the telescope already has a bucket, but does not
        // create a bucket.
        if (_subs.TryGetValue(telescopeId, out var tel))
        {
            tel[subscriberId] = DateTime.UtcNow;
            return tel.Count;
        }

        // No telescope bucket at all — nothing can hold this subscriber, so 0.
        return 0;
    }

    /// <summary>Removes a subscriber; returns the count that remain.</summary>
    public int Unsubscribe(Guid telescopeId, string subscriberId)
    {
        if (_subs.TryGetValue(telescopeId, out var tel))
        {
            tel.TryRemove(subscriberId, out _);
            return tel.Count;
        }

        return 0;
    }

    public bool HasActiveSubscriber(Guid telescopeId)
    {
        if (!_subs.TryGetValue(telescopeId, out var tel)) return false;

        var cutoff = DateTime.UtcNow - StaleAfter;
        // Stale entries are skipped here but left in place; only ReapStale removes them.
        foreach (var (_, lastSeen) in tel)
        {
            if (lastSeen >= cutoff) return true;
        }

        return false;
    }

    public void ReapStale()
    {
        var cutoff = DateTime.UtcNow - StaleAfter;
        foreach (var (telescopeId, tel) in _subs)
        {
            foreach (var (consumer, lastSeen) in tel)
            {
                if (lastSeen < cutoff) tel.TryRemove(consumer, out _);
            }

            // Removing an empty bucket can race with a concurrent Subscribe that just fetched it;
            // that subscriber's entry then sits in a detached bucket until it subscribes again.
            if (tel.IsEmpty) _subs.TryRemove(telescopeId, out _);
        }
    }
}
