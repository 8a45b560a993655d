using System.Text.Json;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed partial class ProjectFrameAssessmentService
{
    /// <summary>Re-evaluates the assessments of the given photos.</summary>
    public async Task<ProjectAssessmentBatchResult> EvaluatePhotosAsync(
        IEnumerable<Guid> photoIds,
        CancellationToken ct = default)
    {
        var ids = photoIds.Distinct().ToArray();
        if (ids.Length == 0) return Empty();
        var assessments = await db.ProjectFrameAssessments
            .Include(x => x.Project)
            .Include(x => x.Target)
            .Include(x => x.CaptureIntent)
            .Where(x => ids.Contains(x.PhotoId) && !x.Project.IsDeleted)
            .OrderBy(x => x.Id)
            .ToListAsync(ct);
        return await EvaluateAsync(assessments, ct);
    }

    /// <summary>
    /// Applies the target's quality limits to each assessed photo, keeps the photo's approval in
    /// step with the effective decision, then saves once and tells progress, the scheduler and
    /// clients about what changed.
    /// </summary>
    private async Task<ProjectAssessmentBatchResult> EvaluateAsync(
        IReadOnlyList<ProjectFrameAssessment> assessments,
        CancellationToken ct)
    {
        if (assessments.Count == 0) return Empty();
        var now = timeProvider.GetUtcNow();
        var photoIds = assessments.Select(x => x.PhotoId).Distinct().ToArray();
        var photos = await db.Photos.IgnoreQueryFilters()
            .Include(x => x.PhotoBucket)
            .Where(x => photoIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);
        var executionIds = assessments.Select(x => x.ExecutionId).Distinct().ToArray();
        var optics = await db.ProjectExecutions.AsNoTracking()
            .Where(x => executionIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Assignment.Telescope.PixelSize, x.Assignment.Telescope.FocalLength })
            .ToDictionaryAsync(x => x.Id, ct);
        var goalChannels = await db.ProjectChannelGoals.AsNoTracking()
            .Where(x => assessments.Select(a => a.GoalId).Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.ChannelId, ct);

        var changedProjects = new HashSet<Guid>();
        var changedPhotos = new HashSet<Guid>();
        var approvals = new List<PhotoApprovalChangedEvent>();
        foreach (var assessment in assessments)
        {
            photos.TryGetValue(assessment.PhotoId, out var photo);
            optics.TryGetValue(assessment.ExecutionId, out var rig);
            var bucket = photo?.PhotoBucket;
            var evaluation = ProjectQualityEvaluator.Evaluate(
                new ProjectQualityRequirements(
                    assessment.TargetId,
                    goalChannels.GetValueOrDefault(assessment.GoalId),
                    assessment.Target.MaxEccentricity,
                    assessment.Target.MaxFwhmArcseconds,
                    assessment.Target.MinStarCount),
                new ProjectFrameQualityFacts(
                    photo is not null,
                    photo?.IsDeleted ?? false,
                    bucket?.PhotoType,
                    photo?.DownloadStatus,
                    photo?.MetadataStatus,
                    photo?.LocalPath is not null,
                    photo is not null && (bucket is null || (bucket.ChannelId is null && photo.ManualChannelId is null)),
                    assessment.CaptureIntent.TargetId,
                    photo?.ManualChannelId ?? bucket?.ChannelId,
                    photo?.StarCount,
                    photo?.Fwhm,
                    photo?.Eccentricity,
                    rig?.PixelSize,
                    rig?.FocalLength));
            var effective = ProjectQualityEvaluator.EffectiveDecision(evaluation.Decision, assessment.ManualOverride);
            var reasons = JsonSerializer.Serialize(evaluation.ReasonCodes);
            if (assessment.AutomaticDecision != evaluation.Decision || assessment.EffectiveDecision != effective
                || assessment.ReasonCodesJson != reasons)
            {
                changedProjects.Add(assessment.ProjectId);
                changedPhotos.Add(assessment.PhotoId);
            }
            assessment.AutomaticDecision = evaluation.Decision;
            assessment.EffectiveDecision = effective;
            assessment.ReasonCodesJson = reasons;
            assessment.StarCount = evaluation.StarCount;
            assessment.FwhmPixels = evaluation.FwhmPixels;
            assessment.FwhmArcseconds = evaluation.FwhmArcseconds;
            assessment.Eccentricity = evaluation.Eccentricity;
            assessment.EvaluatedAt = evaluation.IsPending ? null : now;
            assessment.UpdatedAt = now;

            // A decided frame carries its decision onto the photo's approval.
            if (photo is not null && bucket is not null && effective != ProjectEffectiveDecision.Pending
                && photo.IsApproved != (effective == ProjectEffectiveDecision.Accepted))
            {
                photo.IsApproved = effective == ProjectEffectiveDecision.Accepted;
                approvals.Add(new PhotoApprovalChangedEvent(photo.Id, bucket.Id, bucket.SessionId, photo.IsApproved));
            }
        }

        await db.SaveChangesAsync(ct);
        foreach (var projectId in changedProjects)
        {
            if (progressInvalidator is not null) await progressInvalidator.InvalidateAsync(projectId, ct);
            else wakeSignal.Wake(projectId, ProjectSchedulerWakeReason.ProgressChanged);
        }
        foreach (var approval in approvals)
            await hub.Clients.Group("all").SendAsync("PhotoApprovalChanged", approval, ct);
        return new ProjectAssessmentBatchResult(changedProjects.ToArray(), changedPhotos.ToArray(), approvals);
    }
}
