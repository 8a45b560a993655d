/*
 * Turns a successful allocation reservation into a running project sequence. It loads the reserved
 * execution, decodes its stored planned request JSON and resolves the sequence that fills the
 * project-acquisition role. It then builds named sequence inputs and claims the row by moving it
 * from Reserved to Launching before dispatching. After a successful dispatch the row records the
 * instance, becomes Starting and raises a change event when events are available. Most failures
 * after loading go through the finalizer as a Failed outcome, and exceptions thrown during
 * dispatch also count against the assignment's retry policy when one is present.
 */
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Projects-specific launcher built as an instance over the shared static sequence roles,
/// value types, calculated contracts, capabilities and primitive launch engine.
/// </summary>
public sealed class ProjectAcquisitionLauncher : IProjectAcquisitionLauncher
{
    private readonly IxvoRiaDbContext _db;
    private readonly SequenceRoleResolver _roles;
    private readonly SequenceRoleSemanticValidatorRegistry _semantics;
    private readonly SequenceValueTypeRegistry _valueTypes;
    private readonly SequencerCapabilities _capabilities;
    private readonly SequenceLaunchService _launches;
    private readonly ProjectExecutionFinalizer _finalizer;
    private readonly Microsoft.Extensions.Logging.ILogger<ProjectAcquisitionLauncher> _logger;
    /// <summary>
    /// Both optional; when null, retry recording and execution-changed events are skipped.
    /// </summary>
    private readonly ProjectRetryPolicy? _retries;
    private readonly ProjectEvents? _events;

    public ProjectAcquisitionLauncher(
        IxvoRiaDbContext db, SequenceRoleResolver roles, SequenceRoleSemanticValidatorRegistry semantics,
        SequenceValueTypeRegistry valueTypes, SequencerCapabilities capabilities, SequenceLaunchService launches,
        ProjectExecutionFinalizer finalizer,
        Microsoft.Extensions.Logging.ILogger<ProjectAcquisitionLauncher> logger,
        ProjectRetryPolicy? retries = null, ProjectEvents? events = null)
    {
        _db = db; _roles = roles; _semantics = semantics; _valueTypes = valueTypes; _capabilities = capabilities; _launches = launches; _finalizer = finalizer;
        _logger = logger;
        _retries = retries; _events = events;
    }

