/*
 * Decides whether one telescope assignment can shoot one Project target, and returns a readiness
 * level, all collected issues, per-goal filter resolutions, constraint results and, unless
 * blocked, a compiled capture plan. EvaluateAsync loads the assignment and target, then appends
 * issues to one shared global list in a fixed order: telescope binding, Project and assignment
 * state, coordinates, camera rotation, mosaic field, controller state, acquisition settings, rig
 * operations, sky constraints and per-goal filters. Local functions capture the controller, rig,
 * probe flag and global list, so these must be set before the operation checks run. Definition
 * mode relies on advertised capabilities; Runtime mode also probes the live rig when it can.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects.Constraints;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Procedures;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// The single entity-level Project feasibility gate. Runtime mode additionally requires an
/// active Project, operator authorization and, where possible, live rig probes.
/// </summary>
public sealed class ProjectAssignmentReadinessService : IProjectAssignmentReadinessService
{
    /// <summary>
    /// Read with AsNoTracking only; nothing in this class writes back through the context.
    /// </summary>
    private readonly IxvoRiaDbContext _db;
    /// <summary>
    /// Static capability table keyed by controller type and operation name, consulted before any
    /// live probe.
    /// </summary>
    private readonly SequencerCapabilities _capabilities;
    /// <summary>
    /// Live rig probes, used only when canProbe is true (Runtime, online, addressable rig).
    /// </summary>
    private readonly IProjectRigCapabilityProbe _probes;
    /// <summary>
    /// Resolves constraint evaluators by type id and evaluates the whole constraint set in one
    /// call.
    /// </summary>
    private readonly ProjectConstraintRegistry _constraints;
    private readonly IRigSiteLocationProvider _sites;
    /// <summary>
    /// Turns the target and goal results into a capture plan, called only when the level is not
    /// Blocked.
    /// </summary>
    private readonly ProjectCapturePlanCompiler _compiler;
    /// <summary>
    /// Resolves the telescope's Stand down procedure, whose problems are reported as warnings only.
    /// </summary>
    private readonly TelescopeProcedureResolver _procedures;
    private readonly CustomProcedureSequenceCheck _procedureSequences;

    public ProjectAssignmentReadinessService(IxvoRiaDbContext db,
        SequencerCapabilities capabilities, IProjectRigCapabilityProbe probes,
        ProjectConstraintRegistry constraints, IRigSiteLocationProvider sites,
        ProjectCapturePlanCompiler compiler, TelescopeProcedureResolver procedures,
        CustomProcedureSequenceCheck procedureSequences)
    { _db = db; _capabilities = capabilities; _probes = probes; _constraints = constraints; _sites = sites; _compiler = compiler; _procedures = procedures; _procedureSequences = procedureSequences; }

    /// <summary>
    /// Builds the full readiness verdict. When requestedFrames is null each enabled goal keeps its
    /// own TargetFrames; when given, goals missing from it count 0 frames and are dropped. Missing
    /// assignment or target ids throw KeyNotFoundException rather than returning a Blocked result.
    /// </summary>
    public async Task<ProjectAssignmentReadiness> EvaluateAsync(
        Guid assignmentId, Guid targetId, ProjectReadinessMode mode,
        IReadOnlyDictionary<Guid, int>? requestedFrames = null, CancellationToken ct = default)
    {
        var assignment = await _db.ProjectTelescopeAssignments
            .AsNoTracking()
            .Include(x => x.Telescope).ThenInclude(x => x.TelescopeController)
            .Include(x => x.Project)
            .SingleOrDefaultAsync(x => x.Id == assignmentId, ct)
            ?? throw new KeyNotFoundException($"Project assignment '{assignmentId}' was not found.");

        // AsSplitQuery sends the goal, constraint and panel collection includes as separate SQL
        // queries instead of one joined row set.
        var target = await _db.ProjectTargets
            .AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.SpaceObject)
            .Include(x => x.Goals).ThenInclude(x => x.Channel)
            .Include(x => x.Constraints)
            .Include(x => x.Panels)
            .SingleOrDefaultAsync(x => x.Id == targetId, ct)
            ?? throw new KeyNotFoundException($"Project target '{targetId}' was not found.");

        var project = assignment.Project;
        var telescope = assignment.Telescope;
        var controller = telescope.TelescopeController;
        // The label falls back to the catalogue object's name, and every message below uses it.
        var targetLabel = target.Label ?? target.SpaceObject.Name;
        // Target-wide issues collect here; goal-scoped issues stay in each goal's own list until
        // the final merge.
        var global = new List<ProjectReadinessIssue>();
        // Defaults to the target's own pointing; a mosaic may replace it with its next unfinished
        // panel so constraints are judged where the rig will actually point.
        var targetCoordinates = new ObjectCoordinates(target.RaHours, target.DecDegrees, target.Epoch);

        // A target bound to another telescope and an unbound target both block; only a binding to
        // this assignment's telescope passes.
        if (target.TelescopeId is Guid targetTelescopeId)
        {
            if (targetTelescopeId != assignment.TelescopeId)
                global.Add(Block("TargetTelescopeMismatch", $"Target '{targetLabel}' is shot by another telescope, not '{telescope.Name}'."));
        }
        else global.Add(Block("TargetTelescopeMissing", $"Target '{targetLabel}' has no telescope. Assign one of the Project's telescopes to it."));

        if (target.Mode == ProjectTargetMode.Mosaic && target.Panels.Count > 0)
        {
            // Counts accepted frames per (panel, goal) pair; a pair with no accepted frames is
            // absent and reads as 0 through GetValueOrDefault.
            var accepted = await _db.ProjectFrameAssessments.AsNoTracking()
                .Where(x => x.TargetId == target.Id && x.MosaicPanelId != null && x.EffectiveDecision == ProjectEffectiveDecision.Accepted)
                .GroupBy(x => new { PanelId = x.MosaicPanelId!.Value, x.GoalId }).Select(x => new { x.Key.PanelId, x.Key.GoalId, Count = x.Count() })
                .ToDictionaryAsync(x => (x.PanelId, x.GoalId), x => x.Count, ct);
            // SortOrder with Id as tiebreak keeps the panel choice deterministic when sort orders
            // repeat.
            var panels = target.Panels.OrderBy(x => x.SortOrder).ThenBy(x => x.Id).ToArray();
            var mosaicGoals = target.Goals.Where(x => x.IsEnabled).OrderBy(x => x.SortOrder).ThenBy(x => x.Id).ToArray();
            ProjectMosaicPanel? nextPanel = null;
            // WholePanelsByHour picks the first panel with any unfinished goal. Example: panels
            // P1, P2 and goals L (10) and R (10), with P1 at L 10 and R 4, choose P1 because R is
            // unfinished there.
            if (target.MosaicPlanMode == ProjectMosaicPlanMode.WholePanelsByHour)
                nextPanel = panels.FirstOrDefault(panel => mosaicGoals.Any(goal => accepted.GetValueOrDefault((panel.Id, goal.Id)) < goal.TargetFrames));
            else
                foreach (var goal in mosaicGoals)
                {
                    nextPanel = panels.FirstOrDefault(panel => accepted.GetValueOrDefault((panel.Id, goal.Id)) < goal.TargetFrames);
                    if (nextPanel != null) break;
                }
            // When every panel and goal is complete, no panel is found and the target's own
            // coordinates stay in use.
            if (nextPanel != null) targetCoordinates = new(nextPanel.RaHours, nextPanel.DecDegrees, nextPanel.Epoch);
        }
        // Definition review may inspect a non-active Project; only Runtime requires Active.
        if (mode == ProjectReadinessMode.Runtime && project.Status != ImagingProjectStatus.Active)
            global.Add(Block("ProjectNotActive", $"Project '{project.Name}' is {project.Status}; only Active Projects may start work."));
        if (!assignment.IsEnabled)
            global.Add(Block("AssignmentDisabled", $"The assignment to '{telescope.Name}' is disabled."));
        // RA must fall in [0, 24) hours and Dec in [−90, 90] degrees, and the epoch must match
        // "J2000" exactly with ordinal comparison, so "j2000" fails. The flag also decides whether
        // sky constraints run at all further down.
        bool targetYieldsCleanPointing = double.IsFinite(target.RaHours) && target.RaHours is >= 0 and < 24
            && double.IsFinite(target.DecDegrees) && target.DecDegrees is >= -90 and <= 90
            && string.Equals(target.Epoch, "J2000", StringComparison.Ordinal);
        if (!targetYieldsCleanPointing)
            global.Add(Block("TargetInvalid", $"Target '{targetLabel}' must contain finite J2000 coordinates (RA 0–24 hours and declination −90–90°)."));
        // The pattern binds the required and measured rotations only when present; each missing
        // value gets its own issue, and a missing measurement is retryable because revalidating
        // the rig can supply it.
        if (target.RequiredCameraRotationDegrees is not double requiredCameraRotation)
            global.Add(Block("CameraRotationConstraintMissing", $"Confirm target '{targetLabel}' in the sky atlas to save its required camera rotation."));
        else if (telescope.CameraRotationDegrees is not double observedCameraRotation)
            global.Add(Block("CameraRotationUnavailable", $"'{telescope.Name}' has no camera rotation measured from a Light frame. Validate it before running target '{targetLabel}'.", retryable: true));
        else
        {
            // The difference is computed only for the message; Matches alone decides pass or fail.
            var rotationDifference = ProjectCameraRotationConstraint.Difference(observedCameraRotation, requiredCameraRotation);
            if (!ProjectCameraRotationConstraint.Matches(observedCameraRotation, requiredCameraRotation))
                global.Add(Block("CameraRotationMismatch",
                    $"'{telescope.Name}' is {rotationDifference:0.00}° away from the required {requiredCameraRotation:0.00}° camera rotation. Align it within ±{1d:0.0}° and validate again.",
                    retryable: true));
        }
        if (target.Mode == ProjectTargetMode.Mosaic)
        {
            // Guards the saved panel snapshot. The rig-side check below still runs, so both may
            // add MosaicFieldOfViewUnavailable issues.
            if (target.Panels.Count == 0 || target.MosaicReferenceWidthDegrees is not > 0 || target.MosaicReferenceHeightDegrees is not > 0)
                global.Add(Block("MosaicFieldOfViewUnavailable", "The saved mosaic does not contain a valid panel geometry snapshot."));

            // Panel valuation is target/panel/channel state. A specific rig's telescope and
            // optics decide whether its own field and scale can execute that panel safely.
            var latestMetadata = await _db.Photos.AsNoTracking()
                .Where(photo => photo.PhotoBucket != null
                    && photo.PhotoBucket.Session.TelescopeId == telescope.Id
                    && photo.Metadata != null
                    && photo.Metadata.SensorWidthPx != null
                    && photo.Metadata.SensorHeightPx != null)
                .OrderByDescending(photo => photo.CapturedAt)
                .ThenByDescending(photo => photo.DiscoveredAt)
                .Select(photo => new
                {
                    photo.Metadata!.SensorWidthPx,
                    photo.Metadata.SensorHeightPx,
                    photo.Metadata.PixelSizeMicrons,
                    photo.Metadata.FocalLengthMm
                })
                .FirstOrDefaultAsync(ct);
            // The operator's explicit rig-profile value wins; the photo metadata is only a fallback.
            int? focalLengthMm = telescope.FocalLength ?? latestMetadata?.FocalLengthMm;
            // Sensor pixel dimensions come only from the newest qualifying photo of this telescope
            // (CapturedAt, then DiscoveredAt, both descending), while focal length and pixel size
            // prefer the rig profile.
            double? pixelSizeMicrons = telescope.PixelSize ?? latestMetadata?.PixelSizeMicrons;
            // All four optics values must be present and positive before a field size can be
            // derived; any gap blocks.
            if (latestMetadata?.SensorWidthPx is not int sensorWidthPx
                || latestMetadata.SensorHeightPx is not int sensorHeightPx
                || focalLengthMm is not > 0
                || pixelSizeMicrons is not > 0)
                global.Add(Block("MosaicFieldOfViewUnavailable", $"'{telescope.Name}' needs a measured sensor size, focal length, and pixel size before it can run this mosaic."));
            else
            {
                // See OpticalFieldDimensionDegrees for the angular size worked from sensor pixels,
                // pixel pitch and focal length.
                var rigWidth = OpticalFieldDimensionDegrees(sensorWidthPx, pixelSizeMicrons!.Value, focalLengthMm!.Value);
                var rigHeight = OpticalFieldDimensionDegrees(sensorHeightPx, pixelSizeMicrons.Value, focalLengthMm.Value);
                // The rig field must cover the saved panel in both axes; the 0.000001° slack stops
                // floating-point rounding from rejecting an exact match.
                if (rigWidth + 0.000001 < target.MosaicReferenceWidthDegrees || rigHeight + 0.000001 < target.MosaicReferenceHeightDegrees)
                    global.Add(Block("MosaicFieldOfViewTooSmall",
                        $"'{telescope.Name}' has a {rigWidth:0.00}° × {rigHeight:0.00}° field, smaller than the saved {target.MosaicReferenceWidthDegrees:0.00}° × {target.MosaicReferenceHeightDegrees:0.00}° mosaic panels."));
            }
        }

        // Stays null when there is no controller or no address, which disables every live probe
        // below.
        SequencerRunContext? rig = null;
        if (controller is null) global.Add(Block("ControllerMissing", $"Link '{telescope.Name}' to a supported telescope controller before it can run Projects."));
        else
        {
            // A null rig means the controller has no hostname or IP address; the online check
            // below still runs in that case.
            rig = SequencerRig.For(controller, telescope.Id, telescope.Name);
            if (rig is null) global.Add(Block("ControllerAddressMissing", $"Controller '{controller.Name}' has no hostname or IP address."));
            // Offline blocks in Runtime but only warns in definition review, where advertised
            // capabilities stand in for live probes. Authorization is checked only for a rig that
            // is online in Runtime mode.
            if (!TelescopeOnlineStatus.IsOnline(telescope, controller))
                global.Add(mode == ProjectReadinessMode.Runtime
                    ? Block("ControllerOffline", $"'{telescope.Name}' is offline or its controller is currently capturing with another telescope.", retryable: true)
                    : Warn("ControllerOffline", $"'{telescope.Name}' is offline; definition review used advertised capabilities only.", retryable: true));
            else if (mode == ProjectReadinessMode.Runtime
                && !ProjectTelescopeAuthorization.IsReady(telescope, controller))
                global.Add(Block("OperatorAuthorizationRequired",
                    $"'{telescope.Name}' is online but has not been authorized for Project automation.",
                    retryable: true));
        }

        // Stays null when the JSON fails to decode, and every settings-dependent operation check
        // is then skipped.
        ProjectAcquisitionSettings? settings = null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(target.AcquisitionSettingsJson);
            settings = ProjectSequenceValueCodecs.DecodeAcquisitionSettings(document.RootElement);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException)
        { global.Add(Block("AcquisitionSettingsInvalid", $"Acquisition settings for target '{targetLabel}' are invalid: {exception.Message}")); }

        // FWHM limits need a pixel scale, taken here only from the rig profile, with no
        // photo-metadata fallback as used for the mosaic.
        if (target.MaxFwhmArcseconds != null && (telescope.FocalLength is not > 0 || telescope.PixelSize is not > 0))
            global.Add(Block("PixelScaleUnavailable", $"Set focal length and camera pixel size for '{telescope.Name}' so FWHM can be evaluated in arcseconds."));

        // Computed once and captured by the local functions; it must be set before the first
        // RequireAsync call.
        bool canProbe = mode == ProjectReadinessMode.Runtime
            && TelescopeOnlineStatus.IsOnline(telescope, controller)
            && rig is not null;
        // Capture and slew are checked for every target regardless of settings.
        await RequireAsync("Camera.CaptureAndSave", "capture and save frames", required: true);
        await RequireAsync("Mount.Slew", "slew to the Project target", required: true);
        await RequireProcedureOperationsAsync();
        if (settings is not null)
        {
            if (settings.CameraTemperatureC != null)
                await RequireAsync("Camera.CoolTo", "cool the camera to the configured temperature", required: true);
            if (settings.Centering.Enabled)
                await RequireAsync("Mount.Center", "centre the target", required: true);
            // Required guiding blocks when unavailable; WhenAvailable only warns on unsupported,
            // and Disabled checks nothing.
            if (settings.GuidingPolicy == ProjectSubsystemPolicy.Required)
                await RequireAsync("Guiding.Start", "start guiding", required: true);
            else if (settings.GuidingPolicy == ProjectSubsystemPolicy.WhenAvailable)
                await RequireAsync("Guiding.Start", "start optional guiding", required: false);
            // Dithering needs guiding running, so Guiding.Start is required here even when the
            // guiding policy is optional or disabled.
            if (settings.Dither.Enabled)
            {
                await RequireAsync("Guiding.Start", "start guiding for dithering", required: true);
                await RequireAsync("Guiding.Dither", "dither between frames", required: true);
            }
            if (settings.AutofocusPolicy == ProjectSubsystemPolicy.Required)
                await RequireAsync("Focuser.Autofocus", "run autofocus", required: true);
            else if (settings.AutofocusPolicy == ProjectSubsystemPolicy.WhenAvailable)
                await RequireAsync("Focuser.Autofocus", "run optional autofocus", required: false);
            if (settings.MeridianFlip.Enabled)
            {
                await RequireAsync("Mount.ReadState", "monitor the mount for a meridian flip", required: true);
                await RequireAsync("Mount.SetTracking", "stop and restart tracking during a meridian flip", required: true);
                await RequireAsync("Mount.Center", "recenter the target after a meridian flip", required: true);
                // Guiding.Stop is checked when guiding may run; it is mandatory when guiding is
                // Required or dithering forces it, otherwise optional.
                if (settings.GuidingPolicy != ProjectSubsystemPolicy.Disabled)
                    await RequireAsync("Guiding.Stop", "stop guiding during a meridian flip", required: settings.GuidingPolicy == ProjectSubsystemPolicy.Required || settings.Dither.Enabled);
            }
        }
        var constraintResults = new List<ProjectConstraintEvaluationResult>();
        DateTimeOffset? nextConstraintEvaluationAt = null;
        // Constraints run only on valid pointing; otherwise constraintResults stays empty and no
        // next evaluation time is reported.
        if (targetYieldsCleanPointing)
        {
            var savedConstraints = target.Constraints.Select(x => new ProjectConstraintDefinition(x.Id, x.TypeId, x.ConfigJson, x.IsEnabled, x.SortOrder)).ToArray();
            // The implicit darkness constraint is prepended, so it is evaluated ahead of the saved
            // constraints.
            var constraints = savedConstraints.Prepend(
                DarknessConstraintEvaluator.ImplicitDefinition(target.DarknessRequirement, target.SunsetOffsetMinutes, target.SunriseOffsetMinutes)
            ).ToArray();
            // Only enabled constraints with a registered evaluator that declares it needs the
            // observing site count; unknown type ids do not force a site lookup.
            bool constraintsNeedSite = constraints.Where(x => x.IsEnabled).Any(x => _constraints.TryGet(x.TypeId, out var evaluator) && evaluator.Descriptor.RequiresObservingSite);
            bool meridianFlipNeedsSite = settings?.MeridianFlip.Enabled == true;
            bool needsSite = constraintsNeedSite || meridianFlipNeedsSite;
            // The site is fetched only when something needs it. When it is missing, the issue
            // names which need applies, and the constraint set is still evaluated with a null
            // site.
            var site = needsSite ? await _sites.TryGetSiteAsync(telescope.Id, ct) : null;
            if (needsSite && site is null)
                global.Add(Block("ObservingSiteMissing",
                    constraintsNeedSite && meridianFlipNeedsSite
                        ? $"Set the observing site for '{telescope.Name}' before evaluating sky constraints and monitoring its meridian flip."
                        : constraintsNeedSite
                            ? $"Set the observing site for '{telescope.Name}' before evaluating its sky constraints."
                            : $"Set the observing site for '{telescope.Name}' before monitoring its meridian flip."));
            var constraintSet = _constraints.EvaluateAll(
                constraints,
                new ProjectConstraintEvaluationContext(target.SpaceObject.Name, targetCoordinates, telescope.Id, telescope.Name, site));
            constraintResults.AddRange(constraintSet.Results);
            nextConstraintEvaluationAt = constraintSet.NextEvaluationAt;
            // Each non-satisfied ruling blocks. Unknown verdicts, and unsatisfied ones with a
            // known next satisfied time, are retryable because waiting may clear them.
            foreach (var ruling in constraintSet.Results.Where(x => x.Verdict != ProjectConstraintVerdict.Satisfied))
                global.Add(Block(ruling.Verdict == ProjectConstraintVerdict.Unknown ? "ConstraintUnknown" : "ConstraintUnsatisfied", ruling.Summary,
                    retryable: ruling.Verdict == ProjectConstraintVerdict.Unknown || ruling.NextSatisfiedAt != null));
        }
        // This telescope's channel-to-device-filter mappings, used to resolve Auto goals.
        var filterMappings = await _db.TelescopeFilterMappings.AsNoTracking()
            .Where(x => x.TelescopeId == telescope.Id)
            .Select(x => new { x.ChannelId, x.FilterName })
            .ToListAsync(ct);

        // Disabled goals and goals with zero requested frames are dropped. Example:
        // requestedFrames {A: 5} with enabled goals A and B keeps only A with 5 frames.
        var goals = target.Goals
            .Where(x => x.IsEnabled)
            .Select(x => new
            {
                Goal = x,
                Frames = requestedFrames == null ? x.TargetFrames : requestedFrames.GetValueOrDefault(x.Id)
            })
            .Where(x => x.Frames > 0)
            .OrderBy(x => x.Goal.SortOrder).ThenBy(x => x.Goal.Id)
            .ToList();
        // No goals to capture blocks the target, and with an empty goal list the feasible count is
        // 0, so the level is Blocked either way.
        if (goals.Count == 0) global.Add(Block("NoIncompleteGoals", $"Target '{targetLabel}' has no incomplete enabled goals to capture."));
        // Counts are taken after filtering, so only the enabled incomplete goals decide whether
        // KeepCurrentFilter conflicts.
        int keepCurrentCount = goals.Count(x => x.Goal.SelectionMode == ProjectChannelSelectionMode.KeepCurrentFilter);
        int enabledGoalCount = goals.Count;
        // Filled lazily by the first goal that probes it, then shared by every later goal so the
        // live filter list is read at most once per evaluation.
        ProjectFilterListVerdict? liveFilterList = null;
        var goalResults = new List<ProjectGoalReadiness>();
        foreach (var item in goals)
        {
            var goal = item.Goal;
            var localIssues = new List<ProjectReadinessIssue>();
            ProjectChannelSelectionMode? resolvedMode = null;
            string? resolvedName = null;
            // Exposure must be above 0 and at most 86400 seconds (one day).
            if (goal.ExposureSeconds is not > 0 or > 86400)
                localIssues.Add(GoalBlock("ExposureOutOfRange", goal.Id, $"Exposure for channel '{goal.Channel.Name}' must be greater than 0 and at most 86400 seconds."));
            switch (goal.SelectionMode)
            {
                case ProjectChannelSelectionMode.Auto:
                    // Names are sorted ordinally so the ambiguity message lists them in a stable
                    // order; exactly one mapping resolves Auto into a named-filter selection.
                    string[] names = filterMappings.Where(x => x.ChannelId == goal.ChannelId).Select(x => x.FilterName)
                        .OrderBy(x => x, StringComparer.Ordinal).ToArray();
                    if (names.Length == 0) localIssues.Add(GoalBlock("FilterMappingMissing", goal.Id, $"Map one device filter on '{telescope.Name}' to channel '{goal.Channel.Name}'."));
                    else if (names.Length > 1) localIssues.Add(GoalBlock("FilterMappingAmbiguous", goal.Id, $"Channel '{goal.Channel.Name}' has multiple device filters: {string.Join(", ", names)}. Choose one explicitly."));
                    else { resolvedMode = ProjectChannelSelectionMode.SelectNamedFilter; resolvedName = names[0]; }
                    break;
                case ProjectChannelSelectionMode.SelectNamedFilter:
                    // The named filter is trusted as typed here; whether it is installed is
                    // checked only against a live filter list.
                    resolvedMode = ProjectChannelSelectionMode.SelectNamedFilter;
                    resolvedName = goal.DeviceFilterName;
                    if (string.IsNullOrWhiteSpace(resolvedName))
                        localIssues.Add(GoalBlock("FilterNameMissing", goal.Id, $"Choose a device filter for channel '{goal.Channel.Name}'."));
                    break;
                case ProjectChannelSelectionMode.KeepCurrentFilter:
                    resolvedMode = ProjectChannelSelectionMode.KeepCurrentFilter;
                    localIssues.Add(GoalWarn("KeepCurrentSafetyWarning", goal.Id,
                        $"IxvoRia will not verify the optical filter for '{goal.Channel.Name}'; confirm the fixed filter before enabling automation."));
                    // Keeping the current filter is accepted only when this goal is the target's
                    // sole enabled incomplete goal; with two goals each of them gets this block.
                    if (keepCurrentCount > 1 || enabledGoalCount > 1)
                        localIssues.Add(GoalBlock("KeepCurrentConflict", goal.Id,
                            "Keep current filter is safe only when this is the target's sole enabled incomplete channel."));
                    break;
            }
            if (resolvedMode == ProjectChannelSelectionMode.SelectNamedFilter)
            {
                // Both calls run even when the first fails, so each unsupported operation adds its
                // own goal-scoped issue.
                bool selectionSupported = await RequireOperatorOperationAsync("FilterWheel.Select", goal.Id, localIssues);
                bool listSupported = await RequireOperatorOperationAsync("FilterWheel.GetFilterNames", goal.Id, localIssues);
                // Installed-filter checks need a live rig; without one a named filter passes on
                // advertised capability alone.
                if (selectionSupported && listSupported && canProbe && rig is not null)
                {
                    liveFilterList ??= await _probes.GetFilterNamesAsync(rig, ct);
                    if (liveFilterList.Support == ProjectFilterListSupport.Unknown)
                        localIssues.Add(GoalBlock("FilterListUnknown", goal.Id, liveFilterList.Reason ?? $"Could not read the live filter list from '{telescope.Name}'.", retryable: true));
                    else if (liveFilterList.Support == ProjectFilterListSupport.Unsupported)
                        localIssues.Add(GoalBlock("FilterWheelUnavailable", goal.Id, liveFilterList.Reason ?? $"'{telescope.Name}' cannot list device filters."));
                    else if (resolvedName is not null && !liveFilterList.Names.Contains(resolvedName, StringComparer.Ordinal))
                        localIssues.Add(GoalBlock("FilterNameNotInstalled", goal.Id, $"Filter '{resolvedName}' is not installed on '{telescope.Name}'. Available filters: {string.Join(", ", liveFilterList.Names)}."));
                }
            }
            // A goal is feasible when none of its own issues block; warnings such as the
            // keep-current safety warning do not affect it. Each goal issue is stamped with the
            // target id.
            goalResults.Add(new ProjectGoalReadiness(
                goal.Id, target.Id, goal.ChannelId, goal.Channel.Code ?? goal.Channel.Name, item.Frames,
                !localIssues.Any(x => x.Severity == ProjectReadinessIssueSeverity.Blocking),
                resolvedMode, resolvedName, goal.ExposureSeconds, goal.Gain,
                Array.AsReadOnly(localIssues.Select(x => x with { TargetId = target.Id }).ToArray())));
        }

        // Global issues come first in the combined list, followed by goal issues in goal order.
        var all = global.Select(x => x with { TargetId = target.Id })
            .Concat(goalResults.SelectMany(x => x.Issues)).ToArray();
        // Only global blocks count here; goal blocks act through the feasible count instead.
        bool hasBlocking = global.Any(x => x.Severity == ProjectReadinessIssueSeverity.Blocking);
        int feasible = goalResults.Count(x => x.Feasible);
        // Example: no global blocks and 3 goals with 2 feasible gives Partial; 3 of 3 gives Ready;
        // any global block or 0 feasible gives Blocked.
        var level = hasBlocking || feasible == 0 ? ProjectReadinessLevel.Blocked
            : feasible < goalResults.Count ? ProjectReadinessLevel.Partial : ProjectReadinessLevel.Ready;
        // Partial plans receive every goal result, infeasible ones included.
        var plan = level == ProjectReadinessLevel.Blocked ? null : _compiler.Compile(target, goalResults);
        return new ProjectAssignmentReadiness(project.Id, assignment.Id, telescope.Id, target.Id,
            targetLabel, mode, level, Array.AsReadOnly(all), Array.AsReadOnly(goalResults.ToArray()), Array.AsReadOnly(constraintResults.ToArray()),
            nextConstraintEvaluationAt,
            plan);

        // A capability declaration with no live probe is accepted here; a live probe is
        // only made when the rig can be probed.
        async Task RequireAsync(string operation, string purpose, bool required)
        {
            // A missing controller has already been reported as ControllerMissing, so no operation
            // issue is added.
            if (controller is null) return;
            // Capability declarations come first: an operation declared unsupported blocks when
            // required and warns when optional, and no probe is made.
            if (!_capabilities.Supports(controller.Type, operation))
            {
                string reason = _capabilities.ExplainUnsupported(controller.Type, operation);
                global.Add(required
                    ? Block("OperationUnsupported", $"'{telescope.Name}' cannot {purpose} ({operation}).{Suffix(reason)}")
                    : Warn("OptionalOperationUnavailable", $"'{telescope.Name}' will skip {purpose}; {operation} is unavailable.{Suffix(reason)}"));
                return;
            }
            // Without a probe-able rig the declaration is accepted as is.
            if (!canProbe || rig is null) return;
            var verdict = await _probes.ProbeOperationAsync(rig, operation, ct);
            if (verdict.Support == RigOperationSupport.Supported) return;
            // A required operation blocks on either verdict, but only an Unknown verdict is
            // retryable. An optional operation with an Unknown verdict still blocks, retryably,
            // and only a definite Unsupported verdict is downgraded to a warning.
            if (required)
                global.Add(Block(verdict.Support == RigOperationSupport.Unknown ? "OperationUnknown" : "OperationUnsupported",
                    $"'{telescope.Name}' cannot currently {purpose} ({operation}).{Suffix(verdict.Reason)}",
                    retryable: verdict.Support == RigOperationSupport.Unknown));
            else if (verdict.Support == RigOperationSupport.Unknown)
                global.Add(Block("OperationUnknown",
                    $"Could not determine whether '{telescope.Name}' can {purpose} ({operation}).{Suffix(verdict.Reason)}",
                    retryable: true));
            else
                global.Add(Warn("OptionalOperationUnavailable", $"'{telescope.Name}' will skip {purpose}.{Suffix(verdict.Reason)}",
                    retryable: verdict.Support == RigOperationSupport.Unknown));
        }

        // Checks the Stand down procedure. Every problem found here is a warning, so Stand down
        // never blocks readiness.
        async Task RequireProcedureOperationsAsync()
        {
            if (controller is null) return;
            ResolvedTelescopeProcedure standDown;
            // A Stand down procedure that cannot be resolved warns and ends the check.
            try { standDown = await _procedures.ResolveAsync(telescope.Id, TelescopeProcedureEvent.StandDown, ct); }
            catch (InvalidOperationException exception)
            {
                global.Add(Warn("OptionalOperationUnavailable",
                    $"'{telescope.Name}' cannot apply its Stand down procedure. {exception.Message}"));
                return;
            }
            // A custom sequence is checked as a whole against the controller type, and its steps
            // are not examined one by one; a missing sequence id yields one problem message
            // instead of a lookup.
            if (standDown.Mode == TelescopeProcedureMode.CustomSequence)
            {
                var problems = standDown.SequenceId is Guid id
                    ? await _procedureSequences.CheckAsync(id, controller.Type, ct)
                    : (IReadOnlyList<string>)["Stand down is set to run a custom sequence, but no sequence is chosen for it."];
                if (problems.Count > 0)
                    global.Add(Warn("OptionalOperationUnavailable",
                        $"'{telescope.Name}' cannot run its Stand down procedure " +
                        $"({TelescopeProcedureSummary.Describe(standDown)}) as it is, and nothing " +
                        $"runs in its place. {string.Join(" ", problems)}"));
                return;
            }
            // Built-in steps are checked in order; steps with no definition or no operation are
            // skipped.
            foreach (var step in standDown.Steps)
            {
                if (!TelescopeProcedureSteps.TryGet(step, out var definition) ||
                    definition.Operation is not string operation) continue; // passive reads run nothing

                var cannot = $"'{telescope.Name}' cannot do '{TelescopeProcedureSteps.LabelOf(step)}' in its Stand down procedure";
                // Each unsupported step adds its own warning, and checking moves on to the next
                // step.
                if (!_capabilities.Supports(controller.Type, operation))
                {
                    global.Add(Warn("OptionalOperationUnavailable",
                        $"{cannot}; {operation} is unavailable." + Suffix(_capabilities.ExplainUnsupported(controller.Type, operation))));
                    continue;
                }
                if (!canProbe || rig is null) continue;
                var verdict = await _probes.ProbeOperationAsync(rig, operation, ct);
                // Only a definite Unsupported verdict warns; an Unknown verdict adds nothing.
                if (verdict.Support == RigOperationSupport.Unsupported)
                    global.Add(Warn("OptionalOperationUnavailable", $"{cannot}." + Suffix(verdict.Reason)));
            }
        }

        // Reports whether a named-filter operation is usable, adding goal-scoped blocks to the
        // caller's list instead of the global one. The result gates the live filter-list check.
        async Task<bool> RequireOperatorOperationAsync(
            string operation, Guid goalId, List<ProjectReadinessIssue> issues)
        {
            if (controller is null) return false;
            if (!_capabilities.Supports(controller.Type, operation))
            {
                issues.Add(GoalBlock("FilterWheelUnavailable", goalId,
                    $"'{telescope.Name}' cannot select named filters." + Suffix(_capabilities.ExplainUnsupported(controller.Type, operation))));
                return false;
            }
            // Without a live rig the advertised capability is taken as enough.
            if (!canProbe || rig is null) return true;
            var verdict = await _probes.ProbeOperationAsync(rig, operation, ct);
            if (verdict.Support == RigOperationSupport.Supported) return true;
            // An Unknown verdict maps to a retryable FilterListUnknown; Unsupported maps to a
            // non-retryable FilterWheelUnavailable.
            issues.Add(GoalBlock(
                verdict.Support == RigOperationSupport.Unknown ? "FilterListUnknown" : "FilterWheelUnavailable",
                goalId, $"Could not confirm named-filter selection on '{telescope.Name}'." + Suffix(verdict.Reason),
                verdict.Support == RigOperationSupport.Unknown));
            return false;
        }
    }

    /// <summary>
    /// Prefixes a space only when a reason is present, so messages never end with a dangling space.
    /// </summary>
    private static string Suffix(string? reason) => string.IsNullOrWhiteSpace(reason) ? string.Empty : " " + reason;
    /// <summary>
    /// Target-wide issues have no goal id; TargetId is stamped later in EvaluateAsync.
    /// </summary>
    private static ProjectReadinessIssue Block(string code, string message, bool retryable = false) => new(code, message, ProjectReadinessIssueSeverity.Blocking, Retryable: retryable);
    private static ProjectReadinessIssue Warn(string code, string message, bool retryable = false) => new(code, message, ProjectReadinessIssueSeverity.Warning, Retryable: retryable);
    private static ProjectReadinessIssue GoalBlock(string code, Guid goalId, string message, bool retryable = false) => new(code, message, ProjectReadinessIssueSeverity.Blocking, GoalId: goalId, Retryable: retryable);
    /// <summary>
    /// Goal warnings are never retryable.
    /// </summary>
    private static ProjectReadinessIssue GoalWarn(string code, Guid goalId, string message) => new(code, message, ProjectReadinessIssueSeverity.Warning, GoalId: goalId);
    /// <summary>
    /// Full angle subtended by a sensor axis: 2·atan(size / 2f), with the size converted from
    /// microns to millimetres. Example: 6000 px × 3.76 µm gives 22.56 mm; at 400 mm, 2·atan(22.56 /
    /// 800) ≈ 0.0564 rad ≈ 3.23°.
    /// </summary>
    internal static double OpticalFieldDimensionDegrees(int pixels, double pixelMicrons, double focalMm)
        => 2d * Math.Atan(pixels * pixelMicrons / 1000d / (2d * focalMm)) * 180d / Math.PI;
}
