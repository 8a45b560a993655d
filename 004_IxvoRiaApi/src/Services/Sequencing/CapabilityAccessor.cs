using System.Collections.Concurrent;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Instantiates an item's capability providers against its bound rig (and closes
/// them all when the run ends), and lets an item check a capability it doesn't
/// require, so the available steps can shrink when the driver lacks the operation.
/// </summary>
/// <remarks>
/// Scoped to one run, so a capability is opened at most once per run (a second
/// <c>GetAsync</c> for the same type returns the same instance).
/// </remarks>
public sealed class CapabilityAccessor : ICapabilityAccessor, IAsyncDisposable
{
    private readonly SequencerCapabilities _capabilities;
    private readonly SequencerRunContext? _rig;
    private readonly ILogger<CapabilityAccessor> _logger;
    /// <summary>
    /// Keyed by the requested type T, so asking for an interface and for its concrete class opens
    /// two separate instances.
    /// </summary>
    private readonly Dictionary<Type, object> _ops = new();
    private readonly object _gate = new();

    /// <summary>
    /// Creates an accessor for one run.
    /// </summary>
    /// <param name="capabilities">The shared capability catalogue the accessor consults for providers and operation metadata.</param>
    /// <param name="rig">The run's rig context, or <see langword="null"/> when no capability can be opened.</param>
    /// <param name="logger">The logger used to report opened capabilities and cleanup failures.</param>
    public CapabilityAccessor(
        SequencerCapabilities capabilities,
        SequencerRunContext? rig,
        ILogger<CapabilityAccessor> logger)
    {
        _capabilities = capabilities;
        _rig = rig;
        _logger = logger;
    }

    /// <summary>
    /// Returns the run's instance of the capability <typeparamref name="T"/>, creating it against the run's rig on first use.
    /// </summary>
    public ValueTask<T> GetAsync<T>() where T : class
    {
        // The lookup, the creation and the cache write all happen under one lock, so concurrent
        // callers for the same type get a single instance.
        lock (_gate)
        {
            if (_ops.TryGetValue(typeof(T), out var existing))
            {
                return ValueTask.FromResult((T)existing);
            }
            // The capability is described before the rig check so that both failures can name what
            // was asked for.
            var capability = _capabilities.DescribeCapability(typeof(T));
            // With no rig bound, every uncached capability fails, even when the catalogue has a
            // provider for it.
            if (_rig is null)
            {
                throw new CapabilityUnavailableException(capability);
            }
            if (!_capabilities.TryGetProvider<T>(_rig.TelescopeType, out var provider))
            {
                throw new CapabilityUnavailableException(_rig.TelescopeType, capability);
            }
            // Create under the lock so a provider is only constructed once.
            var op = provider.Create(_rig);
            // Cached before returning, so disposal at the end of the run will close it.
            _ops[typeof(T)] = op;
            _logger.LogDebug("Opened {Capability} for {Telescope} ({Type})", capability, _rig.TelescopeName, _rig.TelescopeType);
            return ValueTask.FromResult(op);
        }
    }

    /// <summary>
    /// Tells whether a driver of the supplied type supports the named capability operation, without opening anything.
    /// </summary>
    public bool Supports(TelescopeType type, string operationId) => _capabilities.Supports(type, operationId);

    /// <summary>
    /// Tells whether the run's bound telescope supports the named capability operation, or <see langword="false"/> when no rig is bound.
    /// </summary>
    public bool RunSupports(string operationId) =>
        _rig is not null && _capabilities.Supports(_rig.TelescopeType, operationId);

    /// <summary>
    /// Closes every capability the accessor has opened, swallowing per-capability failures so one bad close still lets the rest be released.
    /// </summary>
    public async ValueTask DisposeAllAsync()
    {
        List<object> ops;
        // The instances are copied and the cache is cleared under the lock, but they are closed
        // outside it, so awaiting a slow DisposeAsync never blocks GetAsync. After clearing, a
        // second call closes nothing.
        lock (_gate)
        {
            ops = _ops.Values.ToList();
            _ops.Clear();
        }
        foreach (var op in ops)
        {
            // Each close has its own try, so one failing capability is logged and the rest are
            // still released.
            try
            {
                // An instance that is neither async-disposable nor disposable is dropped without
                // any cleanup.
                if (op is IAsyncDisposable asyncOp) { await asyncOp.DisposeAsync(); }
                else if (op is IDisposable disposableOp) { disposableOp.Dispose(); }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to close {Capability} cleanly at the end of the run", op.GetType().Name); }
        }
    }

    ValueTask IAsyncDisposable.DisposeAsync() => DisposeAllAsync();
}