    public async Task<ProjectAcquisitionLaunchResult> LaunchAsync(
        ProjectAllocationReservation reservation,
        CancellationToken ct = default)
    {
        // A failed reservation, or one without an execution id, returns at once without touching
        // the database. The id becomes Guid.Empty, and the reservation's own rejection code and
        // reason pass through when present.
        if (!reservation.Succeeded || reservation.ExecutionId is not { } executionId)
            return new ProjectAcquisitionLaunchResult(
                reservation.ExecutionId ?? Guid.Empty, false, null,
                reservation.RejectionCode ?? "project_launch_rejected",
                reservation.RejectionReason ?? "The project allocation was not reserved.");

        // Read untracked with its navigations, since the row is later changed through a
        // conditional update and a fresh tracked load rather than through this instance.
        var execution = await _db.ProjectExecutions.AsNoTracking()
            .Include(x => x.Project)
            .Include(x => x.Target)
            .Include(x => x.Assignment)
            .Include(x => x.MosaicPanel)
            .SingleOrDefaultAsync(x => x.Id == executionId, ct);
        // Returns without finalizing because there is no row to mark failed.
        if (execution is null)
            return new ProjectAcquisitionLaunchResult(executionId, false, null, "project_execution_missing",
                "The reserved project execution no longer exists.");

        // The planned request holds the immutable target, channels and settings of this run.
        ProjectAcquisitionSettings settings;
        JsonElement request;
        try
        {
            using var document = JsonDocument.Parse(execution.PlannedRequestJson);
            // Clone copies the root out of the document so the element stays valid after the using
            // disposes the JsonDocument.
            request = document.RootElement.Clone();
            // Parse errors, missing properties and decode errors are caught below and fail the
            // execution with code invalid_planned_request.
            settings = ProjectSequenceValueCodecs.DecodeAcquisitionSettings(request.GetProperty("settings"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return await FailAsync(executionId, "invalid_planned_request", ex.Message, ct);
        }
        var plan = ProjectSequenceValueCodecs.DecodeCapturePlan(request.GetProperty("capturePlan"));

        // With no sequence in the role there is nothing to dispatch, so the execution is finalized
        // as failed.
        var sequenceId = await _roles.ResolveAsync(SequenceRoleKeys.ProjectAcquisition, ct);
        if (sequenceId is null)
            return await FailAsync(executionId, "invalid_sequence_role",
                "No sequence currently fills the project-acquisition role.", ct);

        // Ordinal keys. Several flags are derived from settings: a null CameraTemperatureC gives
        // CoolingEnabled false and a temperature of 0, and a Disabled guiding policy gives
        // GuidingEnabled false while still sending the policy name. UsesFilterWheel is true when
        // any capture-plan entry selects a named filter, and MosaicEnabled is true when the
        // execution has a mosaic panel.
        var inputs = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            [ProjectSequenceInputs.ProjectName] = Json(execution.Project.Name),
            [ProjectSequenceInputs.TargetName] = request.GetProperty("target").Clone(),
            [ProjectSequenceInputs.Target] = request.GetProperty("coordinates").Clone(),
            [ProjectSequenceInputs.Channels] = request.GetProperty("channels").Clone(),
            [ProjectSequenceInputs.CoolingEnabled] = Json(settings.CameraTemperatureC is not null),
            [ProjectSequenceInputs.CameraTemperatureC] = Json(settings.CameraTemperatureC ?? 0),
            [ProjectSequenceInputs.Centering] = Json(settings.Centering),
            [ProjectSequenceInputs.GuidingPolicy] = Json(settings.GuidingPolicy.ToString()),
            [ProjectSequenceInputs.GuidingEnabled] = Json(settings.GuidingPolicy != ProjectSubsystemPolicy.Disabled),
            [ProjectSequenceInputs.Dither] = Json(settings.Dither),
            [ProjectSequenceInputs.DitherEnabled] = Json(settings.Dither.Enabled),
            [ProjectSequenceInputs.AutofocusPolicy] = Json(settings.AutofocusPolicy.ToString()),
            [ProjectSequenceInputs.AutofocusEnabled] = Json(settings.AutofocusPolicy != ProjectSubsystemPolicy.Disabled),
            [ProjectSequenceInputs.AutofocusEveryMinutes] = Json(settings.AutofocusEveryMinutes ?? 0),
            [ProjectSequenceInputs.UsesFilterWheel] = Json(plan.Entries.Any(x => x.SelectionMode == ProjectChannelSelectionMode.SelectNamedFilter)),
            [ProjectSequenceInputs.MeridianFlipEnabled] = Json(settings.MeridianFlip.Enabled),
            [ProjectSequenceInputs.MinutesBeforeMeridian] = Json(settings.MeridianFlip.MinutesBeforeMeridian),
            [ProjectSequenceInputs.MinutesAfterMeridian] = Json(settings.MeridianFlip.MinutesAfterMeridian),
            [ProjectSequenceInputs.MosaicEnabled] = Json(execution.MosaicPanel is not null),
        };

        // The conditional update is the claim: only a Reserved row moves to Launching, so two
        // concurrent launches cannot both dispatch the same execution.
        var claimed = await _db.ProjectExecutions
            .Where(x => x.Id == executionId && x.Status == ProjectExecutionStatus.Reserved)
            .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.Status, ProjectExecutionStatus.Launching), ct);
        // Zero rows means the execution was no longer Reserved, for example because another launch
        // claimed it first. The method returns without finalizing, so that other launch's state is
        // left untouched.
        if (claimed != 1)
            return new ProjectAcquisitionLaunchResult(executionId, false, null,
                "project_launch_claim_failed",
                "The reserved project execution was no longer available to launch.");

