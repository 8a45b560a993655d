/*
 * Moves a telescope mount by sending commands to a running NINA instance over its HTTP API, then
 * polling NINA's mount state until the wanted condition holds or a time budget runs out. A slew
 * can be followed by centering: a preview frame is captured through NINA, solved by IxvoRia's
 * local solver, and the mount is slewed again until the solved position is within tolerance. Park,
 * unpark, home and tracking changes are single commands, and park, unpark and home then wait on
 * the same polling loop. Polar alignment runs a preflight of plugin, mount and camera, then
 * measures and always tries to stop tracking. All calls share one owned HttpClient, released in
 * DisposeAsync.
 */
using System.Globalization;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;
using HttpClient = System.Net.Http.HttpClient;
using HttpRequestException = System.Net.Http.HttpRequestException;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Drives a mount through the active profile of a running NINA instance.
///
/// NINA owns the mount connection: this asks NINA to slew, so its own safety limits apply.
/// </summary>
public sealed class NinaMountOps : IMountOps, IAsyncDisposable
{
    /// <summary>
    /// Gap between mount-state readings in WaitAsync, and the pause before the first reading after
    /// a slew; two consecutive settled readings are therefore at least 2 s apart.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Used twice: as the budget for a slew request without centering, and as the budget for the
    /// settle wait that follows every slew.
    /// </summary>
    private static readonly TimeSpan SlewTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ParkTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HomeTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan UnparkTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Bounds the tracking-off call made after a polar alignment measurement; it runs on its own
    /// token, so it still works after the caller has cancelled.
    /// </summary>
    private static readonly TimeSpan TrackingOffTimeout = TimeSpan.FromSeconds(10);

    // NINA's tracking rate parameter: 0 is sidereal, 4 stops tracking.
    private const int SiderealRate = 0;
    /// <summary>
    /// Sent both by SetTrackingAsync(false) and after every polar alignment measurement.
    /// </summary>
    private const int StoppedRate = 4;

    // A slew with centering gets the longer budget; every other slew keeps SlewTimeout —
    // see SlewOnceAsync.
    private static readonly TimeSpan CenteringSlewTimeout = TimeSpan.FromMinutes(20);
    /// <summary>
    /// One budget covering the profile read, camera read, preview capture and local solve together,
    /// not each of them separately.
    /// </summary>
    private static readonly TimeSpan SolveTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The preview is requested at half size, so each preview pixel spans 1 / PreviewScale sensor
    /// pixels per axis; see the pixel-size calculation in SolveAsync.
    /// </summary>
    private const double PreviewScale = 0.5;
    /// <summary>
    /// Used only when neither the centering settings nor NINA's plate-solve profile give a
    /// positive, finite exposure.
    /// </summary>
    private const double FallbackSolveExposureSeconds = 2.0;

    private readonly NinaApiClient _api;
    private readonly ILogger _log;
    private readonly string _telescope;
    private readonly IPreviewPlateSolver? _previewSolver;
    /// <summary>
    /// No client-level timeout: every deadline here comes from a cancellation token instead. The
    /// client is owned by this instance and disposed in DisposeAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The mount's current state as NINA reports it.
    /// </summary>
    public async Task<MountState> ReadStateAsync(CancellationToken ct)
    {
        var info = await ReadAsync(ct).ConfigureAwait(false);
        // Matching ignores case; a null side of pier falls through to Unknown because the
        // null-conditional yields null.
        var pierSide = (info.SideOfPier?.ToLowerInvariant()) switch
        {
            "piereast" or "east" => MountPierSide.East,
            "pierwest" or "west" => MountPierSide.West,
            _ => MountPierSide.Unknown,
        };
        // The coordinates are tagged J2000, the only epoch SlewAsync accepts.
        return new MountState(
            info.Connected,
            Tracking: info.TrackingEnabled,
            Parked: info.AtPark,
            Slewing: info.Slewing,
            Coordinates: new ObjectCoordinates(info.RightAscension, info.Declination, "J2000"),
            PierSide: pierSide);
    }

