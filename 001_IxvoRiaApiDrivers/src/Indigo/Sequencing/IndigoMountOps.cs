using System.Globalization;
using IxvoRia.Api.Drivers.Indigo.Equipment;
using IxvoRia.Api.Drivers.Sequencing;
namespace IxvoRia.Api.Drivers.Indigo.Sequencing;
/// <summary>
/// The INDIGO mount, as the sequencer uses one. The protocol's job here is to say <i>when</i>
/// a command has been carried out — almost every mount operation is a change the server applies
/// later — so each method sets its property and then waits for the vector to come back with its
/// verdict.
///
/// That is deliberately not a request/response call: INDIGO's answer to a commanded change is
/// simply the property's new value, and in between it goes `BUSY`. Waiting for the terminal
/// state is what turns "I sent a command" into "the mount has finished", which is the whole
/// point of a step.
/// </summary>
public sealed class IndigoMountOps(IndigoRigSession session, ILogger log) : IMountOps, IAsyncDisposable
{
    /// <summary>
    /// Used when the centring settings ask for no exposure length, so a zero or negative value
    /// still gives a real frame.
    /// </summary>
    private const double DefaultSolveExposureSeconds = 5;

    // Generous: a slew can be a long traverse. A mount that is genuinely stuck is the
    // sequencer's cancel token's problem, not this timeout's.
    private static readonly TimeSpan SlewTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Park, unpark and home are bounded separately from the slew, so a timeout message can quote
    /// the limit that actually applied.
    /// </summary>
    private static readonly TimeSpan ParkTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan UnparkTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan HomeTimeout = TimeSpan.FromMinutes(10);

    // A setting that does not come back within this is a server that has lost the change, not a
    // slow one — applying state is local work.
    private static readonly TimeSpan SettingTimeout = TimeSpan.FromSeconds(30);

    // A ceiling on a solver that has hung, or that never received the frame because it is not
    // related to the imager agent.
    private static readonly TimeSpan SolveTimeout = TimeSpan.FromMinutes(5);

    /// <inheritdoc/>
    public async Task<MountState> ReadStateAsync(CancellationToken ct)
    {
        var client = await session.ClientAsync(ct);
        var name = await session.RequireAsync(IndigoRole.Mount, ct);

        // Coordinates are the one property the state cannot do without; tracking, park and pier
        // side fall back to defaults when absent.
        var coordinates = client.Get(name, "MOUNT_EQUATORIAL_COORDINATES")
            ?? throw new InvalidOperationException($"'{name}' does not report equatorial coordinates.");
        // A missing item becomes NaN, so the finiteness check below also catches an absent RA or
        // DEC, not just a bad number.
        var ra = coordinates["RA"]?.AsNumber() ?? double.NaN;
        var dec = coordinates["DEC"]?.AsNumber() ?? double.NaN;
        if (!double.IsFinite(ra) || !double.IsFinite(dec))
            throw new InvalidOperationException($"'{name}' reported unusable equatorial coordinates.");

        // A missing MOUNT_TRACKING or MOUNT_PARK reads as false, not as an error, so a driver that
        // lacks one still yields a state.
        var tracking = client.Get(name, "MOUNT_TRACKING")?["ON"]?.AsSwitch() ?? false;
        var parked = client.Get(name, "MOUNT_PARK")?["PARKED"]?.AsSwitch() ?? false;

        // Not every driver fills in MOUNT_SIDE_OF_PIER; without it the side is unknown.
        var pier = client.Get(name, "MOUNT_SIDE_OF_PIER");
        // Both the EAST/WEST and PIER_EAST/PIER_WEST item names are accepted; East is checked
        // first, so a vector claiming both reads as East.
        var side = pier?["EAST"]?.AsSwitch() == true || pier?["PIER_EAST"]?.AsSwitch() == true
            ? MountPierSide.East
            : pier?["WEST"]?.AsSwitch() == true || pier?["PIER_WEST"]?.AsSwitch() == true
                ? MountPierSide.West
                : MountPierSide.Unknown;

        // Connected is always true here: reaching this line needed a client and a resolved mount.
        return new MountState(
            Connected: true,
            Tracking: tracking,
            Parked: parked,
            Slewing: coordinates.State == IndigoState.Busy,
            Coordinates: new ObjectCoordinates(ra, dec),
            PierSide: side);
    }

