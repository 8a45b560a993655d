/*
 * Carries out the mount steps of one AsiAir sequence run over a lazily leased JSON-RPC connection.
 * Slew, park, unpark and go-home throw the provider's refusal at once and never open a connection;
 * tracking and stop each send one verb and log on success. The lease is taken on the first verb
 * that reaches the device and is released by DisposeAsync.
 */
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// The mount verbs of an AsiAir sequence, driven over port 4400. Tracking
/// and stopping are sent to the device; slews, park, unpark and go-home are
/// refused with a user-facing reason.
/// </summary>
public sealed class AsiAirMountOps : IMountOps
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly SequencerRunContext _ctx;
    private readonly AsiAirSequencerTuning _tuning;
    private readonly ILogger _log;
    private AsiAirConnectionLease? _lease;

    public AsiAirMountOps(
        IAsiAirConnectionRegistry connections,
        SequencerRunContext ctx,
        ILogger log,
        AsiAirSequencerTuning? tuning = null)
    {
        _connections = connections;
        _ctx = ctx;
        _log = log;
        _tuning = tuning ?? AsiAirSequencerTuning.Default;
    }

    /// <summary>
    /// Acquires the lease on first read and reuses it afterwards; it uses the guider port, the same
    /// one AsiAirGuidingOps leases, keyed by the run's controller, telescope and host.
    /// </summary>
    private AsiAirJsonRpcConnection Mount =>
        (_lease ??= _connections.Acquire(_ctx.ControllerId, AsiAirPorts.Guider,
            _ctx.TelescopeId, _ctx.TelescopeName, _ctx.Host)).Connection;

    public Task SlewAsync(ObjectCoordinates target, CenteringSettings centering, CancellationToken ct) =>
        throw AsiAirMountOpsProvider.Refuse(SequencerOperationIds.MountSlew);

    public Task ParkAsync(CancellationToken ct) =>
        throw AsiAirMountOpsProvider.Refuse(SequencerOperationIds.MountPark);

    public Task UnparkAsync(CancellationToken ct) =>
        throw AsiAirMountOpsProvider.Refuse(SequencerOperationIds.MountUnpark);

    public Task GoHomeAsync(CancellationToken ct) =>
        throw AsiAirMountOpsProvider.Refuse(SequencerOperationIds.MountGoHome);

    /// <summary>
    /// Tracking on or off via <c>scope_set_track_state</c>.
    /// </summary>
    public async Task SetTrackingAsync(bool enabled, CancellationToken ct)
    {
        try
        {
            // The track state goes as a one-element JSON array, such as [true]; maxAttempts 4 lets
            // the connection itself retry, unlike the single-shot stop calls below.
            await Mount.CallAsync(
                    AsiAirSequencerVerbs.ScopeSetTrackState,
                    new[] { enabled },
                    ct,
                    timeoutMs: _tuning.CallTimeoutMs,
                    maxAttempts: 4)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only the caller's own cancellation passes through unchanged; any other failure,
            // including a timeout, is wrapped, and a failed start and a failed stop are reported
            // in different forms.
            throw enabled
                ? new InvalidOperationException($"The AsiAir refused to start tracking: {ex.Message}", ex)
                : AsiAirSequencerVerbs.UnverifiedVerbFailed(
                    AsiAirSequencerVerbs.ScopeSetTrackState, "stop tracking", ex);
        }

        _log.LogInformation(
            "AsiAir [{Telescope}] tracking {State}",
            _ctx.TelescopeName, enabled ? "on" : "off");
    }

    /// <summary>
    /// <c>scope_abort_slew</c> on the mount port. Reporting a stop that never
    /// reached the mount is far worse than a slow one, so each failed attempt
    /// forces a fresh socket and retries before failing.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        Exception? last = null;
        // Retries are owned by this loop, since each call sets maxAttempts to 1; with the defaults
        // that is five attempts of up to 4 seconds each, about 20 seconds of calls before giving
        // up. If StopAttempts is zero or less, no call is made and the method throws at once with
        // an empty last error.
        for (var attempt = 1; attempt <= _tuning.StopAttempts; attempt++)
        {
            try
            {
                await Mount.CallAsync(
                        AsiAirSequencerVerbs.ScopeAbortSlew,
                        null,
                        ct,
                        timeoutMs: _tuning.StopCallTimeoutMs,
                        maxAttempts: 1)
                    .ConfigureAwait(false);

                _log.LogInformation(
                    "AsiAir [{Telescope}] mount stop acknowledged",
                    _ctx.TelescopeName);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                _log.LogWarning(
                    "AsiAir [{Telescope}] scope_abort_slew attempt {Attempt}/{Max} failed ({Reason}) — forcing a fresh socket",
                    _ctx.TelescopeName, attempt, _tuning.StopAttempts, ex.Message);
                // Mount returns the same leased connection, so the reconnect applies to the next
                // attempt through that lease.
                Mount.ForceReconnect();
            }
        }

        throw new InvalidOperationException(
            $"The AsiAir did not acknowledge the mount stop after {_tuning.StopAttempts} attempts, " +
            "so THE MOUNT MAY STILL BE MOVING. Stop it from the AsiAir app or at the hand controller now. " +
            $"The last error was: {last?.Message}",
            last);
    }

    public ValueTask DisposeAsync() => _lease?.DisposeAsync() ?? ValueTask.CompletedTask;
}
