using System.Collections.Concurrent;
using IxvoRia.Api.Services.Sequencing.Debugging;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Tracks in-process sequence runs and translates pause/cancel requests into the
/// persisted desired state. Cancel both records the desired state and cancels the
/// running token; pause only records the intent and flags the run.
/// </summary>
public sealed class SequenceRunControl
{
    public const string PauseIntent = "Pause";
    public const string CancelIntent = "Cancel";

    private readonly SequenceDesiredStateWriter _persistDesiredState;
    private readonly ILogger<SequenceRunControl> _logger;
    private readonly ConcurrentDictionary<Guid, RunRegistration> _runs;
    private readonly ConcurrentDictionary<Guid, SequenceDebugSession> _debugSessions;

    public SequenceRunControl(
        SequenceDesiredStateWriter persistDesiredState,
        ILogger<SequenceRunControl> logger)
    {
        _persistDesiredState = persistDesiredState;
        _logger = logger;
        _runs = new ConcurrentDictionary<Guid, RunRegistration>();
        _debugSessions = new ConcurrentDictionary<Guid, SequenceDebugSession>();
    }

    /// <summary>
    /// Registering an id that is already present replaces the old run and disposes its token
    /// source, so later pause or cancel calls affect only the newest run.
    /// </summary>
    public CancellationToken Register(Guid instanceId)
    {
        var registration = new RunRegistration();
        var token = registration.Cts.Token;
        // Between this removal and the write below, another thread's Register can slip in; the
        // indexer then overwrites it without disposing it.
        if (_runs.TryRemove(instanceId, out var old)) old.Cts.Dispose();
        _runs[instanceId] = registration;
        return token;
    }

    /// <summary>
    /// Ends the run that <paramref name="token"/> came from. An older run that a newer Register
    /// replaced leaves the newer run's registration and debug session in place.
    /// </summary>
    public void Unregister(Guid instanceId, CancellationToken token)
    {
        if (!_runs.TryGetValue(instanceId, out var registration) || registration.Token != token
            || !_runs.TryRemove(KeyValuePair.Create(instanceId, registration)))
            return;
        registration.Cts.Dispose();
        if (_debugSessions.TryRemove(instanceId, out var session))
            session.Dispose();
    }

    /// <summary>
    /// Sessions are created on demand and removed only by Unregister.
    /// </summary>
    public SequenceDebugSession DebugSessionFor(Guid instanceId)
        => _debugSessions.GetOrAdd(instanceId, id => new SequenceDebugSession(id));

    public SequenceDebugSession? TryGetDebugSession(Guid instanceId)
        => _debugSessions.GetValueOrDefault(instanceId);

    /// <summary>
    /// The desired state is persisted before the in-memory flag is set. If persisting throws, the
    /// flag stays unset, and a run that is not registered gets only the persisted intent.
    /// </summary>
    public async Task RequestPauseAsync(Guid instanceId, CancellationToken ct)
    {
        await _persistDesiredState(instanceId, PauseIntent, ct);
        if (_runs.TryGetValue(instanceId, out var registration))
            registration.PauseRequested = true;
        _logger.LogInformation("Pause requested for sequence run {InstanceId}", instanceId);
    }

    public async Task RequestCancelAsync(Guid instanceId, CancellationToken ct)
    {
        await _persistDesiredState(instanceId, CancelIntent, ct);
        if (_runs.TryGetValue(instanceId, out var registration))
        {
            // Cancel clears any pending pause so the run is not also asked to pause while it is
            // being cancelled.
            registration.PauseRequested = false;
            try
            {
                registration.Cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The run finished and unregistered between lookup and cancel.
            }
        }
        _logger.LogInformation("Cancel requested for sequence run {InstanceId}", instanceId);
    }

    public bool IsPauseRequested(Guid instanceId) =>
        _runs.TryGetValue(instanceId, out var registration) && registration.PauseRequested;

    private sealed class RunRegistration
    {
        public RunRegistration() => Token = Cts.Token;

        public CancellationTokenSource Cts { get; } = new();

        /// <summary>Kept apart from Cts, whose Token cannot be read once Register has disposed it.</summary>
        public CancellationToken Token { get; }

        /// <summary>
        /// Volatile because request handlers write it while the running sequence reads it on
        /// another thread.
        /// </summary>
        public volatile bool PauseRequested;
    }
}