    /// <summary>
    /// Suppresses the host's own ingest of the frames a plate solve exposes, when set.
    /// </summary>
    public IndigoIngestSuppression? Suppression { get; init; }

    /// <inheritdoc/>
    public async Task SlewAsync(ObjectCoordinates target, CenteringSettings centering, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(centering);
        // Normalised before anything reads it, so the enabled flag, attempt count, tolerance and
        // exposure below are the cleaned-up values.
        centering = centering.Normalized();

        // The server slews to the coordinates it is handed without converting, and IxvoRia does
        // not precess, so a coordinate set in any other epoch is refused rather than slewed to wrongly.
        var epoch = target.Epoch;
        if (!string.Equals(epoch, "J2000", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"These coordinates are in the {epoch} epoch. IxvoRia slews in J2000 only and does not convert "
                + "between frames — supply J2000 coordinates.");

        var client = await session.ClientAsync(ct);
        var mount = await session.RequireAsync(IndigoRole.Mount, ct);

        // Resolved before the first slew, not when centring runs: a server with no astrometry
        // agent must not have already moved the mount by the time that is discovered.
        string? astrometry = null;
        if (centering.Enabled)
        {
            // Only a centring slew needs the agent; a plain slew proceeds without one.
            astrometry = await session.FindAsync(IndigoRole.AstrometryAgent, ct)
                ?? throw CapabilityUnavailableException.ForOperation(TelescopeType.Indigo, "Mount.Center",
                    IndigoMountOpsProvider.CenterRefusal);
        }

        log.LogInformation("INDIGO [{Telescope}] slewing '{Mount}' to RA {Ra:F4}h Dec {Dec:F4}°{Centering}",
            session.Context.TelescopeName, mount, target.RaHours, target.DecDegrees,
            centering.Enabled ? " (centring)" : "");

        // Relations are set before the slew so that the first solve's frame already reaches the
        // solver.
        if (astrometry != null)
            await RelateAstrometryAsync(client, astrometry, ct);

        await SlewOnceAsync(client, mount, target, ct);

        // A pointing model can be well out even on a mount that reports itself on target, so
        // where an astrometry agent is available the result is measured and corrected.
        if (astrometry != null)
            await CenterAsync(client, mount, astrometry, target, centering, ct);
    }

    /// <summary>
    /// One slew to completion.
    /// </summary>
    private static async Task SlewOnceAsync(IndigoClient client, string mount, ObjectCoordinates target, CancellationToken ct)
    {
        // MOUNT_ON_COORDINATES_SET decides what setting equatorial coordinates does; it is set to
        // TRACK only where the driver offers it.
        if (client.Get(mount, "MOUNT_ON_COORDINATES_SET") != null)
        {
            // Waited on with the short setting timeout, since it changes a mode and moves nothing.
            await client.SetAsync(mount, "MOUNT_ON_COORDINATES_SET", new Dictionary<string, object>
            {
                ["TRACK"] = true,
            }, SettingTimeout, ct);
        }

        try
        {
            await client.SetAsync(mount, "MOUNT_EQUATORIAL_COORDINATES", new Dictionary<string, object>
            {
                ["RA"] = target.RaHours,
                ["DEC"] = target.DecDegrees,
            }, SlewTimeout, ct);
        }
        catch (TimeoutException)
        {
            // Rethrown with the target and limit in the message; cancellation and other failures
            // pass through unchanged.
            throw new TimeoutException(string.Format(CultureInfo.InvariantCulture,
                "'{0}' did not finish slewing to RA {1:F4}h Dec {2:F4}° within {3:F0} minutes.",
                mount, target.RaHours, target.DecDegrees, SlewTimeout.TotalMinutes));
        }
    }

    /// <summary>
    /// Centres the frame with plate solving, re-slewing until it is within the tolerance.
    /// </summary>
    private async Task CenterAsync(
        IndigoClient client, string mount, string astrometry, ObjectCoordinates target, CenteringSettings centering, CancellationToken ct)
    {
        CenteringResult? last = null;
        // With MaxAttempts at zero or below the loop never runs, and the throw at the end reads
        // last as null.
        for (var attempt = 1; attempt <= centering.MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            // Two solves: the first in CENTER mode, the second without syncing, and only the
            // second one's answer is held to the tolerance.
            await SolveAsync(client, astrometry, target, centering, "CENTER", ct);
            // Only this solve's error is tested; a failed CENTER solve above is not itself
            // checked.
            last = await SolveAsync(client, astrometry, target, centering, "DISABLED", ct);

            // A failed solve ends centring at once rather than spending the remaining attempts,
            // since re-slewing cannot correct an unknown position.
            if (!last.Solved)
                throw new InvalidOperationException(
                    $"The plate solve after the slew found no match, so where the mount is actually pointing is "
                    + $"unknown. Check that '{astrometry}' has index files installed for this field of view, that the "
                    + $"sky is clear, and that the solve exposure is long enough for stars to show.");

            if (last.ErrorArcmin <= centering.ToleranceArcmin)
            {
                log.LogInformation("INDIGO [{Telescope}] centred on RA {Ra:F4}h Dec {Dec:F4}° — {Error:F1}' "
                    + "from target after {Attempt} round(s)",
                    session.Context.TelescopeName, target.RaHours, target.DecDegrees, last.ErrorArcmin, attempt);
                return;
            }

            log.LogInformation("INDIGO [{Telescope}] is {Error:F1}' off target (tolerance {Tolerance:F1}'), "
                + "round {Attempt}/{Max}",
                session.Context.TelescopeName, last.ErrorArcmin, centering.ToleranceArcmin, attempt, centering.MaxAttempts);

            // No re-slew after the last round: there would be no solve left to check it.
            if (attempt < centering.MaxAttempts)
                await SlewOnceAsync(client, mount, target, ct);
        }

        // Reached only after every round missed the tolerance, so last holds the final measured
        // error.
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
            "The mount could not be centred on RA {0:F4}h Dec {1:F4}°: after "
            + "{2} attempt(s) the plate solve still puts the camera {3:F1}' away, "
            + "against a tolerance of {4:F1}'. The mount reports itself on target, so this is "
            + "a pointing-model problem — re-do the polar alignment or sync the mount, then run the sequence again.",
            target.RaHours, target.DecDegrees, centering.MaxAttempts, last!.ErrorArcmin, centering.ToleranceArcmin));
    }

    /// <summary>
    /// One plate solve: fetch an exposure, have the astrometry agent solve it, and read back where
    /// the camera is.
    /// </summary>
    private async Task<CenteringResult> SolveAsync(
        IndigoClient client, string astrometry, ObjectCoordinates target, CenteringSettings centering,
        string sync, CancellationToken ct)
    {
        // The sync mode is set first, so the solve that this exposure triggers runs in the mode
        // the caller asked for.
        await client.SetAsync(astrometry, "AGENT_PLATESOLVER_SYNC", new Dictionary<string, object> { [sync] = true }, SettingTimeout, ct);

        // Where the target is, as a hint. Optional: a solver without a position hint searches
        // without one, and the error is measured against the target regardless.
        if (client.Get(astrometry, "AGENT_PLATESOLVER_HINTS") != null)
        {
            await client.SetAsync(astrometry, "AGENT_PLATESOLVER_HINTS", new Dictionary<string, object>
            {
                ["RA"] = target.RaHours,
                ["DEC"] = target.DecDegrees,
            }, SettingTimeout, ct);
        }

        // Registered before the exposure is started, so a solve that finishes faster than its own
        // request can be answered is never missed.
        using var solved = client.Watch(v => v.Device == astrometry
            && string.Equals(v.Name, "AGENT_PLATESOLVER_WCS", StringComparison.Ordinal) && v.IsTerminal);

        await ExposeForSolveAsync(client, centering, ct);

        IndigoPropertyVector wcs;
        try
        {
            // The wait is bounded by SolveTimeout alone; the exposure time is not added here, so a
            // very long exposure eats into it.
            wcs = await solved.WaitAsync(SolveTimeout, ct);
        }
        catch (TimeoutException)
        {
            // Asked to stop rather than left to run on and keep the server busy.
            await AbortSolveAsync(client, astrometry);
            throw new TimeoutException(
                $"'{astrometry}' did not finish plate-solving within {SolveTimeout.TotalMinutes:F0} minutes. "
                + "Check that it is related to the imager agent, so that it receives the frame at all.");
        }

        // Any terminal state other than Ok, such as Alert, counts as no solution rather than an
        // exception, so the caller can explain it.
        if (wcs.State != IndigoState.Ok)
            return new CenteringResult(false, null, 0);

        // Despite its name this holds the solved RA in hours, as the coordinates built below take
        // it.
        var separation = wcs["RA"]?.AsNumber();
        var declination = wcs["DEC"]?.AsNumber();
        if (separation is not { } solvedRa || declination is not { } solvedDec || double.IsNaN(solvedRa) || double.IsNaN(solvedDec))
        {
            // A solution with no position behind it cannot be measured and must not read as
            // "centred at 0′".
            log.LogWarning("INDIGO [{Telescope}] '{Agent}' reported a finished solve but published no "
                + "{Property} position", session.Context.TelescopeName, astrometry, "AGENT_PLATESOLVER_WCS");
            return new CenteringResult(false, null, 0);
        }

        var solvedPosition = new ObjectCoordinates(solvedRa, solvedDec, "J2000");
        // Example: a target at Dec 0° solved 0.01h east in RA is 0.15° away, so 9' off; whether
        // that passes depends on the tolerance.
        return new CenteringResult(true, solvedPosition, CenteringResult.SeparationArcmin(target, solvedPosition));
    }

    /// <summary>
    /// Exposes one frame for the solver.
    /// </summary>
    /// <remarks>
    /// With an imager agent this is a single AGENT_IMAGER_BATCH (one frame, no delay) followed by
    /// its start switch. Without one, the camera is exposed directly.
    /// </remarks>
    private async Task ExposeForSolveAsync(IndigoClient client, CenteringSettings centering, CancellationToken ct)
    {
        var seconds = centering.ExposureSeconds > 0 ? centering.ExposureSeconds : DefaultSolveExposureSeconds;
        // Suppression lasts the solve timeout plus the exposure, covering the longest this frame
        // can still be in flight; disposing ends it early.
        using var ingest = Suppression?.Suppress(session.Context.ControllerId, SolveTimeout + TimeSpan.FromSeconds(seconds));

        // The imager agent is preferred because the solver listens to its frames; a directly
        // exposed camera frame reaches the solver only if the server routes it.
        var imager = await session.FindAsync(IndigoRole.ImagerAgent, ct);
        if (imager is not null)
        {
            await client.SetAsync(imager, "AGENT_IMAGER_BATCH", new Dictionary<string, object>
            {
                ["COUNT"] = 1.0,
                ["EXPOSURE"] = seconds,
                ["DELAY"] = 0.0,
            }, SettingTimeout, ct);
            // The start switch waits with the solve timeout, as it stays BUSY for the whole
            // exposure.
            await client.SetAsync(imager, "AGENT_START_PROCESS", new Dictionary<string, object>
            {
                ["EXPOSURE"] = true,
            }, SolveTimeout, ct);
            return;
        }

        var camera = await session.RequireAsync(IndigoRole.Camera, ct);
        await client.SetAsync(camera, "CCD_EXPOSURE", new Dictionary<string, object>
        {
            ["EXPOSURE"] = seconds,
        }, SolveTimeout, ct);
    }

    /// <summary>
    /// Relates the imager agent and the mount agent to the solver, so that the solver hears the
    /// frame at all. Logged when it changes anything; nothing is sent where the relations
    /// already hold.
    /// </summary>
    private async Task RelateAstrometryAsync(IndigoClient client, string astrometry, CancellationToken ct)
    {
        var list = client.Get(astrometry, "FILTER_RELATED_AGENT_LIST");
        if (list is null)
            return; // not every solver lets its relations be set
        var wanted = new Dictionary<string, object>();
        // Only roles that are present and offered in the list but not yet switched on are added,
        // so an already related agent is not set again.
        foreach (var role in new[] { IndigoRole.ImagerAgent, IndigoRole.MountAgent })
        {
            var peer = await session.FindAsync(role, ct);
            // Indexing by the peer name tolerates a peer the solver does not list; such a peer is
            // skipped.
            if (peer is not null && list[peer] is { } item && item.AsSwitch() is not true)
                wanted[peer] = true;
        }
        if (wanted.Count == 0)
            return;

        log.LogInformation("INDIGO [{Telescope}] relating '{Agent}' to {Related}",
            session.Context.TelescopeName, astrometry, string.Join(", ", wanted.Keys));
        // Only the missing relations are sent; relations already on are left out of the change.
        await client.SetAsync(astrometry, "FILTER_RELATED_AGENT_LIST", wanted, SettingTimeout, ct);
    }

    /// <summary>
    /// Asks a solver to give up, best-effort and in the background of the failure being reported.
    /// </summary>
    private async Task AbortSolveAsync(IndigoClient client, string astrometry)
    {
        try
        {
            // The request's token is never passed: AbortSolveAsync runs on the failure path, where
            // the token may be the one that has fired, and an abort must still be sent then.
            await client.SendChangeAsync(astrometry, "AGENT_PLATESOLVER_ABORT", new Dictionary<string, object> { ["ABORT"] = true }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Logged at debug only: the timeout being thrown is the failure the caller needs to
            // see.
            log.LogDebug(ex, "INDIGO could not abort the plate solve on '{Agent}'", astrometry);
        }
    }

    /// <inheritdoc/>
    public Task ParkAsync(CancellationToken ct) => SetParkedAsync(true, ParkTimeout, ct);

    /// <inheritdoc/>
    public Task UnparkAsync(CancellationToken ct) => SetParkedAsync(false, UnparkTimeout, ct);

    /// <summary>
    /// Either `MOUNT_PARK/PARKED` or `MOUNT_PARK/UNPARKED`, and the step does not complete until
    /// the vector reports the change finished.
    /// </summary>
    private async Task SetParkedAsync(bool parked, TimeSpan timeout, CancellationToken ct)
    {
        var client = await session.ClientAsync(ct);
        var mount = await session.RequireAsync(IndigoRole.Mount, ct);
        try
        {
            await client.SetAsync(mount, "MOUNT_PARK", new Dictionary<string, object>
            {
                [parked ? "PARKED" : "UNPARKED"] = true,
            }, timeout, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"'{mount}' did not report itself {(parked ? "parked" : "unparked")} "
                + $"within {timeout.TotalMinutes:F0} minutes.");
        }
    }

    /// <inheritdoc/>
    public async Task GoHomeAsync(CancellationToken ct)
    {
        var client = await session.ClientAsync(ct);
        var mount = await session.RequireAsync(IndigoRole.Mount, ct);

        // Refused up front rather than commanded and timed out: a driver that offers no home
        // would otherwise spend the whole home timeout reporting a failure indistinguishable
        // from a slow traverse.
        if (client.Get(mount, "MOUNT_HOME") is null)
            throw new CapabilityUnavailableException(
                $"'{mount}' does not offer a home position, so this step has nothing to command. Park it instead, "
                + "or remove the Go Home item from the sequence.");

        try
        {
            // The absence check above means the wait here reflects a real move, not a driver that
            // will never answer.
            await client.SetAsync(mount, "MOUNT_HOME", new Dictionary<string, object> { ["HOME"] = true }, HomeTimeout, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"'{mount}' did not reach its home position within {HomeTimeout.TotalMinutes:F0} minutes.");
        }
    }

    /// <inheritdoc/>
    public async Task SetTrackingAsync(bool enabled, CancellationToken ct)
    {
        var client = await session.ClientAsync(ct);
        var mount = await session.RequireAsync(IndigoRole.Mount, ct);

        // Sidereal rate is set when tracking is switched on, only where the driver offers
        // `MOUNT_TRACK_RATE` at all.
        if (enabled && client.Get(mount, "MOUNT_TRACK_RATE") is not null)
        {
            // Set before tracking is switched on, so tracking starts at the sidereal rate.
            await client.SetAsync(mount, "MOUNT_TRACK_RATE", new Dictionary<string, object> { ["SIDEREAL"] = true }, SettingTimeout, ct);
        }

        await client.SetAsync(mount, "MOUNT_TRACKING", new Dictionary<string, object>
        {
            [enabled ? "ON" : "OFF"] = true,
        }, SettingTimeout, ct);
    }

    /// <inheritdoc/>
    public async Task StopAsync(CancellationToken ct)
    {
        var client = await session.ClientAsync(ct);
        var mount = await session.RequireAsync(IndigoRole.Mount, ct);

        // Sent without waiting for a terminal state: a stop must return at once, even while a slew
        // is still BUSY.
        await client.SendChangeAsync(mount, "MOUNT_ABORT_MOTION", new Dictionary<string, object>
        {
            ["ABORT_MOTION"] = true,
        }, ct);
    }

    /// <summary>Releases the session.</summary>
    public ValueTask DisposeAsync() => session.DisposeAsync();
}