    public NinaMountOps(SequencerRunContext ctx, ILogger log, IPreviewPlateSolver? previewSolver = null)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _previewSolver = previewSolver;
        // The API client shares the owned HttpClient, so it stops working once this instance is
        // disposed.
        _api = new NinaApiClient(_http, ctx.Host, ctx.ApiPort, log, "v2");
    }

    public async Task SlewAsync(ObjectCoordinates target, CenteringSettings centering, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(centering);
        // The checks and the loop below read the normalized copy, not the caller's settings.
        centering = centering.Normalized();
        // Checked before the mount moves, so a run that cannot verify centering fails without
        // slewing.
        if (centering.Enabled && _previewSolver is null)
            throw new InvalidOperationException("IxvoRia's preview plate solver is unavailable; centering cannot be verified.");

        var decEpoch = target.Epoch;
        // Comparison ignores case, so "j2000" passes; a null epoch is not equal and is rejected.
        if (!string.Equals(decEpoch, "J2000", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"These coordinates are in the {decEpoch} epoch. IxvoRia slews in J2000 only and " +
                $"does not convert between frames — supply J2000 coordinates.");
        }

        // NINA is sent RA in degrees at 15° per hour; for example 5.5 h becomes 82.5°.
        var raDegrees = target.RaHours * 15.0;

        _log.LogInformation(
            "NINA [{Telescope}] slewing to RA {Ra:F4}h Dec {Dec:F4}°{Centering}",
            _telescope, target.RaHours, target.DecDegrees,
            centering.Enabled ? " (centring)" : "");

        // When centering is enabled, NINA is asked to center on this first slew too; CenterAsync
        // then checks the result with its own solve.
        await SlewOnceAsync(target, raDegrees, center: centering.Enabled, ct).ConfigureAwait(false);

        if (!centering.Enabled) return;
        await CenterAsync(target, centering, ct).ConfigureAwait(false);
    }

    // An ambiguous centering failure reported by NINA is tolerated while centering, because the
    // result is verified by a fresh plate solve afterwards. Any other NINA error fails the slew.
    private async Task SlewOnceAsync(ObjectCoordinates target, double raDegrees, bool center, CancellationToken ct)
    {
        using var slewDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source keeps the caller's cancellation and adds the budget, so the
        // OperationCanceledException filter below can tell a timeout from the caller cancelling.
        slewDeadline.CancelAfter(center ? CenteringSlewTimeout : SlewTimeout);
        try
        {
            // waitForResult asks NINA to answer only once the slew, with centering if requested,
            // has finished.
            await _api.SlewAsync(raDegrees, target.DecDegrees, waitForResult: true, center, slewDeadline.Token)
                .ConfigureAwait(false);
        }
        catch (NinaApiException ex) when (center && ex.AmbiguousCenteringFailure)
        {
            // Execution continues to the settle wait, and CenterAsync's solve decides whether the
            // pointing is good enough.
            _log.LogWarning("NINA reported an ambiguous centering failure; requiring a fresh IxvoRia plate solve before proceeding");
        }
        catch (NinaApiException ex)
        {
            // NINA answered but refused the slew.
            throw new InvalidOperationException("NINA slew/centering failed: " + ex.Message, ex);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // NINA has not answered inside the budget.
            throw new TimeoutException(
                $"The mount did not finish slewing to RA {target.RaHours:F4}h Dec {target.DecDegrees:F4}° " +
                $"within {(center ? CenteringSlewTimeout : SlewTimeout).TotalMinutes:F0} minutes.");
        }

        // Wait until the mount reports two consecutive readings without slewing.
        await WaitAsync(info => !info.Slewing, SlewTimeout, delayFirst: true,
            $"The mount was still slewing towards RA {target.RaHours:F4}h Dec {target.DecDegrees:F4}° " +
            $"{SlewTimeout.TotalMinutes:F0} minutes after NINA reported the slew complete.",
            ct, consecutive: 2).ConfigureAwait(false);
    }

    // Centres on the target by plate solving a preview and slewing again, until the solved
    // position is inside the requested arcminutes or the attempts run out.
    private async Task CenterAsync(ObjectCoordinates target, CenteringSettings centering, CancellationToken ct)
    {
        // Keeps the latest solve so the final exception can report how far off the mount still
        // was.
        CenteringResult? last = null;
        // Solves equal MaxAttempts and re-slews one fewer; with 3 attempts the order is solve,
        // slew, solve, slew, solve, then the exception below.
        for (var attempt = 1; attempt <= centering.MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            last = await SolveAsync(target, centering, ct).ConfigureAwait(false);

            // An unsolved result carries zero error, so it must be rejected before the tolerance
            // test or it would pass as centred.
            if (!last.Solved)
            {
                // Without a solve the actual pointing is unknown, so the step stops here.
                throw new InvalidOperationException(
                    "The plate solve after the slew found no match, so where the mount is actually pointing " +
                    "is unknown. Check IxvoRia's plate solver and star catalogue, that the sky is clear, " +
                    "and that the solve exposure is long enough for stars to show.");
            }

            // The tolerance is inclusive: an error of 1.0' against 1.0' counts as centred.
            if (last.ErrorArcmin <= centering.ToleranceArcmin)
            {
                _log.LogInformation(
                    "NINA [{Telescope}] centred on RA {Ra:F4}h Dec {Dec:F4}° — {Error:F1}' from target after {Attempt} solve(s)",
                    _telescope, target.RaHours, target.DecDegrees, last.ErrorArcmin, attempt);
                return;
            }

            _log.LogInformation(
                "NINA [{Telescope}] is {Error:F1}' off target (tolerance {Tolerance:F1}'), attempt {Attempt}/{Max}",
                _telescope, last.ErrorArcmin, centering.ToleranceArcmin, attempt, centering.MaxAttempts);

            // Slew to the target again with NINA's centering before the next solve.
            if (attempt < centering.MaxAttempts)
                await SlewOnceAsync(target, target.RaHours * 15.0, center: true, ct).ConfigureAwait(false);
        }

        // Invariant culture makes the numbers in the message use a dot as decimal separator on
        // every machine.
        throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
            $"The mount could not be centred on RA {target.RaHours:F4}h Dec {target.DecDegrees:F4}°: " +
            $"after {centering.MaxAttempts} attempt(s) the plate solve still puts the camera " +
            $"{last!.ErrorArcmin:F1}' away, against a tolerance of {centering.ToleranceArcmin:F1}'. " +
            $"The mount reports itself on target, so this is a pointing-model problem — re-do the " +
            $"polar alignment or sync the mount, then run the sequence again."));
    }

    /// <summary>
    /// Captures a preview with the profile camera and solves it with IxvoRia's preview solver.
    /// </summary>
    private async Task<CenteringResult> SolveAsync(
        ObjectCoordinates target, CenteringSettings centering, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(SolveTimeout);
        try
        {
            var profile = await _api.GetActiveProfileAsync(deadline.Token).ConfigureAwait(false);
            var camera = await _api.GetCameraInfoAsync(deadline.Token).ConfigureAwait(false);
            // Missing settings default to zero, so they fail the check below just like invalid
            // values.
            var focal = profile.TelescopeSettings?.FocalLength ?? 0.0;
            var binning = profile.PlateSolveSettings?.Binning ?? 0;
            // NaN or infinite values are refused as well, since they would make the preview pixel
            // size meaningless.
            if (focal <= 0 || !double.IsFinite(focal) || camera.PixelSize <= 0 || !double.IsFinite(camera.PixelSize) || binning <= 0)
                throw new InvalidOperationException("NINA must provide focal length, pixel size and solve binning for IxvoRia's preview solve.");

            // The explicit override, else the profile's plate-solve exposure, else a fallback.
            var seconds = centering.ExposureSeconds > 0
                ? centering.ExposureSeconds
                : profile.PlateSolveSettings?.ExposureTime is { } profileExposure && profileExposure > 0 && double.IsFinite(profileExposure)
                    ? profileExposure
                    : FallbackSolveExposureSeconds;

            var image = await _api.CapturePreviewPngAsync(seconds,
                PreviewScale, deadline.Token).ConfigureAwait(false);
            // Binning and downscaling both enlarge the pixel; for example 3.76 µm with binning 2
            // at scale 0.5 gives 15.04 µm.
            var previewPixelSize = camera.PixelSize * binning / PreviewScale;
            // The solver is non-null here because SlewAsync refuses centering without it, and this
            // is only reached through CenterAsync.
            var actual = await _previewSolver!.SolveAsync(image, target, focal, previewPixelSize, deadline.Token).ConfigureAwait(false);
            // A null solve becomes an unsolved result; otherwise the error is the separation
            // between target and solved position.
            return actual is null ? new(false, null, 0) : new(true, actual, CenteringResult.SeparationArcmin(target, actual));
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException("NINA could not capture the verification preview: " + ex.Message, ex);
        }
        catch (OperationCanceledException)
        {
            // A fresh token, because ct or the deadline is already cancelled; five seconds bound
            // the abort so cleanup cannot hang.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await _api.AbortExposureAsync(cleanup.Token).ConfigureAwait(false); }
            catch (Exception e) { _log.LogWarning(e, "Could not abort cancelled verification preview"); }
            // A cancelled caller token is rethrown as cancellation; otherwise the solve deadline
            // fired and it becomes a timeout.
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException($"The preview capture/local plate solve did not finish within {SolveTimeout.TotalMinutes:F0} minutes.");
        }
    }

    public async Task ParkAsync(CancellationToken ct)
    {
        // Park is sent, then the state is polled right away until NINA reports the mount parked.
        await CallAsync(() => _api.ParkAsync(ct), "park", ct).ConfigureAwait(false);
        await WaitAsync(info => info.AtPark, ParkTimeout, delayFirst: false,
            $"The mount did not report itself parked within {ParkTimeout.TotalMinutes:F0} minutes.",
            ct).ConfigureAwait(false);
    }

    public async Task UnparkAsync(CancellationToken ct)
    {
        await CallAsync(() => _api.UnparkAsync(ct), "unpark", ct).ConfigureAwait(false);
        await WaitAsync(info => !info.AtPark, UnparkTimeout, delayFirst: false,
            $"The mount did not report itself unparked within {UnparkTimeout.TotalMinutes:F0} minutes.",
            ct).ConfigureAwait(false);
    }

    public async Task GoHomeAsync(CancellationToken ct)
    {
        await CallAsync(() => _api.FindHomeAsync(ct), "go home", ct).ConfigureAwait(false);

        // Home is confirmed only through the AtHome flag; a driver that never sets it makes this
        // step time out.
        await WaitAsync(info => info.AtHome, HomeTimeout, delayFirst: false,
            $"The mount did not report itself at its home position within {HomeTimeout.TotalMinutes:F0} " +
            "minutes. Some mount drivers never report reaching home — if this one does not, avoid the " +
            "Go Home step for this rig.", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Measures the polar alignment with NINA's polar-alignment plugin, after checking that the
    /// plugin, mount and camera are ready. Tracking is switched off afterwards.
    /// </summary>
    public async Task<PolarAlignmentMeasurement> MeasurePolarAlignmentAsync(
        IProgress<string>? progress, CancellationToken ct)
    {
        // Preflight failures throw before the try block, so tracking is left alone when the
        // measurement never started.
        await EnsurePolarAlignmentCanStartAsync(ct).ConfigureAwait(false);
        try
        {
            return await PolarAlignment().MeasureAsync(progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // Tracking is stopped explicitly, on a cancellation as much as on a result.
            using var deadline = new CancellationTokenSource(TrackingOffTimeout);
            // Uses its own deadline rather than ct, so tracking is stopped even when the
            // measurement was cancelled.
            try { await _api.SetTrackingAsync(StoppedRate, deadline.Token).ConfigureAwait(false); }
            catch (Exception ex)
            {
                _log.LogWarning(ex,
                    "NINA [{Telescope}] tracking could not be switched off after the polar alignment measurement",
                    _telescope);
            }
        }
    }

    // When not supplied, each measurement builds the client from the host and port already in use.
    internal Func<NinaPolarAlignment>? PolarAlignmentFactory { get; init; }

    /// <summary>
    /// A set factory supplies the client; otherwise a new one is built for the same host and port
    /// as the API client.
    /// </summary>
    private NinaPolarAlignment PolarAlignment() =>
        PolarAlignmentFactory?.Invoke() ?? new NinaPolarAlignment(_api.Host, _api.Port, _log);

    // If NINA cannot list its plugins, the measurement is still attempted; a missing plugin, a
    // missing or parked mount and a missing camera are refused up front.
    private async Task EnsurePolarAlignmentCanStartAsync(CancellationToken ct)
    {
        // Null means the plugin list is unknown; only a list that was read and lacks the plugin
        // refuses the step.
        IReadOnlyList<string>? plugins = null;
        try
        {
            plugins = await _api.GetPluginsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NinaApiException or HttpRequestException)
        {
            _log.LogWarning(ex,
                "NINA [{Telescope}] could not list its plugins; the polar alignment is attempted without knowing whether its plugin is installed",
                _telescope);
        }

        if (plugins is not null && !NinaPolarAlignmentRefusal.IsInstalled(plugins))
        {
            throw CapabilityUnavailableException.ForOperation(TelescopeType.Nina, "Mount.MeasurePolarAlignment",
                NinaPolarAlignmentRefusal.NotInstalled(_api.Host, _api.Port));
        }

        // ReadAsync turns a NINA error into an InvalidOperationException that explains the mount
        // may be disconnected.
        var mount = await ReadAsync(ct).ConfigureAwait(false);
        if (!mount.Connected)
        {
            throw new InvalidOperationException(
                "NINA reports no mount connected, so the polar alignment cannot be measured. Connect the " +
                "mount in NINA's equipment tab and press Ready again.");
        }

        if (mount.AtPark)
        {
            throw new InvalidOperationException(
                "The mount is parked, and NINA's polar alignment does not move a parked mount. Put " +
                "'Unpark the mount' before 'Check polar alignment' in the Get ready procedure, or unpark " +
                "it in NINA.");
        }

        NinaCameraInfo camera;
        try
        {
            camera = await _api.GetCameraInfoAsync(ct).ConfigureAwait(false);
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException(
                "NINA could not report the camera's state, so the polar alignment cannot be measured. It " +
                "answered: " + ex.Message, ex);
        }

        if (!camera.Connected)
        {
            throw new InvalidOperationException(
                "NINA reports no camera connected, and the polar alignment is measured by plate solving " +
                "its frames. Connect the camera in NINA's equipment tab and press Ready again.");
        }
    }

    public async Task SetTrackingAsync(bool enabled, CancellationToken ct)
    {
        // Enabling maps to the sidereal rate and disabling to the stopped rate.
        await CallAsync(() => _api.SetTrackingAsync(enabled ? SiderealRate : StoppedRate, ct),
            enabled ? "start tracking" : "stop tracking", ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        await CallAsync(() => _api.StopSlewAsync(ct), "stop the mount", ct).ConfigureAwait(false);
    }

    // Polls the mount until it reports the wanted state for the given number of consecutive
    // readings. A mount that disconnects or never settles fails the step with a clear exception
    // instead of hanging the run forever.
    private async Task WaitAsync(Func<NinaMountInfo, bool> settled, TimeSpan timeout,
        bool delayFirst, string timeoutMessage, CancellationToken ct, int consecutive = 1)
    {
        // Wall-clock deadline, checked after each reading, so a wanted state seen on the last
        // reading before the deadline still succeeds.
        var deadline = DateTime.UtcNow + timeout;

        // A just-issued slew should not be observed before it has had a chance to start.
        if (delayFirst)
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);

        var agreed = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var info = await ReadAsync(ct).ConfigureAwait(false);
            // A disconnected mount fails at once rather than waiting out the whole timeout.
            if (!info.Connected)
            {
                throw new InvalidOperationException(
                    "NINA reports no mount connected, so the step cannot finish. Connect the mount in " +
                    "NINA's equipment tab and run the sequence again.");
            }

            if (settled(info))
            {
                // With consecutive 2, settled readings at t and t+2 s return; a single settled
                // reading only counts.
                if (++agreed >= consecutive)
                    return;
            }
            else
            {
                // Any unsettled reading restarts the count: settled, slewing, settled leaves
                // agreed at 1.
                agreed = 0;
            }

            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException(timeoutMessage);

            // Also cancellable, so a cancelled run does not sit out the interval.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    private async Task<NinaMountInfo> ReadAsync(CancellationToken ct)
    {
        try
        {
            // Other exceptions, including cancellation, pass through unchanged.
            return await _api.GetMountStateAsync(ct).ConfigureAwait(false);
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException(
                "NINA could not report the mount's state, which usually means no mount is connected in " +
                "NINA. It answered: " + ex.Message, ex);
        }
    }

    private async Task CallAsync(Func<Task> command, string what, CancellationToken ct)
    {
        // A cancelled run sends no command to NINA.
        ct.ThrowIfCancellationRequested();
        try
        {
            await command().ConfigureAwait(false);
        }
        catch (NinaApiException ex)
        {
            // Only NINA refusals are rewrapped with the action name; transport errors and
            // cancellation propagate as they are.
            throw new InvalidOperationException("NINA refused to " + what + ": " + ex.Message, ex);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Disposing the shared HttpClient ends this instance and its API client; nothing else here
        // needs releasing.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