        SequenceLaunchResult launch;
        // Cancellation is rethrown rather than recorded. Any other exception fails the execution
        // with runtimeFailure true, so the assignment's retry policy records it.
        try
        {
            launch = await _launches.LaunchAsync(new SequenceLaunchRequest(
                sequenceId.Value,
                execution.Assignment.TelescopeId,
                inputs,
                Origin: SequenceInstanceOrigin.Project,
                ProjectExecutionId: executionId), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return await FailAsync(executionId, "dispatch_failed", ex.Message, ct, true);
        }

        // A refusal fails the execution without the runtime flag, so no retry failure is recorded
        // for it.
        if (!launch.Succeeded)
            return await FailAsync(executionId, "dispatch_failed", launch.Refusal?.Message ?? "The project sequence could "
                + "not be dispatched.", ct);
        // A fresh tracked load lets the instance, the Starting status and the UTC start time be
        // saved together in one SaveChanges.
        var tracked = await _db.ProjectExecutions.SingleAsync(x => x.Id == executionId, ct);
        tracked.SequenceInstance = launch.Instance;
        tracked.Status = ProjectExecutionStatus.Starting;
        tracked.StartedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        // The event is emitted only after the save, so listeners see the Starting state.
        if (_events is not null) await _events.EmitExecutionChangedAsync(executionId, ct);
        return new ProjectAcquisitionLaunchResult(executionId, true, launch.Instance!.Id, null, null);
    }

    /// <summary>
    /// Serializes with the registry's shared JSON options, so every input is encoded the same way.
    /// </summary>
    private static System.Text.Json.JsonElement Json<T>(T value)
        => System.Text.Json.JsonSerializer.SerializeToElement(value, SequenceValueTypeRegistry.JsonOptions);

    private async Task<ProjectAcquisitionLaunchResult> FailAsync(
        Guid executionId, string code, string message, CancellationToken ct, bool runtimeFailure = false)
    {
        // The stored failure reason joins code and message, for example "dispatch_failed:
        // timeout". A retry failure is recorded only for runtime failures where the finalizer
        // actually changed the row and a retry policy is present, so an execution that was already
        // finalized is not counted twice.
        var transition = await _finalizer.FinalizeAsync(executionId, ProjectExecutionOutcome.Failed, code + ": " + message, ct);
        if (runtimeFailure && transition.Changed && _retries is not null)
        {
            // Only the execution id is passed in, so the assignment id is read from the database.
            var assignmentId = await _db.ProjectExecutions.AsNoTracking()
                .Where(x => x.Id == executionId).Select(x => x.AssignmentId).SingleAsync(ct);
            await _retries.RecordRuntimeFailureAsync(assignmentId, message, ct);
        }
        return new ProjectAcquisitionLaunchResult(executionId, false, null, code, message);
    }

    /// <summary>
    /// Returns null when the sequence is missing. Otherwise it loads the sequence with its items,
    /// links and variables, plus the bindings whose item belongs to this sequence, and maps them
    /// into one definition DTO.
    /// </summary>
    private async Task<SequenceDefinitionDto?> LoadDefinitionAsync(Guid id, CancellationToken ct)
    {
        var sequence = await _db.Sequences.AsNoTracking()
            .Include(x => x.Items).Include(x => x.Links).Include(x => x.Variables)
            .SingleOrDefaultAsync(x => x.Id == id, ct);
        if (sequence is null) return null;
        var bindings = await _db.SequenceItemBindings.AsNoTracking()
            .Where(binding => _db.SequenceItems.Any(item => item.Id == binding.SequenceItemId && item.SequenceId == id))
            .ToListAsync(ct);
        return SequenceDtoMapper.ToDefinitionDto(sequence, bindings);
    }
}
