using System.Collections.Concurrent;

namespace IxvoRia.Api.Services;

/// <summary>
/// Serializes file-touching work PER SESSION. Whoever reaches a session first
/// wins that session's lock, and others wait for it; work on unrelated
/// sessions runs concurrently.
/// </summary>
public sealed class SessionLockManager
{
    /// <summary>
    /// Entries are never removed, so there is one semaphore per session id ever seen for the
    /// lifetime of this manager.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    /// <summary>
    /// GetOrAdd may run the factory more than once under a race, but every caller gets back the
    /// single stored semaphore.
    /// </summary>
    private SemaphoreSlim For(Guid sessionId) => _locks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));

    /// <summary>Holds a single session's lock; dispose to release.</summary>
    public async Task<IDisposable> AcquireAsync(Guid sessionId, CancellationToken ct = default)
    {
        var sem = For(sessionId);
        await sem.WaitAsync(ct);
        return new Releaser(sem);
    }

    /// <summary>
    /// Holds several sessions at once. Locks are taken in a deterministic order
    /// (sorted by id) so two concurrent multi-session callers can't deadlock
    /// against each other, and released in reverse.
    /// </summary>
    public async Task<IDisposable> AcquireAllAsync(IEnumerable<Guid> sessionIds, CancellationToken ct = default)
    {
        // Duplicates are removed because taking the same semaphore twice would block this caller
        // on itself.
        var ordered = sessionIds.Distinct().OrderBy(x => x).ToList();
        var held = new List<SemaphoreSlim>(ordered.Count);
        try
        {
            foreach (var id in ordered)
            {
                var sem = For(id);
                await sem.WaitAsync(ct);
                held.Add(sem);
            }
        }
        catch
        {
            // On cancellation or failure only the locks already taken are released, so none are
            // left held.
            for (var i = held.Count - 1; i >= 0; i--) held[i].Release();
            throw;
        }
        return new MultiReleaser(held);
    }

    private sealed class Releaser(SemaphoreSlim sem) : IDisposable
    {
        private int _disposed;
        /// <summary>
        /// Exchange makes Dispose idempotent, so a double dispose cannot over-release and let two
        /// holders in.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) sem.Release(); }
    }

    private sealed class MultiReleaser(List<SemaphoreSlim> held) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            for (var i = held.Count - 1; i >= 0; i--) held[i].Release();
        }
    }
}
