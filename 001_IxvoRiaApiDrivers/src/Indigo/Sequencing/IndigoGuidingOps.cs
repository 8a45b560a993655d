using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>
/// Guiding and dithering on an INDIGO rig, done by <b>indigo_agent_guider</b>.
///
/// <para>The agent is started with <c>AGENT_START_PROCESS = CALIBRATION_AND_GUIDING</c>,
/// stopped with <c>AGENT_ABORT_PROCESS = ABORT</c>, and reports back on
/// <c>AGENT_GUIDER_STATS</c>.</para>
/// <list type="bullet">
///   <item><description><b>The dither is in detector pixels</b> —
///   <c>DITHERING_X</c> and <c>DITHERING_Y</c> — and a dither is only finished
///   once the guider's statistics say the star is back in place.</description></item>
///   <item><description>No <b>ClearCalibration</b>: no property is known that
///   discards a calibration, so the operation is refused.</description></item>
/// </list>
/// </summary>
public sealed class IndigoGuidingOps : IGuidingOps, IAsyncDisposable
{
    private readonly IndigoRigSession session;
    private readonly ILogger logger;

    /// <summary>
    /// Starting is the one slow thing guiding does. A star has to be found and
    /// brought to a lock, and <b>calibration</b> is longer still, because it walks
    /// the star through a series of calibration moves before it can guide.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(12);

    /// <summary>
    /// How long the agent may take to leave its running process after the abort.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Bounds each settings write: dithering settings sent to the guider agent, and the imager
    /// agent's AGGRESSIVITY change.
    /// </summary>
    private static readonly TimeSpan SettingTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The PHASE value that means guiding; statistics are rounded to an int before being compared
    /// with it.
    /// </summary>
    private const int GuidingPhase = 0;

    /// <summary>
    /// How often the statistics are re-read while waiting to settle; every wait sleeps this long
    /// between reads.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private const string StatsProperty = "AGENT_GUIDER_STATS";
    private const string SettingsProperty = "AGENT_GUIDER_SETTINGS";

    /// <summary>
    /// The settle tolerance used when the agent publishes no usable
    /// <c>DITHERING_LIMIT</c>.
    /// </summary>
    private const double FallbackTolerancePixels = 2.0;

    /// <summary>
    /// Per instance, so the RA-only notice is logged at most once for as long as this object lives.
    /// </summary>
    private bool _raOnlyWarned;

    /// <summary>
    /// Builds the operations over one lazily-opened rig session, held for the
    /// run and released once at its end.
    /// </summary>
    public IndigoGuidingOps(IndigoRigSession session, ILogger log)
    {
        this.session = session;
        this.logger = log;
    }

    /// <summary>
    /// Starts the guider and <b>waits for it to be guiding</b>.
    /// <c>AGENT_START_PROCESS</c> only asks for the process, so the call holds
    /// until the statistics show the guider settled at GUIDING within the dither
    /// tolerance (<c>DITHERING_LIMIT</c>) for a few seconds.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        IndigoClient client = await session.ClientAsync(ct);
        string agent = await RequireAgentAsync(ct);
        await DisableAgentDitheringAsync(session, client, logger, ct);
        // Taken after the dithering is switched off, so the wait below is only
        // ever satisfied by statistics of a frame that came after this point.
        double? afterFrame = FrameOf(client, agent);

