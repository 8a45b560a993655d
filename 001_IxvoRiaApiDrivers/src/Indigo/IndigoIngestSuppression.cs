using System;
using System.Collections.Concurrent;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Lets short-lived INDIGO sessions (such as a workshop capture) declare that
/// ingest-task cancellations on a controller are their own, for a bounded
/// wall-clock window. Entries expire on their own, so a caller that exits
/// without disposing its lease cannot suppress the controller's cancellation
/// tracking forever.
/// </summary>
public sealed class IndigoIngestSuppression
{
    /// <summary>
    /// Controller id to its live leases, each keyed by a per-call token and holding its UTC expiry;
    /// several overlapping captures on one controller each hold their own entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, DateTimeOffset>> _leases = new();

    /// <summary>
    /// Declares ingest-task cancellations on <paramref name="controllerId"/>
    /// expected for up to <paramref name="maxDuration"/>. Dispose (or let the
    /// duration elapse) to resume cancellation tracking.
    /// </summary>
    public IDisposable Suppress(Guid controllerId, TimeSpan maxDuration)
    {
        var set = _leases.GetOrAdd(controllerId, _ => new ConcurrentDictionary<Guid, DateTimeOffset>());
        // A fresh token per call keeps one capture's dispose from removing another's lease.
        var token = Guid.NewGuid();
        set[token] = DateTimeOffset.UtcNow + maxDuration;
        return new Lease(set, token);
    }

    /// <summary>True while any unexpired lease covers the controller.</summary>
    public bool IsSuppressed(Guid controllerId)
    {
        if (!_leases.TryGetValue(controllerId, out var set)) return false;
        var now = DateTimeOffset.UtcNow;
        var active = false;
        // Prunes expired leases as a side effect of the query; concurrent enumeration and removal
        // are permitted on ConcurrentDictionary.
        foreach (var (k, expiry) in set)
        {
            // An expiry equal to now counts as lapsed.
            if (expiry <= now) set.TryRemove(k, out _);
            else active = true;
        }
        return active;
    }

    private sealed class Lease : IDisposable
    {
        private readonly ConcurrentDictionary<Guid, DateTimeOffset> _leases;
        private readonly Guid _id;
        public Lease(ConcurrentDictionary<Guid, DateTimeOffset> leases, Guid id)
        {
            _leases = leases;
            _id = id;
        }
        /// <summary>
        /// Removing an already expired or pruned entry is a no-op, so disposing late or twice is
        /// harmless.
        /// </summary>
        public void Dispose() => _leases.TryRemove(_id, out _);
    }
}
