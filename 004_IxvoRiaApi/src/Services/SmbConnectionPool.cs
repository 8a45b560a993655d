using System.Collections.Concurrent;

using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Services;

/// <summary>
/// A bounded pool of SMB connections per controller. Each fresh login costs
/// several round-trips.
///
/// Returning a connection to the pool keeps its session alive, so the next
/// operation against the same controller skips login entirely. Probing before
/// reuse means a drop the library wouldn't otherwise surface costs one
/// lightweight round-trip, not a mid-operation failure.
///
/// Two connections per controller, not one, so that two operations against the
/// same controller can run at the same time instead of being serialized.
/// </summary>
public sealed class SmbConnectionLease : IDisposable
{
    /// <summary>
    /// Valid only until the lease is disposed; after that the connection may be pooled and handed
    /// to another caller.
    /// </summary>
    public SmbConnection Connection { get; }
    private Action? release;

    internal SmbConnectionLease(SmbConnection connection, Action release)
    {
        Connection = connection;
        this.release = release;
    }

    public void Dispose()
    {
        // Exchange to null makes disposal idempotent: a second Dispose, even on another thread,
        // finds null and does not return the connection or release the gate slot twice.
        var r = Interlocked.Exchange(ref release, null);
        r?.Invoke();
    }
}

public sealed class SmbConnectionPool : ISmbConnectionPool, IDisposable
{
    /// <summary>
    /// No connection back within this window: the work is wedged or the controller
    /// gone. Failing beats blocking an HTTP thread indefinitely.
    /// </summary>
    internal static readonly TimeSpan AcquireTimeout = TimeSpan.FromSeconds(30);

    private sealed class Entry
    {
        public string? Key;
        /// <summary>
        /// Counts leases out, not idle connections: a slot is taken on acquire and given back only
        /// by Return or the acquire's own failure path.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(2, 2);
        /// <summary>
        /// Guards Key and Idle together, so a key change and the purge of idle connections are seen
        /// as one step.
        /// </summary>
        public readonly object Sync = new();
        public readonly Stack<SmbConnection> Idle = new();
    }

    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();
    private readonly ISmbConnectionManager manager;
    private readonly ILogger<SmbConnectionPool> logger;

    private const int MaxPerController = 2;

    public SmbConnectionPool(ISmbConnectionManager manager, ILogger<SmbConnectionPool> logger)
    {
        this.manager = manager;
        this.logger = logger;
    }

    /// <summary>
    /// Borrow a probed-good connection to the given controller/share.
    /// Returns null when the controller is unreachable or every connection is busy
    /// past the wait window. Dispose the lease to return the connection.
    /// </summary>
    public async Task<SmbConnectionLease?> AcquireAsync(
        Guid controllerId,
        string ipAddress,
        string shareName,
        SmbAuth auth,
        CancellationToken ct)
    {
        var entry = _entries.GetOrAdd(controllerId, _ => new Entry());
        var got = await entry.Gate.WaitAsync(AcquireTimeout, ct);
        if (!got)
        {
            logger.LogWarning(
                "SMB pool: all connections to {Ip} busy for over {Seconds}s — giving up this acquire",
                ipAddress,
                AcquireTimeout.TotalSeconds);
            return null;
        }

        // Once the gate is held the slot belongs to the caller. Release it on any
        // failure here, or every exception (cancellation, a bad stale connection)
        // permanently shrinks the pool.
        var handedOut = false;
        try
        {
            // Identity of what idle connections point at; any change in address, share or username
            // makes them unusable.
            var key = $"{ipAddress}|{shareName}|{auth.Username}";
            // Loops because several idle connections may have gone stale; each failed probe
            // discards one and tries the next before dialling.
            while (true)
            {
                SmbConnection? candidate = null;
                lock (entry.Sync)
                {
                    if (entry.Key != key)
                    {
                        // Controller, share or login moved: everything idle is a
                        // connection to somewhere else.
                        while (entry.Idle.Count > 0)
                        {
                            try { entry.Idle.Pop().Dispose(); } catch { }
                        }
                        entry.Key = key;
                    }
                    else if (entry.Idle.Count > 0)
                    {
                        candidate = entry.Idle.Pop();
                    }
                }
                if (candidate == null)
                {
                    break;
                }
                if (await manager.ProbeAsync(candidate, ct))
                {
                    handedOut = true;
                    // The lease captures the key at acquire time so Return can tell whether the
                    // entry has since moved elsewhere.
                    return new SmbConnectionLease(candidate, () => Return(entry, key, candidate));
                }
                logger.LogInformation(
                    "SMB pool: kept connection to {Ip} went stale — redialling",
                    ipAddress);
                try { candidate.Dispose(); } catch { }
            }

            // Done outside the lock, since a login takes several round-trips and would block
            // returns and other acquires.
            var fresh = await manager.ConnectAsync(ipAddress, shareName, auth, ct);
            if (fresh == null)
            {
                // Unreachable controller: handedOut stays false, so the finally gives the slot
                // back.
                return null;
            }
            handedOut = true;
            return new SmbConnectionLease(fresh, () => Return(entry, key, fresh));
        }
        finally
        {
            if (!handedOut)
            {
                entry.Gate.Release();
            }
        }
    }

    private void Return(Entry entry, string key, SmbConnection connection)
    {
        var kept = false;
        lock (entry.Sync)
        {
            // A key mismatch means a later acquire retargeted the entry; pooling this connection
            // would hand out a link to the old target.
            if (entry.Key == key)
            {
                entry.Idle.Push(connection);
                kept = true;
            }
        }
        if (!kept)
        {
            // controller/share/login changed while it was out
            try { connection.Dispose(); } catch { }
        }
        // Released whether kept or discarded, so the slot count stays at two per controller.
        entry.Gate.Release();
    }

    public void Dispose()
    {
        // Only idle connections are closed; leased ones are disposed by their own Return.
        foreach (var entry in _entries.Values)
        {
            lock (entry.Sync)
            {
                while (entry.Idle.Count > 0)
                {
                    try { entry.Idle.Pop().Dispose(); } catch { }
                }
            }
        }
    }
}