        await client.SendChangeAsync(
            agent,
            "AGENT_START_PROCESS",
            new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["CALIBRATION_AND_GUIDING"] = true
            },
            ct);
        logger.LogInformation(
            "INDIGO [{Telescope}] starting guiding on '{Agent}'",
            session.Context.TelescopeName,
            agent);

        // Read once before waiting; when the agent publishes no positive DITHERING_LIMIT, this is
        // the 2 px fallback.
        double tolerance = ToleranceOf(client, agent);

        await WaitUntilSettledAsync(
            client,
            agent,
            tolerance,
            hold: TimeSpan.FromSeconds(3),
            StartTimeout,
            afterFrame,
            $"Guiding did not settle within {StartTimeout.TotalMinutes:F0} minutes. That budget " +
                "covers a full calibration, so this is not simply a slow first start — check that " +
                "the guide camera sees stars and that the mount accepts guide pulses.",
            ct);
    }

    /// <summary>
    /// Asks the guider to stop and waits until its process is no longer busy.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        IndigoClient client = await session.ClientAsync(ct);
        string agent = await RequireAgentAsync(ct);

        await client.SendChangeAsync(
            agent,
            "AGENT_ABORT_PROCESS",
            new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["ABORT"] = true
            },
            ct);

        try
        {
            await client.WaitForAsync(
                agent,
                "AGENT_START_PROCESS",
                v => v.State != IndigoState.Busy,
                StopTimeout,
                ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException(
                $"'{agent}' was still running a process {StopTimeout.TotalSeconds:F0} seconds after " +
                "it was told to stop guiding.");
        }

        logger.LogInformation(
            "INDIGO [{Telescope}] stopped guiding on '{Agent}'",
            session.Context.TelescopeName,
            agent);
    }

    /// <summary>
    /// Always refused: there is no known property that discards a calibration,
    /// so the operation says so instead of pretending to succeed.
    /// </summary>
    public Task ClearCalibrationAsync(CancellationToken ct) =>
        throw CapabilityUnavailableException.ForOperation(
            TelescopeType.Indigo,
            "Guiding.ClearCalibration",
            "IxvoRia knows no property of indigo_agent_guider that discards a calibration on its own. " +
                "Clear it from an INDIGO client before the run.");

    /// <summary>
    /// Dithers by changing <c>DITHERING_X</c> and <c>DITHERING_Y</c> and waiting
    /// for the star to be back in place. The two numbers are <b>detector
    /// pixels</b>, sent in a random direction with the requested amount.
    ///
    /// <para><see cref="DitherSettings.SettleSeconds"/> is the time the guider
    /// has to stay settled before the dither counts as finished, and
    /// <see cref="DitherSettings.SettleTimeoutSeconds"/> bounds the whole wait.</para>
    /// </summary>
    public async Task DitherAsync(DitherSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);

        IndigoClient client = await session.ClientAsync(ct);
        string agent = await RequireAgentAsync(ct);

        // A missing or NaN PHASE yields null, which is never equal to GuidingPhase, so an agent
        // with no statistics is refused here too.
        int? phase = PhaseOf(client, agent);
        if (phase != GuidingPhase)
        {
            throw new InvalidOperationException(
                $"'{agent}' is not guiding, so there is nothing to dither. Put a Start Guiding step " +
                "before this one.");
        }

        if (settings.RaOnly && !_raOnlyWarned)
        {
            // Once per run: dithering runs every frame and the same sentence each
            // time would drown the log.
            _raOnlyWarned = true;
            logger.LogInformation(
                "INDIGO [{Telescope}] '{Agent}' has no RA-only dithering — its DITHERING_X/Y are " +
                "detector axes, not RA and Dec. Dithering in both axes instead; the frames are still " +
                "dithered.",
                session.Context.TelescopeName,
                agent);
        }

        // A random direction per dither, so a run of dozens does not revisit the
        // same spot.
        double angle = Random.Shared.NextDouble() * 2.0 * Math.PI;
        // Polar to Cartesian keeps the offset's length at Amount in any direction: Amount 5 at 90°
        // gives x 0, y 5.
        double x = settings.Amount * Math.Cos(angle);
        double y = settings.Amount * Math.Sin(angle);

        Dictionary<string, object?> values = new(StringComparer.Ordinal)
        {
            ["DITHERING_X"] = x,
            ["DITHERING_Y"] = y
        };

        // The settle limit is only sent to an agent that publishes it.
        if (client.Get(agent, SettingsProperty)?["DITHERING_LIMIT"] is not null)
        {
            // SettlePixels is also the tolerance the wait below judges drift against, so both
            // sides settle to the same limit.
            values["DITHERING_LIMIT"] = settings.SettlePixels;
        }

        // Captured before the write, so the settle budget and the hold both count from the moment
        // the dither was requested, not from when the write returned.
        DateTime settleFrom = DateTime.UtcNow;
        // Read before the write, so a frame measured before the new offset took effect is not
        // taken as already settled.
        double? afterFrame = FrameOf(client, agent);
        await client.SetAsync(agent, SettingsProperty, values, SettingTimeout, ct);

        logger.LogInformation(
            "INDIGO [{Telescope}] dithering '{Agent}' by {Amount:F1} px (x {X:F2}, y {Y:F2})",
            session.Context.TelescopeName,
            agent,
            settings.Amount,
            x,
            y);

        // At least one second, so a zero or negative timeout still gives the loop a read before it
        // fails.
        TimeSpan budget = TimeSpan.FromSeconds(Math.Max(settings.SettleTimeoutSeconds, 1));

        await WaitUntilSettledAsync(
            client,
            agent,
            settings.SettlePixels,
            TimeSpan.FromSeconds(Math.Max(settings.SettleSeconds, 0)),
            budget,
            afterFrame,
            string.Format(
                CultureInfo.InvariantCulture,
                "Guiding did not settle within {0:F0} seconds of the dither. The next frame would have " +
                    "been exposed while the mount was still moving, so the step stopped instead. Loosen " +
                    "the settle tolerance ({1:F1} px) or allow longer.",
                budget.TotalSeconds,
                settings.SettlePixels),
            ct,
            settleFrom);
    }

    /// <summary>
    /// Waits until the guider's statistics say the star is back where it was,
    /// and <b>stayed</b> there for <paramref name="hold"/>.
    ///
    /// <para>Only statistics of a new frame (a <c>FRAME</c> different from the
    /// last one seen, starting at <paramref name="afterFrame"/>) are judged, and
    /// at least one such frame is needed before the wait can end settled. Any
    /// unsettled frame restarts the hold.</para>
    /// </summary>
    private async Task WaitUntilSettledAsync(
        IndigoClient client,
        string agent,
        double tolerancePixels,
        TimeSpan hold,
        TimeSpan budget,
        double? afterFrame,
        string timeoutMessage,
        CancellationToken ct,
        DateTime? since = null)
    {
        // With since given, time already spent on the settings write comes out of the budget.
        DateTime start = since ?? DateTime.UtcNow;
        DateTime deadline = start + budget;

        // Holding only counts from the last time the star was seen unsettled.
        DateTime lastUnsettled = start;
        // Starting from afterFrame skips the frame that was current when the wait began; a null
        // afterFrame lets the first frame seen count.
        double? lastFrame = afterFrame;
        bool sampled = false;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            IndigoPropertyVector? stats = client.Get(agent, StatsProperty);
            // Compared exactly; the agent is expected to publish a new FRAME number for each
            // measured frame.
            double? frame = stats?["FRAME"]?.AsNumber();

            // Settled may only be read off a frame the agent has measured since
            // the wait began.
            if (stats is not null && frame is not null && frame.Value != lastFrame)
            {
                lastFrame = frame.Value;
                sampled = true;

                if (!IsSettled(stats, tolerancePixels))
                {
                    // Time of reading, not of exposure: the hold counts from when the poll saw the
                    // bad frame.
                    lastUnsettled = DateTime.UtcNow;
                }
            }

            // With a zero hold, one settled new frame is enough to return.
            if (sampled && DateTime.UtcNow - lastUnsettled >= hold)
            {
                return;
            }

            if (DateTime.UtcNow >= deadline)
            {
                // Separates an agent that never published a new frame from one whose frames stayed
                // unsettled.
                throw new TimeoutException(
                    sampled
                        ? timeoutMessage
                        : $"'{agent}' published no guiding statistics at all, so whether it is guiding is " +
                            "unknown. Check that the guider agent has a guide camera bound to it.");
            }

            await Task.Delay(PollInterval, ct);
        }
    }

    /// <summary>
    /// Whether the statistics say the guider is settled: <c>PHASE</c> must be
    /// present and at guiding, a published <c>DITHERING</c> residual must not be
    /// above zero, and both drifts must be within the tolerance. A missing drift
    /// counts as zero.
    /// </summary>
    private static bool IsSettled(IndigoPropertyVector stats, double tolerancePixels)
    {
        double? phase = Value(stats, "PHASE");
        if (phase is not { } current || (int)Math.Round(current) != GuidingPhase)
        {
            return false;
        }

        double? residual = Value(stats, "DITHERING");
        // A small margin, so a residual left by floating-point rounding still reads as finished.
        if (residual is { } value && value > 0.001)
        {
            return false;
        }

        // Drifts are compared in absolute value, so a drift of -1.5 passes a 2 px tolerance.
        double raDrift = Math.Abs(Value(stats, "DRIFT_RA") ?? 0);
        double decDrift = Math.Abs(Value(stats, "DRIFT_DEC") ?? 0);
        return raDrift <= tolerancePixels && decDrift <= tolerancePixels;
    }

    private static double? Value(IndigoPropertyVector stats, string item)
    {
        double? value = stats[item]?.AsNumber();
        return value is not null && !double.IsNaN(value.Value) ? value.Value : null;
    }

    private static double? FrameOf(IndigoClient client, string agent)
    {
        double? frame = client.Get(agent, StatsProperty)?["FRAME"]?.AsNumber();
        return frame is not null && !double.IsNaN(frame.Value) ? frame.Value : null;
    }

    private static int? PhaseOf(IndigoClient client, string agent)
    {
        double? value = client.Get(agent, StatsProperty)?["PHASE"]?.AsNumber();
        return value is not null && !double.IsNaN(value.Value) ? (int)Math.Round(value.Value) : null;
    }

    private static double ToleranceOf(IndigoClient client, string agent)
    {
        double? value = client.Get(agent, SettingsProperty)?["DITHERING_LIMIT"]?.AsNumber();
        // Zero, negative or NaN limits would make settling impossible or undefined, so they fall
        // back to 2 px.
        return value is not null && !double.IsNaN(value.Value) && value.Value > 0
            ? value.Value
            : FallbackTolerancePixels;
    }

    /// <summary>
    /// Used by start, stop and dither alike, but the refusal always names Guiding.Start.
    /// </summary>
    private async Task<string> RequireAgentAsync(CancellationToken ct) =>
        await session.FindAsync(IndigoRole.GuiderAgent, ct) ??
            throw CapabilityUnavailableException.ForOperation(
                TelescopeType.Indigo,
                "Guiding.Start",
                "Guiding an INDIGO rig is run by indigo_agent_guider, and this server is not running " +
                    "one. Start the guider agent and bind it to your guide camera and to whatever " +
                    "accepts guide pulses, or remove the guiding items from the sequence.");

    /// <summary>
    /// Switches off the imager agent's own dithering (<c>AGGRESSIVITY</c> set to
    /// <c>0</c> on <c>AGENT_IMAGER_DITHERING</c>), so that the dither the
    /// sequence asks for is the only one.
    /// </summary>
    internal static async Task DisableAgentDitheringAsync(
        IndigoRigSession session,
        IndigoClient client,
        ILogger log,
        CancellationToken ct)
    {
        string? imager = await session.FindAsync(IndigoRole.ImagerAgent, ct);
        if (imager is null)
        {
            return;
        }

        // The property is optional; an agent without it has nothing to switch off.
        if (client.Get(imager, "AGENT_IMAGER_DITHERING") is null)
        {
            return;
        }

        // Read again after the null check above; a missing AGGRESSIVITY gives null, which is not
        // 0, so the write is still sent.
        double? aggressivity = client.Get(imager, "AGENT_IMAGER_DITHERING")?["AGGRESSIVITY"]?.AsNumber();
        // Already off: nothing is written and nothing is logged.
        if (aggressivity is 0)
        {
            return;
        }

        log.LogDebug(
            "INDIGO [{Telescope}] switching off '{Agent}' own dithering — IxvoRia dithers from the " +
                "capture step, and both would dither every frame twice.",
            session.Context.TelescopeName,
            imager);

        try
        {
            await client.SetAsync(
                imager,
                "AGENT_IMAGER_DITHERING",
                new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["AGGRESSIVITY"] = 0.0
                },
                SettingTimeout,
                ct);
        }
        catch (Exception ex) when (ex is IndigoException or TimeoutException)
        {
            // Not fatal: the guider can still run, the frames may just be
            // dithered twice.
            log.LogWarning(
                ex,
                "INDIGO [{Telescope}] could not switch off '{Agent}' own dithering; frames may be dithered twice.",
                session.Context.TelescopeName,
                imager);
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => session.DisposeAsync();
}
