namespace IxvoRia.Api.Drivers;

/// <summary>
/// Caps how many frame downloads run simultaneously across all drivers.
/// </summary>
public sealed class FrameDownloadThrottle
{
    /// <summary>
    /// Shared gate for telemetry-driven frame downloads. DI code can replace this before requests start.
    /// </summary>
    public static FrameDownloadThrottle Shared { get; private set; } = new(2);

    /// <summary>
    /// Replaces the shared gate. Slots already handed out keep their old semaphore and release back
    /// to it, so the new limit only governs later entries.
    /// </summary>
    public static void Configure(int limit)
    {
        Shared = new FrameDownloadThrottle(limit);
    }

    private readonly SemaphoreSlim _gate;

    public FrameDownloadThrottle(int limit)
    {
        _gate = new SemaphoreSlim(limit, limit);
        // The limit must be at least 1; zero or a negative value is rejected.
        if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit), limit, "must be at least 1");
        Limit = limit;
    }

    public int Limit { get; }

    public async Task<IDisposable> EnterAsync(CancellationToken ct)
    {
        // If ct is cancelled while waiting, this throws before a slot is taken, so the caller has
        // nothing to dispose.
        await _gate.WaitAsync(ct);
        return new Slot(_gate);
    }

    private sealed class Slot : IDisposable
    {
        private SemaphoreSlim _gate;
        private int _released;

        public Slot(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: a repeated or concurrent dispose releases the
            // semaphore only once, so the count never exceeds the limit.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                _gate.Release();
        }
    }
}
