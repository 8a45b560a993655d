using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>
/// A hardware session over one INDIGO server: connection lifecycle plus role resolution.
/// </summary>
public sealed class IndigoRigSession : IAsyncDisposable
{
    readonly ILogger _log;
    readonly SemaphoreSlim _gate = new(1, 1);
    IndigoClient? _client;
    int _disposed;

    /// <summary>
    /// The current device selection. A delegate rather than a value so that each resolve reads the
    /// latest selection. Optional.
    /// </summary>
    public Func<IndigoDeviceSelection>? SelectionProvider { get; init; }

    public IndigoRigSession(WorkshopRunContext context, ILogger log)
    {
        Context = context;
        _log = log;
    }

    public IndigoRigSession(SequencerRunContext context, ILogger log) : this(context.ToWorkshopContext(), log) { }

    public WorkshopRunContext Context { get; }

    /// <summary>The started client, connecting on first use. Fails rather than hanging if nothing answers.</summary>
    public async Task<IndigoClient> ClientAsync(CancellationToken ct)
    {
        // The unlocked check is a fast path for the common connected case; the check is repeated
        // under the gate because another caller may have connected while this one waited.
        if (_client is { IsConnected: true }) return _client;
        await _gate.WaitAsync(ct);
        try
        {
            if (_client is { IsConnected: true }) return _client;
            // The client is created and started once and then reused; a client that exists but is
            // not connected is waited on again rather than rebuilt.
            if (_client is null) { _client = new IndigoClient(Context.Host, Context.ApiPort, _log); _client.Start(); }
            // The 20 second readiness wait turns an unreachable server into a clear error instead
            // of a hang.
            if (!await _client.WaitUntilReadyAsync(TimeSpan.FromSeconds(20), ct))
                throw new CapabilityUnavailableException(
                    $"IxvoRia could not reach the INDIGO server at {Context.Host}:{Context.ApiPort}. " +
                    "Check that it is switched on and that indigo_server is running.");
            // Waiting for 400 ms of quiet, at most 15 s, lets the device list settle so role
            // resolution does not see a partial set.
            await _client.WaitForQuietAsync(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(15), ct);
            return _client;
        }
        finally { _gate.Release(); }
    }

    /// <summary>A resolver over the connected client and the current device selection.</summary>
    public async Task<IndigoDeviceResolver> ResolverAsync(CancellationToken ct)
        => new(await ClientAsync(ct), SelectionProvider?.Invoke(), _log);

    /// <summary>The device for <paramref name="role"/>, erroring with the resolver's actionable detail when absent.</summary>
    public async Task<string> RequireAsync(IndigoRole role, CancellationToken ct)
    {
        // A new resolver per call picks up the latest selection from SelectionProvider.
        var resolver = await ResolverAsync(ct);
        if (resolver.TryResolve(role, out var name, out var detail))
        {
            return name!;
        }
        // The resolver's detail is preferred because it says which device is missing; the generic
        // message covers a null detail.
        throw new CapabilityUnavailableException(detail ?? $"This INDIGO server has no {role}.");
    }

    /// <summary>Like <see cref="RequireAsync"/> but returns null when the role is absent, for optional backends.</summary>
    public async Task<string?> FindAsync(IndigoRole role, CancellationToken ct)
    {
        var resolver = await ResolverAsync(ct);
        return resolver.TryResolve(role, out var name, out _) ? name : null;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down; repeated or concurrent disposal returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_client is not null)
        {
            // Errors while closing the client are swallowed so the gate is still disposed.
            try { await _client.DisposeAsync(); }
            catch (Exception) { /* best effort on teardown */ }
            _client = null;
        }
        _gate.Dispose();
    }
}
