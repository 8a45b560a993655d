using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Projects;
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
        // A reservation that did not succeed is returned as a rejection without touching the
        // execution row, so nothing is finalized or retried; a missing id is reported as
        // Guid.Empty.
        if (!reservation.Succeeded || reservation.ExecutionId is not { } executionId)
            return new ProjectAcquisitionLaunchResult(
                reservation.ExecutionId ?? Guid.Empty, false, null,
                reservation.RejectionCode ?? "project_launch_rejected",
                reservation.RejectionReason ?? "The project allocation was not reserved.");

        var inputs = new Dictionary<string, object?>
        {
            [ProjectSequenceInputs.PrimaryExposureSeconds] = reservation.Instructions.PrimaryExposureSeconds,
            [ProjectSequenceInputs.ReferenceExposureSeconds] = reservation.Instructions.ReferenceExposureSeconds,
            [ProjectSequenceInputs.ReferenceFilterName] = reservation.Instructions.ReferenceFilterName,
            [ProjectSequenceInputs.ProjectExecutionId] = executionId,
            [ProjectSequenceInputs.ProjectId] = reservation.ProjectId,
            [ProjectSequenceInputs.ProjectAssignmentId] = reservation.Instructions.AssignmentId,
            [ProjectSequenceInputs.TargetId] = reservation.Instructions.TargetId,
            [ProjectSequenceInputs.TelescopeId] = reservation.Instructions.TelescopeId,
            [ProjectSequenceInputs.TelescopeType] = reservation.Instructions.TelescopeType,
            [ProjectSequenceInputs.CameraDeviceId] = reservation.Instructions.CameraDeviceId,
            [ProjectSequenceInputs.SequenceDefinitionId] = reservation.Instructions.SequenceDefinitionId,
            [ProjectSequenceInputs.Channels] = reservation.Instructions.Channels
        };

        var roles = await _roles.GetRolesAsync(IxvoRiaSequenceBindings.ProjectAcquisitionDomain, ct);
        // Single throws if the domain does not define exactly one project-acquisition role, so a
        // missing or duplicated role surfaces as an exception rather than a finalized failure.
        var role = roles.Single(x => x.RoleKey == "project-acquisition");
        var semantic = _semantics.ValidateSemantics(role, IxvoRiaSequenceBindings.ProjectAcquisitionDomain, false);
        if (!semantic.IsValid)
            return await FailAsync(executionId, "invalid_sequence_role", semantic.Message, ct);

        SequenceContractResult contract;
        try
        {
            contract = _valueTypes.GetInputContract(role, inputs, IxvoRiaSequenceBindings.ProjectAcquisitionDomain,
                ProjectSequenceInputs.ReferenceContractVersion, _db);
        }
        catch (SequenceContractException ex)
        {
            return await FailAsync(executionId, ex.Code, ex.Message, ct);
        }
        if (!contract.IsValid)
            return await FailAsync(executionId, contract.Code!, contract.Message!, ct);

        // Case-insensitive set so the same capability required by several channels is reported
        // once; the joined message is sorted to stay stable.
        var unsupported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in reservation.Instructions.Channels.Where(x =>
                     x.FilterSelectionMode == ProjectChannelSelectionMode.SelectNamedFilter))
            foreach (var capability in SequencerCapabilityContract.RequiredKeysForFilterRole(
                         channel.Parameters.FilterWheelRole))
                if (!_capabilities.Supports(capability)) unsupported.Add(capability);
        if (unsupported.Count != 0)
            return await FailAsync(executionId, "unsupported_sequencer_capability",
                string.Join(", ", unsupported.Order()), ct);

        var active = await _db.AppImageProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.AppImageProfileGroupId ==
                                      IxvoRiaSequenceBindings.ProjectAcquisitionDomain && x.IsActive, ct);
        if (active is null)
            return await FailAsync(executionId, "dispatch_failed",
                "The project sequence role has no active sequence definition.", ct);

        // The definition may be null if the active profile points at a deleted sequence; it is
        // passed on to the launch service as is.
        var definition = await LoadDefinitionAsync(active.AppImageProfile, ct);
        // The conditional update is the claim: only a Reserved row, or a Launching row that never
        // got a run id, moves to Running, so two concurrent launches cannot both dispatch the same
        // execution.
        var claimed = await _db.ProjectExecutions
            .Where(x => x.Id == executionId
                        && (x.Status == ProjectExecutionStatus.Reserved
                            || (x.Status == ProjectExecutionStatus.Launching && x.SequenceRunId == null)))
            .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.Status, ProjectExecutionStatus.Running), ct);
        // A lost claim returns without FailAsync, because the row now belongs to whichever caller
        // claimed it and must not be finalized here.
        if (claimed != 1)
            return new ProjectAcquisitionLaunchResult(executionId, false, null,
                "project_launch_claim_failed",
                "The reserved project execution was no longer available to launch.");

        SequenceLaunchResult launch;
        try
        {
            launch = await _launches.LaunchPreparedAsync(new SequenceLaunchRequest
            {
                Definition = definition,
                Role = role,
                Inputs = reservation.Instructions.ToSequenceInputs(),
                Trigger = "project-execution:" + executionId,
                TriggeredByUserId = reservation.TriggeredByUserId,
                TargetId = reservation.Instructions.TargetId,
                OverrideActiveSequencerDevice = false,
                RegisterWithSupervisor = true,
                MetadataJson = JsonSerializer.Serialize(new { kind = "project_acquisition", executionId })
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only exceptions thrown by the dispatch count as runtime failures and may be recorded
            // for retry; cancellation is not caught and propagates unchanged.
            var failed = await FailAsync(executionId, "dispatch_failed", ex.Message, ct, true);
            // The validated inputs are stored after finalizing so the failed execution keeps the
            // values that were attempted.
            await _db.ProjectExecutions.Where(x => x.Id == executionId)
                .ExecuteUpdateAsync(x =>
                    x.SetProperty(y => y.SequenceInputsJson, JsonSerializer.Serialize(inputs,
                        SequenceValueTypeRegistry.JsonOptions)),
                    ct);
            return failed;
        }

        // A launch that returns unsuccessfully is finalized as failed but not recorded as a
        // runtime failure, so no retry is scheduled.
        if (!launch.Succeeded)
            return await FailAsync(executionId, "dispatch_failed", launch.Error ?? "The project sequence could "
                + "not be dispatched.", ct);
        // The run id is written only after a successful dispatch; until then a Running row has a
        // null SequenceRunId.
        await _db.ProjectExecutions.Where(x => x.Id == executionId)
            .ExecuteUpdateAsync(x => x.SetProperty(y => y.SequenceRunId, launch.Run!.Id), ct);
        _events?.Changed();
        return new ProjectAcquisitionLaunchResult(executionId, true, launch.Run!.Id);
    }

    private static System.Text.Json.JsonElement Json<T>(T value)
        => System.Text.Json.JsonSerializer.SerializeToElement(value, SequenceValueTypeRegistry.JsonOptions);

    /// <summary>
    /// Every failure after a successful reservation goes through the finalizer, marking the
    /// execution Failed with "code: message" as its reason.
    /// </summary>
    private async Task<ProjectAcquisitionLaunchResult> FailAsync(
        Guid executionId, string code, string message, CancellationToken ct, bool runtimeFailure = false)
    {
        var transition = await _finalizer.FinalizeAsync(executionId, ProjectExecutionOutcome.Failed, code + ": " + message, ct);
        // Retries are recorded only when the finalizer actually changed the row, so an execution
        // already finalized elsewhere is not counted twice.
        if (runtimeFailure && transition.Changed && _retries is not null)
        {
            var assignmentId = await _db.ProjectExecutions.AsNoTracking()
                .Where(x => x.Id == executionId).Select(x => x.AssignmentId).SingleAsync(ct);
            await _retries.RecordRuntimeFailureAsync(assignmentId, message, ct);
        }
        return new ProjectAcquisitionLaunchResult(executionId, false, null, code, message);
    }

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
