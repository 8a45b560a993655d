/*
 * Records a manual approve or reject decision for a photo that belongs to a session bucket. It
 * mirrors the decision into the photo's frame assessment as a forced override, if one exists. It
 * saves both inside a serializable transaction when the caller has not opened one, then broadcasts
 * the change to all clients. Finally it refreshes progress through the invalidator, or else wakes
 * the project scheduler.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;

namespace IxvoRia.Api.Services.Projects;

public sealed class PhotoApprovalService(
	IxvoRiaDbContext db,
	IHubContext<IxvoRiaHub> hub,
	IProjectSchedulerWakeSignal wakeSignal,
	TimeProvider timeProvider,
	IProjectProgressInvalidator? progressInvalidator = null)
{
	public async Task SetApprovalAsync(Photo photo, bool isApproved, CancellationToken ct = default)
	{
		if (photo.PhotoBucket is null)
		{
			throw new InvalidOperationException($"Photo '{photo.Id}' is not attached to a Session bucket.");
		}

		// An ambient transaction is reused and left for its owner to commit, so only a transaction
		// opened here is committed below.
		await using var transaction = db.Database.CurrentTransaction is null
			? await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct)
			: null;

		var assessment = await db.ProjectFrameAssessments.SingleOrDefaultAsync(x => x.PhotoId == photo.Id, ct);
		if (assessment is not null)
		{
			assessment.ManualOverride = isApproved ? ProjectManualOverride.ForceAccept : ProjectManualOverride.ForceReject;
			assessment.EffectiveDecision = isApproved ? ProjectEffectiveDecision.Accepted : ProjectEffectiveDecision.Rejected;
			assessment.UpdatedAt = timeProvider.GetUtcNow();
		}

		photo.IsApproved = isApproved;
		// Marking the property as modified writes IsApproved even when the new value equals the
		// old one.
		db.Entry(photo).Property(x => x.IsApproved).IsModified = true;
		await db.SaveChangesAsync(ct);
		if (transaction is not null) await transaction.CommitAsync(ct);

		// The broadcast runs after the commit, so clients are notified only of a saved change.
		await hub.Clients.Group("all").SendAsync(
			"PhotoApprovalChanged",
			new PhotoApprovalChangedEvent(photo.Id, photo.PhotoBucketId!.Value, photo.PhotoBucket.SessionId, photo.IsApproved),
			ct);
		if (progressInvalidator is not null)
		{
			await progressInvalidator.InvalidateSessionAsync(photo.PhotoBucket.SessionId, ct);
		}
		else if (assessment is not null)
		{
			wakeSignal.Wake(assessment.ProjectId, ProjectSchedulerWakeReason.ProgressChanged);
		}
	}
}
