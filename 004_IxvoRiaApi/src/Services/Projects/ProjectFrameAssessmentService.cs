/*
 * Evaluates a project's frame assessments: EvaluateProjectAsync loads them with their project,
 * target and capture intent and passes the list to EvaluateAsync, which returns the batch result.
 * The constructor takes the database context, a SignalR hub context, a scheduler wake signal, a
 * time provider and an optional progress invalidator, which defaults to null.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectFrameAssessmentService
{
    private readonly IxvoRiaDbContext db;
    private readonly IHubContext<IxvoRiaHub> hub;
    private readonly IProjectSchedulerWakeSignal wakeSignal;
    private readonly TimeProvider timeProvider;
    private readonly IProjectProgressInvalidator? progressInvalidator;

    public ProjectFrameAssessmentService(
        IxvoRiaDbContext db,
        IHubContext<IxvoRiaHub> hub,
        IProjectSchedulerWakeSignal wakeSignal,
        TimeProvider timeProvider,
        IProjectProgressInvalidator? progressInvalidator = null)
    {
        this.db = db;
        this.hub = hub;
        this.wakeSignal = wakeSignal;
        this.timeProvider = timeProvider;
        this.progressInvalidator = progressInvalidator;
    }

    public async Task<ProjectAssessmentBatchResult> EvaluateProjectAsync(
        Guid projectId,
        CancellationToken ct = default)
    {
        // Rows whose project is soft-deleted are filtered out, so a deleted or unknown project
        // yields an empty list; ordering by Id keeps the processing order stable between runs.
        var assessments = await db.ProjectFrameAssessments
            .Include(x => x.Project)
            .Include(x => x.Target)
            .Include(x => x.CaptureIntent)
            .Where(x => x.ProjectId == projectId && !x.Project.IsDeleted)
            .OrderBy(x => x.Id)
            .ToListAsync(ct);

        return await EvaluateAsync(assessments, ct);
    }

    /// <summary>
    /// Batch result holding two empty id arrays and no approval-change events.
    /// </summary>
    private static ProjectAssessmentBatchResult Empty() =>
        new(Array.Empty<Guid>(), Array.Empty<Guid>(), Array.Empty<PhotoApprovalChangedEvent>());
}
