/*
 * Caches in process memory whether a rig controller supports an operation and which filter names
 * its wheel reports. Each lookup checks its cache, then takes a semaphore for that controller and
 * key so concurrent callers wait for one probe and reuse its result. Timeouts and probe failures
 * become Unknown verdicts cached for UnknownTtl, while definite answers last ResultTtl.
 * InvalidateController raises a per-controller generation number, and probes that started before
 * the change return their result without caching it. GetFilterNamesAsync calls ProbeOperationAsync
 * first, taking the filters gate and then the operation gate, whose keys differ.
 */
using System.Collections.Concurrent;
using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Process-local cache for rig operation probes and filter-name reads.
/// Discoveries are serialized (and coalesced) per controller and key.
/// </summary>
public sealed class ProjectRigCapabilityProbe(
    SequencerCapabilities capabilities,
    TimeProvider timeProvider,
    ILogger<ProjectRigCapabilityProbe> logger) : IProjectRigCapabilityProbe
{
    private readonly ConcurrentDictionary<(Guid Controller, string Operation), CacheEntry<RigOperationVerdict>> _operations = new();
    private readonly ConcurrentDictionary<Guid, CacheEntry<ProjectFilterListVerdict>> _filters = new();
    /// <summary>
    /// Gate keys carry an "operation:" or "filters:" prefix, so the two kinds of discovery never
    /// share a semaphore.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-controller invalidation counter, and a missing entry counts as 0.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, long> _generations = new();

    /// <summary>How long proven available / unavailable discoveries are reused.</summary>
    internal TimeSpan ResultTtl { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>How long an undecided discovery may wait before retrying.</summary>
    internal TimeSpan UnknownTtl { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Bound for every discovery probe.</summary>
    internal TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public async Task<RigOperationVerdict> ProbeOperationAsync(
        SequencerRunContext rig,
        string operationId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rig);
        var key = (rig.ControllerId, operationId);
        // This fast path reads the cache without taking the gate.
        if (Fresh(_operations, key, out var cached)) return cached;

        // The same controller and operation always map to the same one-slot semaphore, so only one
        // probe for that pair runs at a time.
        var gate = _gates.GetOrAdd($"operation:{rig.ControllerId:N}:{operationId}", static _ => new(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // Re-checks the cache after acquiring the gate, because a caller that held it may have
            // just stored a result.
            if (Fresh(_operations, key, out cached)) return cached;
            // The generation is captured before probing so an invalidation during the probe can be
            // detected afterwards.
            var generation = Generation(rig.ControllerId);
            RigOperationVerdict verdict;
            try
            {
                // The linked token fires on caller cancellation or after ProbeTimeout, whichever
                // comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(ProbeTimeout);
                verdict = await capabilities.ProbeAsync(rig, operationId, timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the timeout fired and the caller's token did not, while a
                // caller cancellation propagates and nothing is cached.
                verdict = RigOperationVerdict.Undecided($"Timed out while checking {operationId} on '{rig.TelescopeName}'.");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "Project capability probe failed for {ControllerId} {Operation}", rig.ControllerId, operationId);
                // Any other probe exception is logged and turned into an Undecided verdict instead
                // of failing the caller.
                verdict = RigOperationVerdict.Undecided($"Could not check {operationId} on '{rig.TelescopeName}'.");
            }

            // If InvalidateController ran during the probe, the generations differ and the verdict
            // is returned uncached, so stale results never refill the cache. An Unknown verdict
            // otherwise expires after 15s by default.
            if (Generation(rig.ControllerId) == generation)
                _operations[key] = NewEntry(verdict, verdict.Support == RigOperationSupport.Unknown ? UnknownTtl : ResultTtl);
            return verdict;
        }
        finally { gate.Release(); }
    }

    public async Task<ProjectFilterListVerdict> GetFilterNamesAsync(SequencerRunContext rig, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rig);
        if (Fresh(_filters, rig.ControllerId, out var cached)) return cached;

        var gate = _gates.GetOrAdd($"filters:{rig.ControllerId:N}", static _ => new(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            if (Fresh(_filters, rig.ControllerId, out cached)) return cached;
            var generation = Generation(rig.ControllerId);
            // The operation verdict comes from its own cache and gate, so the filter read shares
            // that result with direct operation probes.
            var operation = await ProbeOperationAsync(rig, "FilterWheel.GetFilterNames", ct);
            ProjectFilterListVerdict verdict;
            // Unsupported and Unknown operation verdicts end the read, and only a supported
            // operation goes on to look for a filter-wheel provider.
            if (operation.Support == RigOperationSupport.Unsupported)
                verdict = ProjectFilterListVerdict.Unsupported(operation.Reason!);
            else if (operation.Support == RigOperationSupport.Unknown)
                verdict = ProjectFilterListVerdict.Unknown(operation.Reason ?? $"Could not read the filter list from '{rig.TelescopeName}'.");
            else if (!capabilities.TryGetProvider<IFilterWheelOps>(rig.TelescopeType, out var provider))
                verdict = ProjectFilterListVerdict.Unsupported($"IxvoRia has no filter wheel control for '{rig.TelescopeName}'.");
            else
            {
                // A new filter-wheel handle is created per read and disposed by await using,
                // within the same ProbeTimeout limit.
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(ProbeTimeout);
                    await using var ops = provider.Create(rig);
                    var names = await ops.GetFilterNamesAsync(timeout.Token);
                    // Blank names are dropped, so a wheel reporting "L", "", "Ha" yields the list
                    // "L", "Ha".
                    verdict = ProjectFilterListVerdict.Available(Array.AsReadOnly(names.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()));
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    verdict = ProjectFilterListVerdict.Unknown($"Timed out while reading the filter list from '{rig.TelescopeName}'.");
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    logger.LogWarning(exception, "Project filter-list probe failed for {ControllerId}", rig.ControllerId);
                    verdict = ProjectFilterListVerdict.Unknown($"Could not read the filter list from '{rig.TelescopeName}'.");
                }
            }

            // Same generation check as for operations, and a timed-out or failed read is cached
            // for UnknownTtl only.
            if (Generation(rig.ControllerId) == generation)
                _filters[rig.ControllerId] = NewEntry(verdict, verdict.Support == ProjectFilterListSupport.Unknown ? UnknownTtl : ResultTtl);
            return verdict;
        }
        finally { gate.Release(); }
    }

    /// <summary>Invalidates every cached discovery for the controller.</summary>
    public void InvalidateController(Guid controllerId)
    {
        // The first invalidation stores 1, and later ones add 1. Either way the value differs from
        // the 0 a running probe may have captured.
        _generations.AddOrUpdate(controllerId, static _ => 1, static (_, generation) => generation + 1);
        _filters.TryRemove(controllerId, out _);
        // Keys returns a snapshot, so entries can be removed while looping over it.
        foreach (var key in _operations.Keys.Where(x => x.Controller == controllerId))
            _operations.TryRemove(key, out _);
    }

    private bool Fresh<TKey, TValue>(ConcurrentDictionary<TKey, CacheEntry<TValue>> cache, TKey key, out TValue value) where TKey : notnull
    {
        // An entry counts only while its expiry is later than the current time from the injected
        // TimeProvider.
        if (cache.TryGetValue(key, out var entry) && entry.ExpiresAt > timeProvider.GetUtcNow())
        {
            value = entry.Value;
            return true;
        }
        // Expired entries are removed here, so the caller will probe again.
        cache.TryRemove(key, out _);
        value = default!;
        return false;
    }

    private CacheEntry<T> NewEntry<T>(T value, TimeSpan ttl) => new(value, timeProvider.GetUtcNow() + ttl);
    /// <summary>
    /// Adds 0 for a controller that has never been invalidated.
    /// </summary>
    private long Generation(Guid controllerId) => _generations.GetOrAdd(controllerId, 0);

    private sealed record CacheEntry<T>(T Value, DateTimeOffset ExpiresAt);
}

/// <summary>A filter-wheel name discovery and its three-way support verdict.</summary>
public sealed record ProjectFilterListVerdict(
    ProjectFilterListSupport Support,
    IReadOnlyList<string> Names,
    string? Reason)
{
    /// <summary>
    /// Only Available carries names, while Unsupported and Unknown carry an empty list and a
    /// reason.
    /// </summary>
    public static ProjectFilterListVerdict Available(IReadOnlyList<string> names)
        => new(ProjectFilterListSupport.Available, names, null);
    public static ProjectFilterListVerdict Unsupported(string reason)
        => new(ProjectFilterListSupport.Unsupported, [], reason);
    public static ProjectFilterListVerdict Unknown(string reason)
        => new(ProjectFilterListSupport.Unknown, [], reason);
}
