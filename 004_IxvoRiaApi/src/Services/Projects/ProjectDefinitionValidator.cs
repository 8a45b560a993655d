/*
 * Checks a submitted Project definition (name, telescope assignments, targets, mosaic panels,
 * channel goals, constraints and acquisition settings) and sorts each finding into one of three
 * lists that are returned together. ValidateAsync holds the lists in local functions and passes
 * those functions down as Issue delegates. It runs the duplicate-id scans first, then the
 * telescope pass, then the per-target pass, which calls the settings, mosaic, goal and constraint
 * checks for each target, and finally the ownership queries. Structural findings mark malformed
 * input and semantic findings are always errors. Activation requirements are errors when strict is
 * true and warnings otherwise. Workflow contract checks run only when both optional sequencing
 * registries are supplied.
 */
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects.Constraints;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Separates malformed input from activation-ready input without turning the
/// database context into the coordinator.
/// </summary>
public sealed class ProjectDefinitionValidator(
    IxvoRiaDbContext db,
    ProjectConstraintRegistry constraintRegistry,
    IxvoRia.Api.Services.Sequencing.SequenceRoleSemanticValidatorRegistry? roleSemantics = null,
    IxvoRia.Api.Services.Sequencing.SequenceValueTypeRegistry? sequenceValueTypes = null)
{
    /// <summary>
    /// Builds the three result lists and feeds them through the Structure, Semantic and Required
    /// local functions. Every helper below reports only through these delegates, or, for the
    /// ownership pass, directly into the structural list. projectId is null for a definition that
    /// has no stored Project yet. In that case history checks are skipped and the ownership queries
    /// compare against Guid.Empty. strict only decides where Required findings land.
    /// </summary>
    public async Task<ProjectDefinitionValidation> ValidateAsync(
        SaveProjectDefinitionRequest request,
        Guid? projectId,
        bool strict,
        CancellationToken ct = default)
    {
        // Structural findings such as bad ranges, unknown references and duplicates go here, and
        // are passed first to the result.
        var issues = new List<ProjectValidationIssueDto>();
        // Receives Semantic findings always, and Required findings when strict is true.
        var errors = new List<ProjectValidationIssueDto>();
        // Stays empty when strict is true, because Required then writes to errors.
        var warnings = new List<ProjectValidationIssueDto>();
        // Null collections become empty lists, so the checks below never have to null-test the
        // top-level arrays; an empty telescope list still triggers EnabledAssignmentRequired.
        var assignments = request.Telescopes ?? [];
        var targets = request.Targets ?? [];

        // Signature matches the Issue delegate, so the method group converts directly when passed
        // to the helpers; callers name only the ids that apply.
        void Structure(string code, string message, string? field = null,
                       Guid? targetId = null,
                       Guid? panelId = null,
                       Guid? goalId = null,
                       Guid? assignmentId = null,
                       Guid? constraintId = null)
            => issues.Add(new ProjectValidationIssueDto(code, message, field,
                targetId, panelId, goalId, assignmentId, constraintId));

        // Semantic findings are definition errors, not advice.
        void Semantic(string code, string message, string? field = null,
                      Guid? targetId = null,
                      Guid? panelId = null,
                      Guid? goalId = null,
                      Guid? assignmentId = null,
                      Guid? constraintId = null)
            => errors.Add(new ProjectValidationIssueDto(code, message, field,
                targetId, panelId, goalId, assignmentId, constraintId));

        // Chooses the destination list on each call from strict. For example, an unnamed Project
        // with strict false yields a NameRequired warning, and with strict true the same finding
        // becomes an error.
        void Required(string code, string message, string? field = null,
                      Guid? targetId = null,
                      Guid? panelId = null,
                      Guid? goalId = null,
                      Guid? assignmentId = null,
                      Guid? constraintId = null)
            => (strict ? errors : warnings).Add(new ProjectValidationIssueDto(
                code, message, field, targetId, panelId, goalId, assignmentId,
                constraintId));

        // Trimming first means a name of only spaces counts as empty and is reported as missing
        // rather than accepted.
        var name = request.Name?.Trim() ?? string.Empty;
        // Checked against the trimmed length, so surrounding whitespace does not count toward the
        // 200 characters.
        if (name.Length > 200)
            Structure("NameTooLong", "Project name cannot exceed 200 characters.",
                      "name");
        // Only one of the two name checks can fire, because a length of zero never exceeds 200.
        if (name.Length == 0)
            Required("NameRequired", "Give the Project a name before activating it.",
                     "name");

        // Each scan ignores Guid.Empty, which throughout this validator means an item without an
        // id, so any number of unsaved items can coexist.
        AddDuplicateIdIssues(assignments.Select(x => x.Id), "telescope", Structure);
        AddDuplicateIdIssues(targets.Select(x => x.Id), "target", Structure);
        // Goals, constraints and panels are pooled across all targets, so the same id under two
        // different targets is also a duplicate.
        AddDuplicateIdIssues(targets.SelectMany(x => x.Goals ?? []).Select(x => x.Id), "goal", Structure);
        AddDuplicateIdIssues(targets.SelectMany(x => x.Constraints ?? []).Select(x => x.Id), "constraint", Structure);
        AddDuplicateIdIssues(targets.SelectMany(x => x.Mosaic?.Panels ?? [])
            .Select(x => x.Id), "panel", Structure);

        // Runs before the target pass; the two passes share no state except the assignments list,
        // which the target pass reads to resolve each target's telescope.
        await ValidateTelescopesAsync(assignments, Structure, Semantic, Required, ct);
        // An empty target list is structural, not an activation requirement, so it blocks saving
        // even when strict is false.
        if (targets.Count == 0)
            Structure("TargetRequired", "Add at least one target before saving the Project.",
                      "targets");

        // Groups targets by SortOrder and reports one issue per clashing value. The issue names
        // the first target of the group; for example, three targets at order 2 produce one issue.
        foreach (var duplicate in targets.GroupBy(x => x.SortOrder).Where(x => x.Count() > 1))
            Structure("TargetOrderDuplicate",
                "Two targets cannot occupy the same place in the Project's list.",
                "targets",
                targetId: duplicate.First().Id == Guid.Empty
                    ? null
                    : duplicate.First().Id);

        // Passes projectId so the target pass can load the stored targets and frame assessments
        // needed for the geometry-history rule.
        await ValidateTargetsAsync(targets, assignments, projectId,
            Structure, Semantic, Required, ct);

        // Any() on an empty list is false, so a Project with no assignments always reports this
        // requirement.
        if (!assignments.Any(x => x.IsEnabled))
            Required("EnabledAssignmentRequired",
                     "Enable at least one telescope before activation.",
                     "telescopes");

        // Runs last and appends to the structural list directly, because its issues carry the
        // conflicting database id rather than a field path.
        await ValidateChildOwnershipAsync(projectId, targets, assignments,
            issues, ct);
        return new ProjectDefinitionValidation(issues, errors, warnings);
    }

    /// <summary>
    /// Validates each telescope assignment in two parts: the telescope itself must exist and, when
    /// enabled, must have a controller; and the optional acquisition workflow must exist, be an
    /// editable copy and satisfy the built-in workflow's contract. The telescope part is checked
    /// before any continue statement, so every assignment gets it regardless of its workflow.
    /// Workflows and the contract are loaded up front with their items, bindings, links and
    /// variables, so the loop does not query per assignment.
    /// </summary>
    private async Task ValidateTelescopesAsync(
        IReadOnlyList<ProjectAssignmentInput> assignments,
        Issue structure,
        Issue semantic,
        Issue required,
        CancellationToken ct)
    {
        // Two assignments that use the same telescope produce one issue per telescope, tagged with
        // the first assignment's id when it has one.
        foreach (var duplicate in assignments.GroupBy(x => x.TelescopeId).Where(x => x.Count() > 1))
            structure("DuplicateTelescopeAssignment",
                "A telescope can be assigned to a Project only once.",
                "telescopes",
                assignmentId: duplicate.First().Id == Guid.Empty
                    ? null
                    : duplicate.First().Id);

        // Guid.Empty is left out of the query, so an assignment with an empty telescope id fails
        // the lookup below and is reported as TelescopeNotFound.
        var telescopeIds = assignments.Select(x => x.TelescopeId)
            .Where(x => x != Guid.Empty).Distinct().ToList();
        // Only the id and controller id are projected, which is all the enabled-automation rule
        // needs.
        var telescopes = await db.Telescopes
            .AsNoTracking()
            .Where(x => telescopeIds.Contains(x.Id))
            .Select(x => new { x.Id, x.TelescopeControllerId })
            .ToDictionaryAsync(x => x.Id, ct);

        // A null AcquisitionSequenceId means the built-in default and is dropped by OfType;
        // Guid.Empty is dropped too and reported separately in the loop.
        var acquisitionSequenceIds = assignments
            .Select(x => x.AcquisitionSequenceId)
            .OfType<Guid>()
            .Where(x => x != Guid.Empty)
            .Distinct()
            .ToList();
        // The item, binding, link and variable includes are needed because
        // SequenceDtoMapper.ToDefinitionDto reads them when building the definition that is
        // checked against the contract.
        var sequences = await db.Sequences
            .AsNoTracking()
            .Include(x => x.Items).ThenInclude(x => x.Bindings)
            .Include(x => x.Links)
            .Include(x => x.Variables)
            .Where(x => acquisitionSequenceIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);
        // Stays null unless there is a workflow to verify and both registries are present. The
        // loop tells those cases apart before reporting a missing contract.
        SequenceDefinitionDto? currentAcquisitionContract = null;
        if (acquisitionSequenceIds.Count > 0 && roleSemantics != null && sequenceValueTypes != null)
        {
            // Looks up the built-in workflow by its system key; SingleOrDefaultAsync throws if
            // more than one row carries that key.
            var contractSequence = await db.Sequences
                .AsNoTracking()
                .Include(x => x.Items).ThenInclude(x => x.Bindings)
                .Include(x => x.Links)
                .Include(x => x.Variables)
                .SingleOrDefaultAsync(x => x.SystemKey == "project-acquisition", ct);
            // When no row has the key, the contract stays null and each custom workflow later
            // reports AcquisitionSequenceContractUnavailable.
            currentAcquisitionContract = contractSequence == null
                ? null
                : SequenceDtoMapper.ToDefinitionDto(contractSequence, contractSequence.Items.SelectMany(x => x.Bindings));
        }

        // Loader handed to the role-semantic check so it can fetch and map further sequences by id
        // in the same way as the selected workflow; it returns null for an unknown id.
        async Task<SequenceDefinitionDto?> LoadSequenceAsync(Guid id, CancellationToken token)
        {
            var sequence = await db.Sequences
                .AsNoTracking()
                .Include(x => x.Items).ThenInclude(x => x.Bindings)
                .Include(x => x.Links)
                .Include(x => x.Variables)
                .SingleOrDefaultAsync(x => x.Id == id, token);
            return sequence == null
                ? null
                : SequenceDtoMapper.ToDefinitionDto(sequence, sequence.Items.SelectMany(x => x.Bindings));
        }

        foreach (var assignment in assignments)
        {
            // An empty assignment id is reported as no id, so issues are not tagged with
            // Guid.Empty.
            var assignmentId = assignment.Id == Guid.Empty ? (Guid?)null : assignment.Id;
            // Missing telescopes are structural. A telescope without a controller matters only
            // when the assignment is enabled, and is then an activation requirement, so a disabled
            // manual telescope passes.
            if (!telescopes.TryGetValue(assignment.TelescopeId, out var telescope))
                structure("TelescopeNotFound", "Every Project telescope must exist.",
                    $"telescopes.telescopeId", assignmentId: assignmentId);
            else if (assignment.IsEnabled && telescope.TelescopeControllerId == null)
                required("ManualTelescopeCannotAutomate",
                    "Automatic Projects require a telescope linked to a controller.",
                    $"telescopes.telescopeId", assignmentId: assignmentId);

            // An explicit empty workflow id is malformed, unlike a null id, which selects the
            // default; continue skips the remaining workflow checks for this assignment.
            if (assignment.AcquisitionSequenceId == Guid.Empty)
            {
                structure("AcquisitionSequenceInvalid",
                    "Choose a Project workflow or use the built-in default.",
                    $"telescopes.acquisitionSequenceId",
                    assignmentId: assignmentId);
                continue;
            }

            // No workflow chosen, so the built-in default applies and nothing more is checked.
            if (!assignment.AcquisitionSequenceId.HasValue)
                continue;

            // The dictionary holds only ids that were found, so a deleted or unknown workflow id
            // fails here.
            if (!sequences.TryGetValue(assignment.AcquisitionSequenceId.Value, out var workflow))
            {
                structure("AcquisitionSequenceNotFound",
                    "The selected Project workflow no longer exists.",
                    $"telescopes.acquisitionSequenceId",
                    assignmentId: assignmentId);
                continue;
            }
            // Built-in workflows serve only as the default; a selected workflow
            // must be an editable copy.
            if (workflow.SystemKey is not null)
            {
                semantic("AcquisitionSequenceMustBeEditable",
                    "Use the built-in Project workflow as the default, or make an editable copy before selecting it.",
                    $"telescopes.acquisitionSequenceId",
                    assignmentId: assignmentId);
                continue;
            }

            // Without both registries the contract cannot be evaluated, so custom workflows are
            // accepted at this point without further checks.
            if (roleSemantics == null || sequenceValueTypes == null) continue;
            if (currentAcquisitionContract == null)
            {
                semantic("AcquisitionSequenceContractUnavailable",
                    "The built-in Project workflow contract is unavailable, so this custom workflow cannot be verified.",
                    "telescopes.acquisitionSequenceId", assignmentId: assignmentId);
                continue;
            }
            // Built from the workflow already loaded with its includes, which avoids a second
            // query.
            var definition = SequenceDtoMapper.ToDefinitionDto(
                workflow, workflow.Items.SelectMany(x => x.Bindings));
            // Compares the custom workflow against the contract derived from the built-in
            // workflow, under the "project-acquisition" role.
            var contractResult = await roleSemantics.CheckAsync(
                "project-acquisition",
                IxvoRia.Api.Services.Sequencing.SequenceContract.From(currentAcquisitionContract),
                definition,
                sequenceValueTypes,
                LoadSequenceAsync, ct);
            // All reported problems are joined with single spaces into one message, so a workflow
            // with several incompatibilities yields one issue.
            if (!contractResult.Ok)
                semantic("AcquisitionSequenceIncompatible",
                    "The selected Project workflow is incompatible. " +
                    string.Join(" ", contractResult.Problems),
                    "telescopes.acquisitionSequenceId", assignmentId: assignmentId);
        }
    }

    /// <summary>
    /// Checks every target field by field, reports each finding under a path such as
    /// targets[2].raHours, then hands off to the acquisition-settings, mosaic, goal and constraint
    /// checks. Space objects, channels, the Project's stored targets and the targets that already
    /// have frame assessments are each loaded once before the loop. These queries do not call
    /// IgnoreQueryFilters, so any global query filters on those sets apply, unlike in the ownership
    /// pass.
    /// </summary>
    private async Task ValidateTargetsAsync(
        IReadOnlyList<ProjectTargetInput> targets,
        IReadOnlyList<ProjectAssignmentInput> assignments,
        Guid? projectId,
        Issue structure,
        Issue semantic,
        Issue required,
        CancellationToken ct)
    {
        // Empty ids are not queried; such targets fail the lookup and get SpaceObjectNotFound.
        var spaceObjectIds = targets.Select(x => x.SpaceObjectId)
            .Where(x => x != Guid.Empty).Distinct().ToList();
        // Only names are kept; they serve both as the existence check and as the display fallback
        // for unlabelled targets.
        var spaceObjects = await db.SpaceObjects.AsNoTracking()
            .Where(x => spaceObjectIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var channelIds = targets.SelectMany(x => x.Goals ?? [])
            .Select(x => x.ChannelId).Where(x => x != Guid.Empty).Distinct().ToList();
        // Whole channel entities are kept because ValidateGoals reads IsValid and Name from them.
        var channels = await db.Channels.AsNoTracking()
            .Where(x => channelIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);

        var owner = projectId ?? Guid.Empty;
        // Stored geometry of this Project's targets, keyed by target id, used only by the history
        // rule at the end of the loop; it is empty when there is no projectId.
        var existing = projectId.HasValue
            ? await db.ProjectTargets.AsNoTracking()
                .Where(x => x.ProjectId == owner)
                .Select(x => new { x.Id, x.SpaceObjectId, x.RaHours, x.DecDegrees,
                    x.Mode, x.MosaicReferenceWidthDegrees,
                    x.MosaicReferenceHeightDegrees,
                    x.MosaicReferenceRotationDegrees })
                .ToDictionaryAsync(x => x.Id, ct)
            : [];
        // Ids of targets that have at least one frame assessment recorded in this Project;
        // geometry of these targets may not change.
        var acceptedAssessmentTargets = projectId.HasValue
            ? (await db.ProjectFrameAssessments.AsNoTracking()
                .Where(x => x.ProjectId == projectId.Value)
                .Select(x => x.TargetId).Distinct().ToListAsync(ct)).ToHashSet()
            : new HashSet<Guid>();

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            // Path prefix is by list position, so a reported field follows the order of the
            // request, not SortOrder.
            var path = $"targets[{i}]";
            var targetId = target.Id == Guid.Empty ? (Guid?)null : target.Id;
            var label = target.Label?.Trim() ?? string.Empty;
            // Name used in messages. For example, an unlabelled target whose space object is
            // unknown is called "the target".
            var display = label.Length > 0
                ? label
                : spaceObjects.GetValueOrDefault(target.SpaceObjectId) ?? "the target";

            if (label.Length > 200)
                structure("TargetLabelTooLong",
                          "A target name cannot exceed 200 characters.",
                          $"{path}.label",
                          targetId: targetId);

            // Both an empty id and an id with no matching space object are reported with the same
            // code.
            if (target.SpaceObjectId == Guid.Empty ||
                !spaceObjects.ContainsKey(target.SpaceObjectId))
                structure("SpaceObjectNotFound",
                    "Choose an existing, non-deleted space target.",
                    $"{path}.spaceObjectId", targetId: targetId);

            // Three exclusive cases. No telescope is an activation requirement; a telescope that
            // is in no assignment is structural; a telescope whose assignments are all disabled is
            // again only a requirement.
            if (target.TelescopeId is not { } telescopeId || telescopeId == Guid.Empty)
                required("TargetTelescopeRequired",
                         $"Choose which of the Project's telescopes shoots {display}.",
                         $"{path}.telescopeId", targetId: targetId);
            else if (assignments.All(x => x.TelescopeId != telescopeId))
                structure("TargetTelescopeNotInProject",
                         $"{display} names a telescope that is not in this Project's telescope list.",
                         $"{path}.telescopeId", targetId: targetId);
            else if (!assignments.Any(x => x.TelescopeId == telescopeId && x.IsEnabled))
                required("TargetTelescopeDisabled",
                         $"{display} is assigned to a telescope that does not participate in this Project.",
                         $"{path}.telescopeId", targetId: targetId);

            // IsFinite rejects NaN and infinities before the range test. The range is half open,
            // so 24 is rejected because it equals 0 hours.
            if (!double.IsFinite(target.RaHours) ||
                target.RaHours < 0 || target.RaHours >= 24)
                structure("TargetRaOutOfRange",
                          "Right ascension must be at least 0 and less than 24 hours.",
                          $"{path}.raHours", targetId: targetId);
            if (!double.IsFinite(target.DecDegrees) ||
                target.DecDegrees < -90 || target.DecDegrees > 90)
                structure("TargetDecOutOfRange",
                          "Declination must be between -90 and 90 degrees.",
                          $"{path}.decDegrees", targetId: targetId);
            // A null epoch becomes an empty string, which then fails the J2000 test below.
            var epoch = target.Epoch?.Trim() ?? string.Empty;
            if (epoch.Length > 20)
                structure("TargetEpochTooLong",
                          "Target epoch cannot exceed 20 characters.",
                          $"{path}.epoch", targetId: targetId);
            else if (!string.Equals(epoch, "J2000", StringComparison.Ordinal))
                semantic("TargetEpochUnsupported",
                         "Projects currently require pinned J2000 coordinates.",
                         $"{path}.epoch", targetId: targetId);
            // Enum.IsDefined catches numeric values that deserialize into the enum type without
            // matching any declared member.
            if (!Enum.IsDefined(target.Mode))
                structure("TargetModeInvalid", "Choose a supported target mode.",
                          $"{path}.mode", targetId: targetId);
            if (!Enum.IsDefined(target.DarknessRequirement))
                structure("DarknessRequirementInvalid",
                          "Choose a supported sky darkness requirement.",
                          $"{path}.darknessRequirement", targetId: targetId);
            // The relational pattern on a nullable int does not match null, so an unset offset
            // passes and only out-of-range values are reported.
            if (target.SunsetOffsetMinutes is < -OffsetObservingWindow.MaximumOffsetMinutes or > OffsetObservingWindow.MaximumOffsetMinutes)
                structure("ObservingOffsetOutOfRange",
                          "Sunset offset must be between -720 and 720 minutes.",
                          $"{path}.sunsetOffsetMinutes", targetId: targetId);
            if (target.SunriseOffsetMinutes is < -OffsetObservingWindow.MaximumOffsetMinutes or > OffsetObservingWindow.MaximumOffsetMinutes)
                structure("ObservingOffsetOutOfRange",
                          "Sunrise offset must be between -720 and 720 minutes.",
                          $"{path}.sunriseOffsetMinutes", targetId: targetId);
            // A missing rotation only blocks activation; a present one must lie in [0, 360), so
            // 360 itself is rejected.
            if (target.RequiredCameraRotationDegrees is null)
                required("CameraRotationRequired",
                    $"Confirm {display} in the sky atlas to save its required camera rotation before activating this Project.",
                    $"{path}.requiredCameraRotationDegrees",
                    targetId: targetId);
            else if (!double.IsFinite(target.RequiredCameraRotationDegrees.Value) ||
                     target.RequiredCameraRotationDegrees.Value < 0 ||
                     target.RequiredCameraRotationDegrees.Value >= 360)
                structure("CameraRotationOutOfRange",
                    "Required camera rotation must be at least 0° and less than 360°.",
                    $"{path}.requiredCameraRotationDegrees", targetId: targetId);
            // Both the eccentricity limit and the FWHM limit are optional. When set, eccentricity
            // must be finite in [0, 1), and FWHM must be finite and strictly positive.
            if (target.MaxEccentricity is { } eccentricity &&
                (!double.IsFinite(eccentricity) || eccentricity < 0 || eccentricity >= 1))
                structure("MaxEccentricityOutOfRange",
                          "Maximum eccentricity must be at least 0 and less than 1.",
                          $"{path}.maxEccentricity", targetId: targetId);
            if (target.MaxFwhmArcseconds is { } fwhm &&
                (!double.IsFinite(fwhm) || fwhm <= 0))
                structure("MaxFwhmOutOfRange",
                          "Maximum FWHM must be greater than zero arcseconds.",
                          $"{path}.maxFwhmArcseconds", targetId: targetId);
            // Null does not match the pattern, so an unset minimum is allowed.
            if (target.MinStarCount is < 0)
                structure("MinStarCountOutOfRange",
                          "Minimum star count cannot be negative.",
                          $"{path}.minStarCount", targetId: targetId);

            // The semantic delegate fills the helper's error role, so malformed settings are
            // definition errors, while missing settings are only a requirement.
            ValidateAcquisitionSettings(target.AcquisitionSettings, path, targetId, semantic, required);
            ValidateMosaic(target, path, targetId, display, structure, semantic, required);
            ValidateGoals(target, path, targetId, channels, structure, semantic, required);
            ValidateConstraints(target, path, targetId, structure, semantic);

            // Applies only to targets that have an id, already belong to this Project and have at
            // least one frame assessment. New targets and targets without history may change
            // freely.
            if (targetId is { } id &&
                existing.TryGetValue(id, out var current) &&
                acceptedAssessmentTargets.Contains(id))
            {
                // A non-mosaic target is compared as having no mosaic reference, so its null
                // reference values match stored nulls. Switching mode still counts as a change
                // through the Mode comparison.
                var plannedMosaic = target.Mode == ProjectTargetMode.Mosaic ? target.Mosaic : null;
                // Exact double comparison. For example, RA 5.5 stored and 5.5000001 submitted
                // counts as a change. Nullable comparisons treat null against null as equal and
                // null against a value as different.
                var geometryChanged = current.Mode != target.Mode ||
                    current.SpaceObjectId != target.SpaceObjectId ||
                    current.RaHours != target.RaHours ||
                    current.DecDegrees != target.DecDegrees ||
                    current.MosaicReferenceWidthDegrees != plannedMosaic?.ReferenceWidthDegrees ||
                    current.MosaicReferenceHeightDegrees != plannedMosaic?.ReferenceHeightDegrees ||
                    current.MosaicReferenceRotationDegrees != plannedMosaic?.ReferenceRotationDegrees;
                if (geometryChanged)
                    semantic("TargetGeometryHasHistory",
                        $"{display} already has captured frames. Add a new target instead of re-planning its geometry.",
                        $"{path}.mode", targetId: targetId);
            }
        }
    }

    /// <summary>
    /// Checks mosaic consistency for one target. A non-mosaic target must carry no panels. A mosaic
    /// needs at least two panels, a finite reference field of view, and a reference rotation that
    /// matches the target's required camera rotation. Each panel needs a unique label, unique sort
    /// order, a finite position and, if grid-placed, a unique row and column. The semantic
    /// parameter is used here only for the rotation mismatch.
    /// </summary>
    private static void ValidateMosaic(
        ProjectTargetInput target,
        string path,
        Guid? id,
        string display,
        Issue structure,
        Issue semantic,
        Issue required)
    {
        var panels = target.Mosaic?.Panels ?? [];

        // For any other mode, panels are the only mosaic detail checked; reference values sent for
        // a single target are not reported here.
        if (target.Mode != ProjectTargetMode.Mosaic)
        {
            if (panels.Count > 0)
                structure("PanelsOnSingleTarget",
                          $"{display} is a single-frame target, so it cannot carry mosaic panels.",
                          $"{path}.mosaic", id);
            return;
        }

        var mosaic = target.Mosaic;
        // With no mosaic object there is nothing further to inspect, so only the panel requirement
        // is raised.
        if (mosaic is null)
        {
            required("MosaicPanelsRequired",
                     $"A mosaic needs at least two panels. Place them for " +
                     $"{display} in the Sky Atlas or run the mosaic wizard.",
                     $"{path}.mosaic.panels", id);
            return;
        }
        if (!Enum.IsDefined(mosaic.PlanMode))
            structure("MosaicPlanModeInvalid",
                "Choose a supported mosaic acquisition order.",
                $"{path}.mosaic.planMode", id);
        // Zero or one panel is an activation requirement rather than a structural error, so an
        // unfinished mosaic can still be saved when strict is false.
        if (panels.Count < 2)
            required("MosaicPanelsRequired",
                     $"A mosaic needs at least two panels. Place them for " +
                     $"{display} in the Sky Atlas or run the mosaic wizard.",
                     $"{path}.mosaic.panels", id);

        // Width and height must both be present, finite and strictly between 0 and 180 degrees.
        // Any failure produces one issue on the width field.
        if (mosaic.ReferenceWidthDegrees is not { } width || !double.IsFinite(width) ||
            width is <= 0 or >= 180 ||
            mosaic.ReferenceHeightDegrees is not { } height || !double.IsFinite(height) ||
            height is <= 0 or >= 180)
            required("MosaicFieldOfViewRequired",
                     "Open the sky atlas with a telescope that has a measured field of view.",
                     $"{path}.mosaic.referenceWidthDegrees", id);
        // The angles are compared on a circle with a tolerance of 0.000001 degrees. For example,
        // 359.9999999 and 0 differ by 0.0000001 and match.
        if (mosaic.ReferenceRotationDegrees is not { } referenceRotation ||
            !double.IsFinite(referenceRotation))
            required("MosaicRotationRequired",
                     "Validate or derive the telescope's camera rotation before saving the mosaic.",
                     $"{path}.mosaic.referenceRotationDegrees", id);
        else if (target.RequiredCameraRotationDegrees is { } requiredRotation &&
                 CircularDifference(referenceRotation, requiredRotation) > 0.000001)
            semantic("MosaicRotationConstraintMismatch",
                     "The mosaic geometry and required camera rotation must use the same confirmed angle.",
                     $"{path}.requiredCameraRotationDegrees", id);

        // Labels map to their first panel index, compared case-insensitively, so "A1" and "a1"
        // collide.
        var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var orders = new HashSet<int>();
        var positions = new HashSet<(int row, int column)>();

        for (var panelIndex = 0; panelIndex < panels.Count; panelIndex++)
        {
            var panel = panels[panelIndex];
            var panelId = panel.Id == Guid.Empty ? (Guid?)null : panel.Id;
            var panelPath = $"{path}.panels[{panelIndex}]";
            var label = panel.Label?.Trim() ?? string.Empty;
            // The label checks are chained, so only a non-empty label within 100 characters is
            // recorded for the duplicate test.
            if (label.Length == 0)
                structure("PanelLabelRequired",
                    "Every panel needs a name.", $"{panelPath}.label", id, panelId);
            else if (label.Length > 100)
                structure("PanelLabelTooLong",
                    "A panel name cannot exceed 100 characters.",
                    $"{panelPath}.label", id, panelId);
            else if (!labels.TryAdd(label, panelIndex))
                structure("PanelLabelDuplicate",
                    $"'{label}' is used by more than one panel of {display}.",
                    $"{panelPath}.label", id, panelId);

            // HashSet.Add returns false for a repeated order, which flags every later panel that
            // reuses it.
            if (!orders.Add(panel.SortOrder))
                structure("PanelOrderDuplicate",
                    "Two panels cannot occupy the same place in the target's panel list.",
                    $"{panelPath}.sortOrder", id, panelId);

            // Missing and non-finite coordinates are reported once on the RA field. The message
            // falls back to the one-based position, so the third unlabelled panel is called '3'.
            if (panel.RaHours is not { } ra || panel.DecDegrees is not { } dec
                || !double.IsFinite(ra) || !double.IsFinite(dec))
                structure("PanelPositionRequired",
                    $"Panel '{(label.Length > 0 ? label : (panelIndex + 1).ToString())}' of " +
                    $"{display} has no position. Place it in the Sky Atlas.",
                    $"{panelPath}.raHours", id, panelId);
            else
            {
                // The range tests run only for finite coordinates, so a bad value is never
                // reported twice.
                if (ra is < 0 or >= 24)
                    structure("PanelRaOutOfRange",
                        "Right ascension must be at least 0 and less than 24 hours.",
                        $"{panelPath}.raHours", id, panelId);
                if (dec is < -90 or > 90)
                    structure("PanelDecOutOfRange",
                        "Declination must be between -90 and 90 degrees.",
                        $"{panelPath}.decDegrees", id, panelId);
            }

            // Row and column must both be set or both be null; only complete pairs enter the
            // grid-cell set.
            if ((panel.Row is null) != (panel.Column is null))
                structure("PanelPositionIncomplete",
                    "A wizard-placed panel carries both a row and a column, and " +
                    "a hand-placed one carries neither.",
                    $"{panelPath}.row", id, panelId);
            else if (panel.Row is { } row && panel.Column is { } column
                     && !positions.Add((row, column)))
                structure("PanelGridDuplicate",
                    $"Two panels of {display} claim grid cell row {row}, column {column}.",
                    $"{panelPath}.row", id, panelId);
        }
    }

    /// <summary>
    /// Checks one target's channel goals. It looks for a duplicate channel, a missing or unmappable
    /// channel, non-positive frame or exposure values, filter-name rules tied to the selection
    /// mode, and at most one enabled KeepCurrentFilter goal. Requiring at least one enabled goal is
    /// only an activation requirement.
    /// </summary>
    private static void ValidateGoals(
        ProjectTargetInput target,
        string path,
        Guid? id,
        IReadOnlyDictionary<Guid, Channel> channels,
        Issue structure,
        Issue semantic,
        Issue required)
    {
        var goals = target.Goals ?? [];
        // Goals are grouped by raw ChannelId, so several goals with an empty channel id are also
        // reported as duplicates, once per channel value.
        foreach (var duplicate in goals.GroupBy(x => x.ChannelId).Where(x => x.Count() > 1))
            structure("DuplicateGoalChannel",
                "A target can have only one goal for a channel.",
                $"{path}.goals", id,
                goalId: duplicate.First().Id == Guid.Empty
                    ? null
                    : duplicate.First().Id);

        // Counts enabled goals that keep the current filter, because at most one such goal per
        // target is allowed.
        var keepCurrentWasUsed = 0;
        foreach (var goal in goals)
        {
            var goalId = goal.Id == Guid.Empty ? (Guid?)null : goal.Id;
            // An empty or unknown channel id is not in the preloaded dictionary and is reported as
            // not found.
            if (!channels.TryGetValue(goal.ChannelId, out var channel))
                structure("ChannelNotFound", "Every goal must reference an existing channel.",
                    $"{path}.goals.channelId", id,
                    goalId: goalId);
            else if (!channel.IsValid)
                structure("ChannelNotSelectable",
                    $"'{channel.Name}' is an unmapped placeholder, not a selectable acquisition channel.",
                    $"{path}.goals.channelId", id,
                    goalId: goalId);

            if (goal.TargetFrames <= 0)
                structure("TargetFramesOutOfRange",
                    "Target frames must be greater than zero.",
                    $"{path}.goals.targetFrames", id,
                    goalId: goalId);
            // IsFinite first, so NaN exposures are rejected although NaN <= 0 is false.
            if (!double.IsFinite(goal.ExposureSeconds) || goal.ExposureSeconds <= 0)
                structure("ExposureOutOfRange",
                    "Exposure seconds must be greater than zero.",
                    $"{path}.goals.exposureSeconds", id,
                    goalId: goalId);
            if (!Enum.IsDefined(goal.SelectionMode))
                structure("ChannelSelectionModeInvalid",
                    "Choose a supported channel selection mode.",
                    $"{path}.goals.selectionMode", id,
                    goalId: goalId);
            // A null name gives a null length, and the comparison is then false, so an absent
            // filter name passes.
            if (goal.DeviceFilterName?.Length > 200)
                structure("DeviceFilterNameTooLong",
                    "Device filter name cannot exceed 200 characters.",
                    $"{path}.goals.deviceFilterName", id,
                    goalId: goalId);
            // The two filter-name rules apply only to enabled goals: a named-filter goal must
            // carry a non-blank name, and every other mode must leave the name blank. Disabled
            // goals may keep stale names.
            if (goal.IsEnabled && goal.SelectionMode ==
                    ProjectChannelSelectionMode.SelectNamedFilter
                && string.IsNullOrWhiteSpace(goal.DeviceFilterName))
                semantic("NamedFilterRequired",
                    "SelectNamedFilter requires a concrete device filter name.",
                    $"{path}.goals.deviceFilterName", id,
                    goalId: goalId);
            if (goal.IsEnabled && goal.SelectionMode !=
                    ProjectChannelSelectionMode.SelectNamedFilter
                && !string.IsNullOrWhiteSpace(goal.DeviceFilterName))
                semantic("UnexpectedDeviceFilterName",
                    "Only SelectNamedFilter may carry a device filter name.",
                    $"{path}.goals.deviceFilterName", id,
                    goalId: goalId);
            if (goal.IsEnabled && goal.SelectionMode ==
                    ProjectChannelSelectionMode.KeepCurrentFilter)
                keepCurrentWasUsed++;
        }
        if (keepCurrentWasUsed > 1)
            semantic("MultipleKeepCurrentFilterChannels",
                "One target can enable KeepCurrentFilter for only one channel.",
                $"{path}.goals", id);
        // Any() over an empty goal list is false, so a target without goals gets this requirement.
        if (!goals.Any(x => x.IsEnabled))
            required("EnabledGoalRequired",
                "Enable at least one channel goal before activation.",
                $"{path}.goals", id);
    }

    /// <summary>
    /// Checks one target's constraints. It reports duplicate types, enforces a type length limit,
    /// and, for enabled entries, requires a type, rejects "Darkness", and delegates the config
    /// check to the constraint registry. The registry's own error codes and messages are passed
    /// through unchanged.
    /// </summary>
    private void ValidateConstraints(
        ProjectTargetInput target,
        string path,
        Guid? id,
        Issue structure,
        Issue semantic)
    {
        var constraints = target.Constraints ?? [];
        // Blank type ids are skipped; the rest are trimmed and compared case-sensitively, so
        // "Altitude" and "altitude" are different types.
        foreach (var duplicate in constraints.Where(x => !string.IsNullOrWhiteSpace(x.TypeId))
                                             .GroupBy(x => x.TypeId.Trim(), StringComparer.Ordinal)
                                             .Where(x => x.Count() > 1))
            structure("DuplicateConstraintType",
                "A target can have only one constraint of each type.",
                $"{path}.constraints", id,
                constraintId: duplicate.First().Id == Guid.Empty
                    ? null
                    : duplicate.First().Id);

        foreach (var constraint in constraints)
        {
            var constraintId = constraint.Id == Guid.Empty
                ? (Guid?)null
                : constraint.Id;
            var typeId = constraint.TypeId?.Trim() ?? string.Empty;
            // Checked before the enabled test, so an over-long type is reported even for a
            // disabled constraint.
            if (typeId.Length > 60)
                structure("ConstraintTypeTooLong",
                    "Constraint type cannot exceed 60 characters.",
                    $"{path}.constraints.typeId", id,
                    constraintId: constraintId);

            // Disabled constraints are not validated further, so they may hold incomplete
            // settings.
            if (!constraint.IsEnabled) continue;
            if (typeId.Length == 0)
            {
                semantic("ConstraintTypeRequired", "Choose a constraint type.",
                    $"{path}.constraints.typeId", id,
                    constraintId: constraintId);
                continue;
            }
            // Exact match only; darkness lives on the target's DarknessRequirement, which is
            // checked in the target pass.
            if (string.Equals(typeId, "Darkness", StringComparison.Ordinal))
            {
                semantic("ConstraintTypeImplicit",
                    "Sky darkness is set on the target itself, not as a separate constraint.",
                    $"{path}.constraints.typeId", id,
                    constraintId: constraintId);
                continue;
            }

            // The registry decides whether the type is known and whether the config fits it; each
            // error it returns becomes one semantic issue.
            var result = constraintRegistry.Validate(typeId, constraint.Config);
            foreach (var error in result.Errors)
            {
                // A registry error with no field points at the config, "typeId" points at the
                // type, and any other field name is appended. For example, a field "x" becomes
                // targets[0].constraints.x.
                var field = error.Field switch
                {
                    null => $"{path}.constraints.config",
                    "typeId" => $"{path}.constraints.typeId",
                    _ => $"{path}.constraints.{error.Field}"
                };
                semantic(error.Code, error.Message, field, id,
                    constraintId: constraintId);
            }
        }
    }

    /// <summary>
    /// Returns the shorter arc between two angles in degrees, in the range 0 to 180. For example,
    /// 350 and 10 give raw 340, then min(340, 20) = 20. Equal angles one turn apart, such as 10 and
    /// 370, give 0.
    /// </summary>
    private static double CircularDifference(double first, double second)
    {
        var raw = Math.Abs(first - second) % 360;
        return Math.Min(raw, 360 - raw);
    }

    /// <summary>
    /// Acquisition settings must be a version 1 JSON object that the project
    /// sequence codecs can decode.
    /// </summary>
    private static void ValidateAcquisitionSettings(JsonElement? settings, string path,
        Guid? targetId, Issue error, Issue required)
    {
        // Both a missing element and a JSON null are treated as not yet chosen, which is a
        // requirement rather than an error.
        if (settings is not JsonElement element ||
            element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            required("AcquisitionSettingsRequired",
                     "Choose acquisition settings before activation.",
                     $"{path}.acquisitionSettings", targetId);
            return;
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            error("AcquisitionSettingsInvalid",
                  "Acquisition settings must be a JSON object.",
                  $"{path}.acquisitionSettings", targetId);
            return;
        }
        // The version property must be a JSON number that reads as an Int32 equal to 1; a string
        // "1" or a missing property fails.
        if (!element.TryGetProperty("version", out var version)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out var versionNumber) || versionNumber != 1)
        {
            error("AcquisitionSettingsVersionUnsupported",
                  "Acquisition settings must declare version 1.",
                  $"{path}.acquisitionSettings.version", targetId);
            return;
        }
        // Decoding is the final check. Only InvalidOperationException, including its subclasses,
        // is turned into an issue carrying the exception's message; other exceptions propagate to
        // the caller.
        try { Sequencing.ProjectSequenceValueCodecs.DecodeAcquisitionSettings(element); }
        catch (InvalidOperationException exception)
        {
            error("AcquisitionSettingsInvalid", exception.Message,
                  $"{path}.acquisitionSettings", targetId);
        }
    }

    /// <summary>
    /// Rejects child ids that already exist in the database under a different Project. Targets and
    /// assignments are compared through their own ProjectId; goals, constraints and panels through
    /// their target's ProjectId. IgnoreQueryFilters makes rows hidden by global filters count as
    /// well. With no projectId the owner is Guid.Empty, so every existing child id is reported
    /// unless its Project id is empty.
    /// </summary>
    private async Task ValidateChildOwnershipAsync(
        Guid? projectId,
        IReadOnlyList<ProjectTargetInput> targets,
        IReadOnlyList<ProjectAssignmentInput> assignments,
        List<ProjectValidationIssueDto> issues,
        CancellationToken ct)
    {
        var owner = projectId ?? Guid.Empty;
        // Empty ids are excluded, so items without ids never reach these queries.
        var targetIds = targets.Select(x => x.Id).Where(x => x != Guid.Empty).Distinct()
            .ToList();
        var goalIds = targets.SelectMany(x => x.Goals ?? []).Select(x => x.Id)
            .Where(x => x != Guid.Empty).Distinct().ToList();
        var constraintIds = targets.SelectMany(x => x.Constraints ?? [])
            .Select(x => x.Id).Where(x => x != Guid.Empty).Distinct().ToList();
        var panelIds = targets.SelectMany(x => x.Mosaic?.Panels ?? [])
            .Select(x => x.Id).Where(x => x != Guid.Empty).Distinct().ToList();
        var assignmentIds = assignments.Select(x => x.Id)
            .Where(x => x != Guid.Empty).Distinct().ToList();

        // Each conflicting id found produces its own issue, tagged with that id; ids found nowhere
        // in the database pass.
        foreach (var targetId in await db.ProjectTargets.IgnoreQueryFilters()
            .Where(x => targetIds.Contains(x.Id) && x.ProjectId != owner)
            .Select(x => x.Id).ToListAsync(ct))
            issues.Add(new ProjectValidationIssueDto(
                "ChildIdBelongsToAnotherProject",
                "That target id already belongs to another Project.",
                "targets.id",
                TargetId: targetId));
        foreach (var goalId in await db.ProjectChannelGoals.IgnoreQueryFilters()
            .Where(x => goalIds.Contains(x.Id) && x.Target.ProjectId != owner)
            .Select(x => x.Id).ToListAsync(ct))
            issues.Add(new ProjectValidationIssueDto(
                "ChildIdBelongsToAnotherProject",
                "That goal id already belongs to another Project.",
                "targets.goals.id",
                GoalId: goalId));
        foreach (var constraintId in await db.ProjectConstraints.IgnoreQueryFilters()
            .Where(x => constraintIds.Contains(x.Id) && x.Target.ProjectId != owner)
            .Select(x => x.Id).ToListAsync(ct))
            issues.Add(new ProjectValidationIssueDto(
                "ChildIdBelongsToAnotherProject",
                "That constraint id already belongs to another Project.",
                "targets.constraints.id",
                ConstraintId: constraintId));
        foreach (var panelId in await db.ProjectMosaicPanels.IgnoreQueryFilters()
            .Where(x => panelIds.Contains(x.Id) && x.Target.ProjectId != owner)
            .Select(x => x.Id).ToListAsync(ct))
            issues.Add(new ProjectValidationIssueDto(
                "ChildIdBelongsToAnotherProject",
                "That panel id already belongs to another Project.",
                "targets.panels.id",
                PanelId: panelId));
        foreach (var assignmentId in await db.ProjectTelescopeAssignments.IgnoreQueryFilters()
            .Where(x => assignmentIds.Contains(x.Id) && x.ProjectId != owner)
            .Select(x => x.Id).ToListAsync(ct))
            issues.Add(new ProjectValidationIssueDto(
                "ChildIdBelongsToAnotherProject",
                "That telescope id already belongs to another Project.",
                "telescopes.id", AssignmentId: assignmentId));
    }

    /// <summary>
    /// Reports one issue per distinct id that occurs more than once. For example, ids a, a, a, b, b
    /// give two issues. Empty ids are ignored, and the issue names only the item kind, not the
    /// field or the id.
    /// </summary>
    private static void AddDuplicateIdIssues(
        IEnumerable<Guid> ids,
        string label,
        Issue structure)
    {
        foreach (var duplicate in ids.Where(x => x != Guid.Empty)
            .GroupBy(x => x).Where(x => x.Count() > 1))
        {
            structure("DuplicateChildId",
                      $"The same {label} id appears more than once in the definition.");
        }
    }

    /// <summary>
    /// Shared signature of the three reporting local functions in ValidateAsync; the optional ids
    /// let each call site tag only the entity it concerns.
    /// </summary>
    private delegate void Issue(
        string code,
        string message,
        string? field = null,
        Guid? targetId = null,
        Guid? panelId = null,
        Guid? goalId = null,
        Guid? assignmentId = null,
        Guid? constraintId = null);
}
