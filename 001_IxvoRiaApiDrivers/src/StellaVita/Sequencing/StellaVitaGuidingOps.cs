using IxvoRia.Api.Drivers.Sequencing;
using OperationIds = IxvoRia.Api.Drivers.Sequencing.SequencerOperations;
using IxvoRia.Api.Drivers.StellaVita.Wire;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// <see cref="IGuidingOps"/> over the StellaVita's own gRPC command set — the controller runs the guider, the
/// run only starts and stops it.
/// </summary>
/// <remarks>
/// <para>
/// <b>Starting settles, it does not merely arm.</b> <c>CmdGuideStart</c> hands the request back at once and the
/// guider then works towards its settle, closing on <c>EvtGuideSettleStop</c>; only then is an exposure a science
/// frame rather than a smeared one. The wait is on that event, subscribed before the command leaves. The guide
/// start carries no coordinates, so a sequence's target is not handed to the guider: it guides on the field the
/// scope is already pointed at.
/// </para>
/// <para>
/// <b>Settling is the firmware's judgement, not a pixel count.</b> The settle radius, time and timeout are read
/// from the controller's own guiding settings and handed to <c>CmdGuideStart</c>; the controller measures the
/// settle itself, and the run only waits for it to say so.
/// </para>
/// <para>
/// <b>Stopping waits for the guider, not for the command.</b> The wait arms on <c>EvtGuideStop</c> before the
/// command leaves, so the event cannot pass unseen in the gap between the answer and the subscription, and the
/// stop's own deadline bounds it.
/// </para>
/// </remarks>
public sealed class StellaVitaGuidingOps : IGuidingOps, IAsyncDisposable
{
    // A cold start builds the guide star's first calibration before anything settles. The allowance sits over
    // that first build with room to spare for a slower sky; a warm restart settles in seconds and is not made to
    // wait it out.
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(10);

    // A stop is corrections draining, settled well inside a second on the wire. The allowance covers the report
    // of a stop that did not happen.
    private static readonly TimeSpan StopTimeout = TimeSpan.FromMinutes(1);

    // Five seconds is more than an unloaded loopback connection needs to carry its settle events. If the
    // subscription still has not really arrived, the start would not be guiding when it reports done.
    private static readonly TimeSpan ArmTimeout = TimeSpan.FromSeconds(5);

    // A StellaVita accepts whatever settle the command carries; a settings block left at zero would make the run
    // guiding instantly and forever. The numbers below stand in for any value the controller has left at zero.
    private const double DefaultSettlePixels = 1.5;
    /// <summary>
    /// The settle time and its timeout are whole seconds on the wire, so these two are ints while
    /// the radius is fractional pixels.
    /// </summary>
    private const int DefaultSettleSeconds = 10;
    private const int DefaultSettleTimeoutSeconds = 60;

    /// <summary>
    /// Each ops instance opens its own connection, so guiding and mount requests are numbered
    /// independently from one.
    /// </summary>
    private readonly StellaVitaSequencerConnection _rpc;
    private readonly ILogger _log;
    private readonly string _telescope;

