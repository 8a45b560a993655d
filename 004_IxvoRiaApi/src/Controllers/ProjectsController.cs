/*
 * Exposes imaging projects over HTTP: list and detail reads, progress and frame views, definition
 * create and replace, lifecycle transitions, clearing a frame's manual override, and soft delete.
 * Every write follows the same path: load a tracked entity, check state, mutate, save, clear the
 * change tracker, reload a fresh DTO, wake the scheduler and broadcast a change. Several
 * collaborators are optional. When status reads are missing, list, detail and progress fall back
 * to the writer or a local progress service, and the remaining reads answer 501. When project
 * events are missing, the controller pushes its own messages to the hub's "all" group.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Every action first passes through ProjectsFeatureGate. The constructor parameters ending in "=
/// null" fall back to null when no value is supplied, so each use of them below checks for null
/// first.
/// </summary>
[ApiController]
[Route("api/projects")]
[ServiceFilter(typeof(ProjectsFeatureGate))]
public sealed class ProjectsController(IxvoRiaDbContext db,
                                       ProjectDefinitionValidator validator,
                                       ProjectDefinitionWriter writer,
                                       IProjectSchedulerWakeSignal schedulerWake,
                                       IHubContext<IxvoRiaHub> hub,
                                       ITaskQueue tasks,
                                       ILogger<ProjectsController> logger,
                                       ProjectFrameAssessmentCoordinator? projectAssessments = null,
                                       ProjectStatusReadService? statusReads = null,
                                       IProjectProgressInvalidator? progressInvalidator = null,
                                       ProjectEvents? projectEvents = null,
                                       IProjectRigCapabilityProbe? rigProbes = null) : ControllerBase
{
    /// <summary>
    /// The fields copy the primary-constructor parameters, so each action reads a readonly field
    /// instead of a captured parameter.
    /// </summary>
    private readonly IxvoRiaDbContext db = db;
    private readonly ProjectDefinitionValidator validator = validator;
    private readonly ProjectDefinitionWriter writer = writer;
    private readonly IProjectSchedulerWakeSignal schedulerWake = schedulerWake;
    private readonly IHubContext<IxvoRiaHub> hub = hub;
    private readonly ITaskQueue tasks = tasks;
    private readonly ILogger<ProjectsController> logger = logger;
    private readonly ProjectFrameAssessmentCoordinator? projectAssessments = projectAssessments;
    private readonly ProjectStatusReadService? statusReads = statusReads;
    private readonly IProjectProgressInvalidator? progressInvalidator = progressInvalidator;
    private readonly ProjectEvents? projectEvents = projectEvents;
    private readonly IProjectRigCapabilityProbe? rigProbes = rigProbes;

    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] string? status, CancellationToken ct)
    {
        // Null means no status filter. A blank or whitespace query is treated the same as an
        // absent one.
        ImagingProjectStatus? parsed = null;
        if (!string.IsNullOrWhiteSpace(status))
        {
            // Matching is case-insensitive, so "paused" and "Paused" both parse. Enum.TryParse
            // also accepts numeric text, so a number passes this check even when no member has
            // that value.
            if (!Enum.TryParse<ImagingProjectStatus>(status, ignoreCase: true, out var value))
                return BadRequest(new { error = "InvalidProjectStatus",
                                        message = $"'{status}' is not a Project status." });
            parsed = value;
        }
        // The status read service is preferred whenever it exists. The writer's list is only the
        // fallback.
        if (statusReads is not null)
            return Ok(await statusReads.ListAsync(parsed, ct));
        return Ok(await writer.ListAsync(parsed, ct));
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id, CancellationToken ct)
    {
        // The result is typed as object because the two sources return different DTO types. Both
        // use null to mean that no project has this id.
        object? detail = statusReads is null ? await writer.LoadDtoAsync(id, ct)
            : await statusReads.DetailAsync(id, ct);
        return detail is null ? NotFound() : Ok(detail);
    }

    [HttpGet("{id:guid}/progress")]
    public async Task<IActionResult> GetProgress(Guid id, CancellationToken ct)
    {
        // Without the status read service, a progress service is built for this request alone,
        // using the system clock.
        var progress = statusReads is null ? await new ProjectProgressService(db, TimeProvider.System).GetAsync(id, ct)
            : await statusReads.ProgressAsync(id, ct);
        return progress is null ? NotFound() : Ok(progress);
    }

    [HttpGet("{id:guid}/executions")]
    public async Task<IActionResult> GetExecutions(Guid id, [FromQuery] int page = 1,
                                                   [FromQuery] int pageSize = 25,
                                                   CancellationToken ct = default)
    {
        // These views have no fallback, so a missing status read service makes the endpoint answer
        // 501 rather than an empty result.
        if (statusReads is null) return StatusCode(StatusCodes.Status501NotImplemented);
        var result = await statusReads.ExecutionsAsync(id, page, pageSize, ct);
        return result is null ? NotFound() : Ok(result);
    }

    [HttpGet("{id:guid}/sessions")]
    public async Task<IActionResult> GetSessions(Guid id, [FromQuery] int page = 1,
                                                 [FromQuery] int pageSize = 25,
                                                 CancellationToken ct = default)
    {
        if (statusReads is null) return StatusCode(StatusCodes.Status501NotImplemented);
        var result = await statusReads.SessionsAsync(id, page, pageSize, ct);
        return result is null ? NotFound() : Ok(result);
    }

    [HttpGet("{id:guid}/frames")]
    public async Task<IActionResult> GetFrames(Guid id, [FromQuery] string? decision,
                                               [FromQuery] Guid? goalId,
                                               [FromQuery] Guid? targetId,
                                               [FromQuery] Guid? panelId,
                                               [FromQuery] int page = 1,
                                               [FromQuery] int pageSize = 50,
                                               CancellationToken ct = default)
    {
        if (statusReads is null) return StatusCode(StatusCodes.Status501NotImplemented);
        // An ArgumentException from FramesAsync is reported as a 400 that carries the exception's
        // own message. Other exceptions propagate.
        try
        {
            var result = await statusReads.FramesAsync(id, decision, goalId, targetId, panelId,
                page, pageSize, ct);
            return result is null ? NotFound() : Ok(result);
        }
        catch (ArgumentException exception)
        {
            return BadRequest(new { error = "InvalidProjectFrameDecision", message = exception.Message });
        }
    }

    [HttpGet("{id:guid}/eligibility")]
    public async Task<IActionResult> GetEligibility(Guid id, CancellationToken ct)
    {
        if (statusReads is null) return StatusCode(StatusCodes.Status501NotImplemented);
        var eligibility = await statusReads.EligibilityAsync(id, ct);
        return eligibility is null ? NotFound() : Ok(eligibility);
    }

    [HttpPost("{id:guid}/evaluate")]
    public async Task<IActionResult> Evaluate(Guid id, CancellationToken ct)
    {
        // Only existence is checked, using a no-tracking query. The evaluation itself happens
        // later, after the wake signal, which is why the reply is 202 and not a result.
        bool exists = await db.ImagingProjects.AsNoTracking()
            .AnyAsync(x => x.Id == id, ct);
        if (!exists) return NotFound();
        schedulerWake.Wake(id, ProjectSchedulerWakeReason.ReadinessChanged);
        return Accepted(new {
            projectId = id,
            accepted = "ProjectEvaluationQueued",
            message = "The scheduler will re-evaluate this Project."
        });
    }

    [HttpDelete("{id:guid}/frames/{photoId:guid}/override")]
    public async Task<IActionResult> ClearFrameOverride(Guid id, Guid photoId, CancellationToken ct)
    {
        // The assessment is found by the pair of project and photo. SingleOrDefaultAsync throws if
        // that pair matches more than one row.
        var assessment = await db.ProjectFrameAssessments
            .SingleOrDefaultAsync(x => x.ProjectId == id && x.PhotoId == photoId, ct);
        if (assessment is null) return NotFound();
        // Clearing an override that is already None is a no-op. It returns 204 without a
        // transaction, a notification or a progress update.
        if (assessment.ManualOverride == ProjectManualOverride.None) return NoContent();
        // The reset of the assessment and the photo's approval flag are saved together under
        // Serializable isolation.
        await using var transaction = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        assessment.ManualOverride = ProjectManualOverride.None;
        // The effective decision falls back to the automatic one. Any automatic value other than
        // Accepted or Rejected becomes Pending.
        assessment.EffectiveDecision = assessment.AutomaticDecision switch {
            ProjectAutomaticDecision.Accepted => ProjectEffectiveDecision.Accepted,
            ProjectAutomaticDecision.Rejected => ProjectEffectiveDecision.Rejected,
            _ => ProjectEffectiveDecision.Pending
        };
        assessment.UpdatedAt = DateTimeOffset.UtcNow;
        var photo = await db.Photos.SingleOrDefaultAsync(x => x.Id == photoId, ct);
        // A Pending result leaves the photo's IsApproved flag unchanged. Otherwise the flag
        // follows the decision: Accepted sets true, Rejected sets false.
        if (photo is not null && assessment.EffectiveDecision != ProjectEffectiveDecision.Pending)
            photo.IsApproved = assessment.EffectiveDecision == ProjectEffectiveDecision.Accepted;
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        // The approval change is broadcast only after commit, and only for a photo that belongs to
        // a bucket. SingleAsync throws if that bucket row cannot be found.
        var bucketId = photo?.PhotoBucketId;
        if (bucketId is { } approvedBucketId) {
            var approvedSessionId = await db.PhotoBuckets.AsNoTracking()
                .Where(x => x.Id == approvedBucketId).Select(x => x.SessionId).SingleAsync(ct);
            await hub.Clients.Group("all").SendAsync("PhotoApprovalChanged",
                new PhotoApprovalChangedEvent(photo!.Id, approvedBucketId,
                    approvedSessionId, photo!.IsApproved), ct);
        }
        // Progress is refreshed through the invalidator when it exists. Otherwise the scheduler is
        // woken with ProgressChanged.
        if (progressInvalidator is not null)
            await progressInvalidator.InvalidateAsync(id, ct);
        else
            schedulerWake.Wake(id, ProjectSchedulerWakeReason.ProgressChanged);
        return NoContent();
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveProjectDefinitionRequest request, CancellationToken ct)
    {
        // Creation validates with no project id and the false flag; Activate passes true. Only
        // CanPersist gates the save. Structural errors come first in the 400 body, then ordinary
        // errors, with warnings kept in their own list.
        var validation = await validator.ValidateAsync(request, null, false, ct);
        if (!validation.CanPersist)
        {
            IReadOnlyList<ProjectValidationIssueDto> issues =
            [
                .. validation.StructuralErrors,
                .. validation.Errors
            ];
            return BadRequest(new ProjectValidationResponse(issues, validation.Warnings));
        }

        var now = DateTimeOffset.UtcNow;
        // A new project always starts as Draft. Its created, definition-updated and updated
        // timestamps all share one instant.
        var project = new ImagingProject
        {
            Status = ImagingProjectStatus.Draft,
            CreatedAt = now,
            DefinitionUpdatedAt = now,
            UpdatedAt = now
        };

        // The project is added before Replace, so the writer fills in an entity the context
        // already tracks, and one SaveChanges writes everything.
        await using (var transaction = await db.Database.BeginTransactionAsync(ct))
        {
            db.ImagingProjects.Add(project);
            writer.Replace(project, request, now);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        // Clearing the tracker makes LoadDtoAsync read the saved rows from the database instead of
        // reusing cached entities.
        db.ChangeTracker.Clear();

        var saved = await writer.LoadDtoAsync(project.Id, ct)!;
        await EmitChangedAsync(saved!, ct);
        logger.LogInformation("Project {ProjectId} '{Name}' created as Draft", saved!.Id, saved.Name);

        // The 201 response points its Location at GetById. Its body carries the validation's
        // non-blocking errors and warnings next to the saved definition.
        return CreatedAtAction(nameof(GetById), new { id = saved!.Id },
            new ProjectDefinitionSaveResponse(saved!, validation.Errors, validation.Warnings));
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] SaveProjectDefinitionRequest request, CancellationToken ct)
    {
        var project = await writer.LoadTrackedAsync(id, ct);
        if (project is null) return NotFound();
        // This is an optimistic check: the client must send back the DefinitionUpdatedAt it
        // loaded. If the editor loaded a value of T1 and another save has since stored T2, or no
        // value was sent at all, the reply is 409.
        if (request.UpdatedAt is null || request.UpdatedAt.Value != project.DefinitionUpdatedAt)
            return StaleEdit();

        var validation = await validator.ValidateAsync(request, id, false, ct);
        if (!validation.CanPersist)
        {
            IReadOnlyList<ProjectValidationIssueDto> issues =
            [
                .. validation.StructuralErrors,
                .. validation.Errors
            ];
            return BadRequest(new ProjectValidationResponse(issues, validation.Warnings));
        }

        // Conflicts from removing parts of the definition are detected before any write happens
        // and returned with the writer's code and message.
        ProjectDefinitionConflict? conflict = await writer.FindRemovalConflictAsync(project, request, ct);
        if (conflict is not null)
            return Conflict(new { error = conflict.Code, message = conflict.Message });

        // The status is read before the replace. The scheduler is woken only if the project was
        // Active when the edit arrived.
        bool wasActive = project.Status == ImagingProjectStatus.Active;
        var now = DateTimeOffset.UtcNow;
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            writer.Replace(project, request, now);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency failure during save gets the same stale-edit 409 as a timestamp
            // mismatch.
            return StaleEdit();
        }

        db.ChangeTracker.Clear();
        var saved = await writer.LoadDtoAsync(id, ct)!;
        // After a definition change, frame assessments are re-evaluated whenever the coordinator
        // is available, before the change event goes out.
        if (projectAssessments is not null)
            await projectAssessments.EvaluateProjectAsync(id, ct);
        if (wasActive)
            schedulerWake.Wake(id, ProjectSchedulerWakeReason.DefinitionChanged);
        await EmitChangedAsync(saved!, ct);
        logger.LogInformation("Project {ProjectId} definition replaced", id);
        return Ok(new ProjectDefinitionSaveResponse(saved!, validation.Errors, validation.Warnings));
    }

    [HttpPost("{id:guid}/activate")]
    public async Task<IActionResult> Activate(Guid id, CancellationToken ct)
    {
        var project = await writer.LoadTrackedAsync(id, ct);
        if (project is null) return NotFound();
        // Activation is allowed only from Draft or Paused. Any other status answers 409.
        switch (project.Status)
        {
            case ImagingProjectStatus.Draft:
            case ImagingProjectStatus.Paused:
                break;
            default:
                return IllegalTransition(project.Status, "activate");
        }

        // The stored definition, not a request body, is validated. It is converted to a DTO and
        // back to a request shape, then checked with the true flag, and CanActivate gates the
        // transition.
        var definition = ProjectDefinitionWriter.ToDto(project, null, null);
        var validation = await validator.ValidateAsync(ProjectDefinitionWriter.ToRequest(definition),
            id, true, ct);
        if (!validation.CanActivate)
        {
            IReadOnlyList<ProjectValidationIssueDto> issues =
            [
                .. validation.StructuralErrors,
                .. validation.Errors
            ];
            return BadRequest(new ProjectValidationResponse(issues, validation.Warnings));
        }

        var now = DateTimeOffset.UtcNow;
        project.Status = ImagingProjectStatus.Active;
        // ActivatedAt keeps the first activation time across pause and resume. CompletedAt is
        // cleared because the project is running again.
        project.ActivatedAt ??= now;
        project.CompletedAt = null;
        project.UpdatedAt = now;
        // Explicit activation is an operator retry request for exhausted external stages.
        foreach (var assignment in project.Assignments)
            ProjectAssignmentRetryReset.Clear(assignment);
        return await SaveLifecycleAsync(project, ProjectSchedulerWakeReason.LifecycleChanged, ct);
    }

    [HttpPost("{id:guid}/pause")]
    public async Task<IActionResult> Pause(Guid id, CancellationToken ct)
    {
        var project = await writer.LoadTrackedAsync(id, ct);
        if (project is null) return NotFound();
        // Only an Active project can be paused.
        if (project.Status != ImagingProjectStatus.Active)
            return IllegalTransition(project.Status, "pause");

        project.Status = ImagingProjectStatus.Paused;
        project.UpdatedAt = DateTimeOffset.UtcNow;
        return await SaveLifecycleAsync(project, ProjectSchedulerWakeReason.LifecycleChanged, ct);
    }

    [HttpPost("{id:guid}/archive")]
    public async Task<IActionResult> Archive(Guid id, CancellationToken ct)
    {
        var project = await writer.LoadTrackedAsync(id, ct);
        if (project is null) return NotFound();
        // Archiving is allowed from Draft, Paused or Completed. An Active project has to be paused
        // first.
        switch (project.Status)
        {
            case ImagingProjectStatus.Draft:
            case ImagingProjectStatus.Paused:
            case ImagingProjectStatus.Completed:
                break;
            default:
                return IllegalTransition(project.Status, "archive");
        }

        project.Status = ImagingProjectStatus.Archived;
        project.UpdatedAt = DateTimeOffset.UtcNow;
        return await SaveLifecycleAsync(project, ProjectSchedulerWakeReason.LifecycleChanged, ct);
    }

    [HttpPost("{id:guid}/reopen")]
    public async Task<IActionResult> Reopen(Guid id, CancellationToken ct)
    {
        var project = await writer.LoadTrackedAsync(id, ct);
        if (project is null) return NotFound();
        // Only Completed or Archived projects can be reopened.
        if (project.Status is not (ImagingProjectStatus.Completed or ImagingProjectStatus.Archived))
            return IllegalTransition(project.Status, "reopen");

        // Reopened work is Paused, never silently scheduled. The operator activates it after review.
        project.Status = ImagingProjectStatus.Paused;
        project.CompletedAt = null;
        project.UpdatedAt = DateTimeOffset.UtcNow;
        return await SaveLifecycleAsync(project, ProjectSchedulerWakeReason.LifecycleChanged, ct);
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        // The project is loaded tracked, so setting its soft-delete fields and calling
        // SaveChangesAsync persists them directly.
        var project = await db.ImagingProjects.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (project is null) return NotFound();

        // Hide the Project immediately; the queued cleanup is deduplicated per Project.
        var now = DateTimeOffset.UtcNow;
        project.IsDeleted = true;
        project.DeletedAt = now;
        project.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
        // The scheduler is woken only after the soft delete is saved, so the flagged project is
        // what it reads.
        schedulerWake.Wake(id, ProjectSchedulerWakeReason.Deleted);
        if (projectEvents is not null)
            await projectEvents.EmitProjectDeletedAsync(id, ct);
        else
            await hub.Clients.Group("all").SendAsync("ProjectDeleted", new ProjectDeletedEvent(id), ct);

        // For id X the deduplication key is "Project:X". The name in the description comes from
        // the entity that is still in memory.
        await tasks.EnqueueAsync("EntityCleanup", $"Deleting {project.Name}",
            new CleanupJob("Project", id, null, false), $"Project:{id}", null, ct);
        logger.LogInformation("Project {ProjectId} soft-deleted and cleanup queued", id);
        return NoContent();
    }

    /// <summary>
    /// Shared by all four lifecycle actions. The project must be tracked and loaded with its
    /// Assignments, because the reset below and the probe step read them.
    /// </summary>
    private async Task<IActionResult> SaveLifecycleAsync(ImagingProject project,
        ProjectSchedulerWakeReason reason, CancellationToken ct)
    {
        // A new lifecycle revision deliberately voids every previous machine snapshot.
        foreach (var assignment in project.Assignments)
        {
            // Clearing the stored eligibility and both evaluation times leaves no earlier result
            // for the scheduler to reuse.
            assignment.LastEligibilityJson = null;
            assignment.LastEvaluatedAt = null;
            assignment.NextEvaluationAt = null;
        }
        // A concurrency failure on a lifecycle save returns the same stale-edit 409 as the
        // definition editor.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { return StaleEdit(); }

        // After Clear, the project object is detached. Its in-memory Status and Assignments are
        // still readable for the steps below.
        db.ChangeTracker.Clear();
        var dto = await writer.LoadDtoAsync(project.Id, ct)!;
        if (project.Status == ImagingProjectStatus.Active && rigProbes is not null)
        {
            // Probes run only for a project that is now Active. Each distinct controller is
            // invalidated once, and assignments whose telescope has no controller id are skipped
            // by OfType.
            foreach (var controllerId in project.Assignments.Select(x => x.Telescope.TelescopeControllerId)
                .OfType<Guid>().Distinct())
                rigProbes.InvalidateController(controllerId);
        }
        // The wake comes after the save and the reload, so the scheduler sees the committed
        // status.
        schedulerWake.Wake(project.Id, reason);
        await EmitChangedAsync(dto!, ct);
        logger.LogInformation("Project {ProjectId} moved to {Status}", project.Id, project.Status);
        return Ok(dto);
    }

    private async Task EmitChangedAsync(ProjectDefinitionDto project, CancellationToken ct)
    {
        // When project events exist, they handle the broadcast from the id alone, and no summary
        // is built here.
        if (projectEvents is not null)
        {
            await projectEvents.EmitProjectChangedAsync(project.Id, ct);
            return;
        }

        // Example: targets A (two enabled goals, one disabled) and B (one enabled goal) give a
        // target count of 2, first name "A" and an enabled-goal count of 3. With no targets, the
        // first name is null.
        var targetNames = project.Targets.Select(x => x.DisplayName).ToList();
        var summary = new ProjectSummaryDto(project.Id, project.Name, targetNames.Count,
            targetNames.FirstOrDefault(), targetNames, project.Priority, project.Status,
            project.ActivatedAt, project.CompletedAt, project.UpdatedAt,
            project.Targets.SelectMany(x => x.Goals).Count(x => x.IsEnabled),
            project.Telescopes.Count(x => x.IsEnabled));
        await hub.Clients.Group("all").SendAsync("ProjectChanged", new ProjectChangedEvent(summary), ct);
    }

    /// <summary>
    /// One message covers both stale cases: the DefinitionUpdatedAt mismatch and a concurrency
    /// failure during save.
    /// </summary>
    private ConflictObjectResult StaleEdit() =>
        Conflict(new { error = "StaleProjectDefinition",
                       message = "This Project changed after the editor loaded it. Reload before saving again." });
    /// <summary>
    /// The status and verb are placed into the text, so pausing a Draft reads "A Draft Project
    /// cannot pause."
    /// </summary>
    private ConflictObjectResult IllegalTransition(ImagingProjectStatus status, string action) =>
        Conflict(new { error = "IllegalProjectTransition",
                       message = $"A {status} Project cannot {action}." });
}
