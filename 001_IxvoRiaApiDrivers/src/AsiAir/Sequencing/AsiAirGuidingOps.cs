using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// The guiding verbs of an AsiAir sequence: start, settle, dither, stop. They
/// are sent on port 4400, by method family (<c>guide</c>/<c>dither</c>/
/// <c>stop_capture</c>).
///
/// <para>The <c>guide</c> verb carries its settle descriptor, built from
/// <see cref="AsiAirSequencerTuning"/> in the PHD2 <c>Guiding.Start</c>
/// argument shape.</para>
///
/// <para>"Started" is not "guiding": this driver waits for the app to hold a
/// locked star before returning, so the sequencer's settle gate measures a
/// guider that is estimating.</para>
/// </summary>
public sealed class AsiAirGuidingOps : IGuidingOps
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly SequencerRunContext _ctx;
    private readonly AsiAirSequencerTuning _tuning;
    private readonly ILogger _log;
    private AsiAirConnectionLease? _lease;

    public AsiAirGuidingOps(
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
    /// Guiding shares port 4400 with the mount ops. Each instance holds its own lease, acquired on
    /// first use and kept until disposal.
    /// </summary>
    private AsiAirJsonRpcConnection Guider =>
        (_lease ??= _connections.Acquire(_ctx.ControllerId, AsiAirPorts.Guider,
            _ctx.TelescopeId, _ctx.TelescopeName, _ctx.Host)).Connection;

    /// <summary>
    /// Sends <c>guide</c> and fails when the app refuses it, then waits for a
    /// locked star and the settle window.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // A refused guide call fails here, before any lock polling starts, so a rejected start
        // never waits out the settle timeout.
        await SendAsync(AsiAirSequencerVerbs.Guide, new { settle = Settle(), recalibrate = false }, "start guiding", ct).ConfigureAwait(false);

        // The deadline is measured from after the guide call returns. Under default tuning the
        // lock wait is bounded at about 40 seconds plus one poll and one call.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(_tuning.SettleTimeoutSeconds);
        // Each poll makes up to 4 attempts inside HasLockedStarAsync, so one slow poll can run
        // well past the poll interval.
        while (!await HasLockedStarAsync(ct).ConfigureAwait(false))
        {
            // Checked only after a poll found no lock. A lock reported on the last poll before the
            // deadline still succeeds.
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException(
                    $"The AsiAir had not locked a guide star {_tuning.SettleTimeoutSeconds} seconds " +
                    "after guiding was commanded. Check that the guide camera is connected and " +
                    "that there is a usable star in the frame.");
            }

            // With the defaults the loop polls about once a second, so roughly 40 polls fit before
            // the timeout.
            await Task.Delay(_tuning.LockPollInterval, ct).ConfigureAwait(false);
        }

        // Guide frames must flow for a while before exposures resume.
        await Task.Delay(TimeSpan.FromSeconds(_tuning.SettleSeconds), ct).ConfigureAwait(false);

        // Reached only after a lock was seen and the full settle window has elapsed.
        _log.LogInformation(
            "AsiAir [{Telescope}] guiding started (settle window {Seconds}s elapsed)",
            _ctx.TelescopeName, _tuning.SettleSeconds);
    }

    /// <summary>
    /// Sends <c>stop_capture</c>; a refusal is reported as a failed verb.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        // Uses the same single-attempt send as start and dither; any failure surfaces as an
        // unverified-verb failure.
        await SendAsync(AsiAirSequencerVerbs.StopCapture, null, "stop guiding", ct).ConfigureAwait(false);

        _log.LogInformation("AsiAir [{Telescope}] guiding stop sent", _ctx.TelescopeName);
    }

    /// <summary>
    /// There is no known clear verb: refused rather than faked.
    /// </summary>
    public Task ClearCalibrationAsync(CancellationToken ct) =>
        throw CapabilityUnavailableException.ForOperation(
            TelescopeType.AsiAir,
            SequencerOperationIds.GuidingClearCalibration,
            AsiAirGuidingOpsProvider.ClearCalibrationRefusal);

    /// <summary>
    /// The settle values come from the caller's settings, not from tuning, so a dither can settle
    /// differently from the start.
    /// </summary>
    public async Task DitherAsync(DitherSettings settings, CancellationToken ct)
    {
        // Rejected before any socket is touched.
        ArgumentNullException.ThrowIfNull(settings);

        await SendAsync(
                AsiAirSequencerVerbs.Dither,
                new
                {
                    amount = settings.Amount,
                    raOnly = settings.RaOnly,
                    settle = new
                    {
                        pixels = settings.SettlePixels,
                        time = settings.SettleSeconds,
                        timeout = settings.SettleTimeoutSeconds,
                    },
                },
                "dither",
                ct)
            .ConfigureAwait(false);

        // The dither action does not report completion on the wire, so its own
        // settle window is the floor.
        await Task.Delay(TimeSpan.FromSeconds(settings.SettleSeconds), ct).ConfigureAwait(false);

        // Logged after the fixed delay, not after any device confirmation.
        _log.LogInformation(
            "AsiAir [{Telescope}] dither settled (window {Seconds}s)",
            _ctx.TelescopeName, settings.SettleSeconds);
    }

    /// <summary>
    /// Sent with the guide verb only; dither builds its own descriptor from its settings.
    /// </summary>
    private object Settle() => new
    {
        pixels = _tuning.SettlePixels,
        time = _tuning.SettleSeconds,
        timeout = _tuning.SettleTimeoutSeconds,
    };

    /// <summary>
    /// Returns false, never throws, for any failure except the caller's cancellation, so a
    /// transient socket error reads as "not yet locked" and the deadline loop decides.
    /// </summary>
    private async Task<bool> HasLockedStarAsync(CancellationToken ct)
    {
        try
        {
            var pos = await Guider.CallAsync(
                    AsiAirSequencerVerbs.GetLockPosition,
                    null,
                    ct,
                    timeoutMs: _tuning.CallTimeoutMs,
                    maxAttempts: 4)
                .ConfigureAwait(false);

            // A lock counts only when the reply is a two-element array. An empty array, null or
            // any other shape counts as no lock.
            return pos.ValueKind == JsonValueKind.Array && pos.GetArrayLength() == 2;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Swallowed by design: polling continues until the deadline in StartAsync.
            return false;
        }
    }

    /// <summary>
    /// One guiding/dither verb call on the guider socket. Any failure other
    /// than the caller's cancellation is reported as a failed verb naming what
    /// was asked.
    /// </summary>
    private async Task SendAsync(string verb, object? @params, string what, CancellationToken ct)
    {
        // Exactly one attempt, so a verb is never sent twice to the device.
        try
        {
            await Guider.CallAsync(
                    verb,
                    @params,
                    ct,
                    timeoutMs: _tuning.CallTimeoutMs,
                    maxAttempts: 1)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The message names both the verb and the human-readable action passed as what.
            throw AsiAirSequencerVerbs.UnverifiedVerbFailed(verb, what, ex);
        }
    }

    public ValueTask DisposeAsync() => _lease?.DisposeAsync() ?? ValueTask.CompletedTask;
}