    /// <param name="ctx">Where the controller is and what it is called — from <see cref="SequencerRunContext.FromTelescope"/>.</param>
    /// <param name="log">Where this run's exchanges are written down.</param>
    /// <param name="port">The port to reach it on; null for <see cref="StellaVitaSequencerConnection.GrpcPort"/>.</param>
    public StellaVitaGuidingOps(SequencerRunContext ctx, ILogger log, int? port = null)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _rpc = new StellaVitaSequencerConnection(ctx, log, port);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Subscribes before the command leaves, so the completion wait receives the real settle.
    /// </remarks>
    public async Task StartAsync(CancellationToken ct)
    {
        // The settings are read before the watch is armed, so a slow or failed read never leaves a
        // subscription open.
        var settle = await SettleAsync(ct);
        // Events carry no correlation id, so any settle-stop seen from arming onwards ends this
        // wait, even one left over from an earlier start.
        await using var settled = _rpc.Watch(evt => evt.EventPayloadCase == ResponseEvent.EventPayloadOneofCase.GuideSettleStop, ct);
        // Arming is awaited before the command is sent; otherwise a quick settle could fire before
        // the stream is listening and the wait would run to its full ten minutes.
        await settled.ArmedAsync(ArmTimeout, ct);

        // If this command is refused, the exception leaves through the await using, so the watch
        // is disposed and never waited on.
        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdGuideStart,
            GuideStart = new I_GuideStart
            {
                TolerancePixel = settle.Pixels,
                SettleTime = settle.Seconds,
                SettleTimeout = settle.TimeoutSeconds,
                FrameNumber = 0,
                IsRecalibrate = false
            }
        }, "start guiding", ct);

        // The event carries the firmware's own account of the settle — the frames it took and the frames it
        // dropped — and that account is what gets logged.
        var settledEvent = await settled.WaitAsync(StartTimeout, $"Guiding did not settle within {StartTimeout.TotalMinutes:F0} minutes.", ct);
        // Both counts come from the firmware's event as given; nothing here checks them against
        // the settle terms sent.
        _log.LogInformation("ASRPC [{Telescope}] guiding settled after {Frames} frames ({Dropped} dropped)",
            _telescope, settledEvent.GuideSettleStop.SettleFrameNumber, settledEvent.GuideSettleStop.DroppedFrameNumber);
    }

    /// <inheritdoc />
    /// <remarks>Subscribes before the command leaves and waits for <c>EvtGuideStop</c> — see the type remarks.</remarks>
    public async Task StopAsync(CancellationToken ct)
    {
        // Armed before the stop leaves, for the same reason as the start: a stop that drains
        // quickly would otherwise be missed.
        await using var stopped = _rpc.Watch(evt => evt.EventPayloadCase == ResponseEvent.EventPayloadOneofCase.GuideStop, ct);
        await stopped.ArmedAsync(ArmTimeout, ct);

        await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdGuideStop,
            GuideStop = new I_GuideStop()
        }, "stop guiding", ct);

        // Only the reaching of EvtGuideStop is checked; the event's contents are not read.
        await stopped.WaitAsync(StopTimeout,
            $"The guider had not stopped {StopTimeout.TotalSeconds:F0} seconds after the stop was " +
            "accepted.", ct);
    }

    /// <inheritdoc />
    /// <remarks>
    /// There is no way to ask for a dither now. The guiding settings carry a dither interval in frames and the
    /// firmware dithers on its own schedule. Failing loudly is better than guiding unannounced where the notes
    /// asked for a dither.
    /// </remarks>
    public Task DitherAsync(DitherSettings settings, CancellationToken ct) =>
        throw CapabilityUnavailableException.ForOperation(
            TelescopeType.StellaVita,
            OperationIds.Guiding.Dither,
            StellaVitaGuidingOpsProvider.DitherRefusal);

    /// <inheritdoc />
    /// <remarks>IxvoRia knows no command that clears a guider calibration — the firmware manages it.</remarks>
    public Task ClearCalibrationAsync(CancellationToken ct) =>
        throw CapabilityUnavailableException.ForOperation(
            TelescopeType.StellaVita,
            OperationIds.Guiding.ClearCalibration,
            StellaVitaGuidingOpsProvider.ClearCalibrationRefusal);

    /// <summary>Reads the settle the controller's own guiding settings carry, filling any it has left at zero.</summary>
    private async Task<Settle> SettleAsync(CancellationToken ct)
    {
        // The typed overload turns a reply with no bundle into an error, so a firmware lacking
        // this command fails the start before any guiding is requested.
        var bundle = await _rpc.ExecuteAsync(new RequestCommand
        {
            CommandType = CommandType.CmdGuideGetDataBundle,
            GuideGetDataBundle = new I_GuideGetDataBundle()
        }, "read the guiding settings", r => r.GuideGetDataBundle, ct);

        // Each field falls back on its own: a bundle of 0 px, 5 s and 0 s settles on 1.5 px within
        // 5 s, giving up after 60 s. Negative values take the default too, since the test is
        // greater than zero.
        var settle = new Settle(
            bundle.DitherSettlePixel > 0 ? bundle.DitherSettlePixel : DefaultSettlePixels,
            bundle.DitherSettleTime > 0 ? bundle.DitherSettleTime : DefaultSettleSeconds,
            bundle.DitherSettleTimeout > 0 ? bundle.DitherSettleTimeout : DefaultSettleTimeoutSeconds);
        // Logged at debug because it repeats on every start; the settled count at information is
        // what the run shows.
        _log.LogDebug("ASRPC [{Telescope}] guiding settle: {Pixels:0.##} px within {Seconds}s, giving up after {Timeout}s",
            _telescope, settle.Pixels, settle.Seconds, settle.TimeoutSeconds);
        return settle;
    }

    /// <summary>Closes the gRPC channel if one was ever opened.</summary>
    public ValueTask DisposeAsync() => _rpc.DisposeAsync();

    /// <summary>
    /// The terms a settle is reached on: the drift away from the guide star the controller measures between
    /// corrections, how long it must stay inside that, and how long the controller tries before giving up.
    /// </summary>
    private sealed record Settle(double Pixels, int Seconds, int TimeoutSeconds);
}
