/*
 * Refreshes the stored camera rotation of each telescope reached by a batch of photos. It takes
 * the distinct telescope ids behind those photos and looks up each telescope's newest light-frame
 * photo that has a rotation reading. It copies that reading onto the telescope when
 * ShouldReplaceCameraRotation allows. It then saves once and asks a project-eligibility
 * invalidator, if one is registered, to refresh each changed telescope.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

public partial class MetadataIndexingService : BackgroundService
{
    private async Task UpdateTelescopeCameraRotationsAsync(List<Guid> photoIds, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        IxvoRiaDbContext db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // Photos without a bucket or telescope are dropped, so an empty or unmatched input list
        // leaves nothing to update.
        List<Guid> recentlyProcessedPhotoIds = await db.Photos
            .AsNoTracking()
            .Where((Photo p) => photoIds.Contains(p.Id) && p.PhotoBucket != null && p.PhotoBucket.Session.TelescopeId != null)
            .Select((Photo p) => p.PhotoBucket.Session.TelescopeId.Value).Distinct()
            .ToListAsync(ct);
        List<Guid> staleTelescopeIds = new List<Guid>();
        foreach (Guid telescopeId in recentlyProcessedPhotoIds)
        {
            // When several photos share the newest CapturedAt, the larger Id wins, so the same
            // photo is chosen every run.
            var val = await db.Photos
                .AsNoTracking()
                .Where((Photo p) => !p.IsDeleted && p.CapturedAt != null && p.PhotoBucket != null && p.PhotoBucket.PhotoType == PhotoType.Light && p.PhotoBucket.Session.TelescopeId == telescopeId && p.Metadata != null && p.Metadata.CameraRotationDegrees != null)
                .OrderByDescending((Photo p) => p.CapturedAt)
                .ThenByDescending((Photo p) => p.Id)
                .Select((Photo p) => new
                {
                    Id = p.Id, CapturedAt = p.CapturedAt.Value, Rotation = p.Metadata.CameraRotationDegrees.Value
                })
                .FirstOrDefaultAsync(ct);
            if (val == null)
            {
                continue;
            }
            // FirstAsync throws if the telescope row no longer exists; the entity is tracked, so
            // the assignments below are saved later.
            Telescope telescope = await db.Telescopes.FirstAsync((Telescope t) => t.Id == telescopeId, ct);
            if (ShouldReplaceCameraRotation(telescope.CameraRotationCapturedAt, telescope.CameraRotationPhotoId, val.CapturedAt, val.Id))
            {
                telescope.CameraRotationDegrees = val.Rotation;
                telescope.CameraRotationCapturedAt = val.CapturedAt;
                telescope.CameraRotationPhotoId = val.Id;
                staleTelescopeIds.Add(telescopeId);
            }
        }
        // Invalidation runs only after this single save succeeds.
        await db.SaveChangesAsync(ct);
        // GetService returns null when no invalidator is registered, which skips invalidation
        // entirely.
        ProjectEligibilityInvalidator invalidator = scope.ServiceProvider.GetService<ProjectEligibilityInvalidator>();
        if (invalidator != null)
        {
            foreach (Guid staleTelescopeId in staleTelescopeIds)
            {
                await invalidator.InvalidateTelescopeAsync(staleTelescopeId, ct);
            }
        }
    }
}
