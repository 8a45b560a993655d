namespace IxvoRia.FeatureFlags;

public interface IFeatureFlagService
{
    /// <summary>
    /// Returns whether the named flag is enabled. Checks static overrides, then
    /// the cache, then an in-flight network query (deduplicated), and otherwise
    /// returns false.
    /// </summary>
    Task<bool> EvaluateFeatureFlagAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Bulk-fetches every flag from the licensing server in one round-trip and
    /// refreshes the cache. On failure, returns the disk-backed cache unchanged.
    /// </summary>
    Task<IReadOnlyDictionary<string, bool>> EvaluateAllFeatureFlagsAsync(CancellationToken ct = default);

    /// <summary>
    /// Synchronous read of the merged snapshot (static overrides win, then disk
    /// cache). Instantaneous — does not hit the network.
    /// </summary>
    IReadOnlyDictionary<string, bool> Snapshot { get; }

    /// <summary>
    /// Completes once the background service has finished its first pass
    /// (disk cache load → license gate → bulk network fetch). Awaiting this
    /// instead of polling <see cref="Snapshot"/> avoids the race between
    /// license activation and UI-layer startup: downstream consumers can
    /// simply await readiness and read the snapshot exactly once, in proper
    /// dependency order.
    /// </summary>
    Task StartupCompleted => Task.CompletedTask;
}
