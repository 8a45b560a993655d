/*
 * Removes a telescope and what hangs off it in one unit of work: it loads the telescope with its
 * controller and that controller's telescopes, then its sessions with buckets and photos, and
 * queues removals on the shared DbContext. Files and folders on disk are deleted straight away as
 * it goes, and any failure there is only logged. Nothing reaches the database until the single
 * SaveChangesAsync near the end. SignalR events to the "all" group are sent only after that save
 * returns.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services;

/// <summary>
/// Deletes a telescope: cascades to all sessions, photo buckets, photos (with files on disk),
/// stacks, and space objects belonging to it. Also cleans up the telescope folder and the
/// containing controller if this was its last telescope.
/// </summary>
public static class TelescopeDeletion
{
    public static async Task DeleteAsync(
        IxvoRiaDbContext db,
        IStoragePathResolver pathResolver,
        IHubContext<IxvoRiaHub> hubContext,
        ILogger logger,
        Guid telescopeId,
        CancellationToken ct = default)
    {
        var telescope = await db.Telescopes
            .Include(t => t.TelescopeController).ThenInclude(c => c!.Telescopes)
            .FirstOrDefaultAsync(t => t.Id == telescopeId, ct);
        // An unknown id is a silent no-op: nothing is deleted and no event is sent.
        if (telescope == null) return;

        var sessions = await db.Sessions
            .Where(s => s.TelescopeId == telescopeId)
            .Include(s => s.PhotoBuckets).ThenInclude(b => b.Photos)
            .ToListAsync(ct);

        // Ids of every bucket in this telescope's sessions; stack entries that use any of them as
        // light or flat bucket are removed.
        var bucketIds = sessions.SelectMany(s => s.PhotoBuckets).Select(b => b.Id).ToHashSet();

        var lightEntries = await db.StackLightEntries
            .Where(e => bucketIds.Contains(e.LightBucketId)
                || (e.FlatBucketId.HasValue && bucketIds.Contains(e.FlatBucketId.Value)))
            .ToListAsync(ct);
        db.StackLightEntries.RemoveRange(lightEntries);

        var affectedStackIds = lightEntries.Select(e => e.StackId).Distinct().ToList();
        if (affectedStackIds.Count > 0)
        {
            // A stack is dropped only when all its light entries are among those just removed; a
            // stack with three entries, two from this telescope, keeps its third and survives.
            var orphanedStacks = await db.Stacks
                .Where(s => affectedStackIds.Contains(s.Id)
                    && !s.LightEntries.Any(e => !lightEntries.Contains(e)))
                .ToListAsync(ct);
            db.Stacks.RemoveRange(orphanedStacks);
        }

        // Only Downloaded photos with a non-empty LocalPath have a file; the stored path is
        // resolved to an absolute one before deletion.
        var photosWithFiles = sessions.SelectMany(s => s.PhotoBuckets).SelectMany(b => b.Photos)
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded && !string.IsNullOrEmpty(p.LocalPath));
        foreach (var p in photosWithFiles)
        {
            var absPath = pathResolver.ToAbsolute(p.LocalPath!);
            // A failed delete is logged and skipped, so one unremovable file does not stop the
            // rest of the deletion.
            try { if (File.Exists(absPath)) File.Delete(absPath); }
            catch (Exception ex) { logger.LogWarning(ex, "Failed to delete {Path}", absPath); }
        }

        db.Sessions.RemoveRange(sessions);

        // SpaceObjects tied to these sessions only (sessions for deleted sessions). Delete space objects
        // that are no longer referenced (sessions which remain across other telescopes keep their space objects).
        var spaceObjectIds = sessions.Where(s => s.SpaceObjectId.HasValue).Select(s => s.SpaceObjectId!.Value).Distinct().ToList();
        var spaceObjects = new List<SpaceObject>();
        if (spaceObjectIds.Count > 0)
        {
            spaceObjects = await db.SpaceObjects
                .Where(so => spaceObjectIds.Contains(so.Id) && !db.Sessions.Any(s => s.SpaceObjectId == so.Id && !sessions.Contains(s)))
                .ToListAsync(ct);
            db.SpaceObjects.RemoveRange(spaceObjects);
        }

        if (!string.IsNullOrWhiteSpace(telescope.Alias) && !string.IsNullOrWhiteSpace(pathResolver.BasePath))
        {
            var folderPath = Path.Combine(pathResolver.BasePath, telescope.Alias);
            try { if (Directory.Exists(folderPath)) Directory.Delete(folderPath, recursive: true); }
            catch (Exception ex) { logger.LogWarning(ex, "Failed to delete telescope folder {Path}", folderPath); }
        }

        var controller = telescope.TelescopeController;
        // Uses the Telescopes collection loaded at the start; if no other telescope belongs to the
        // controller, the controller is removed as well.
        var controllerToRemove = controller != null && controller.Telescopes.Count(t => t.Id != telescopeId) == 0
            ? controller : null;

        db.Telescopes.Remove(telescope);

        // A controller that stays must not keep pointing at the deleted telescope, so its
        // last-telescope id and frame timestamps are cleared.
        if (controller != null && controller.LastTelescopeId == telescopeId && controllerToRemove == null)
        {
            controller.LastTelescopeId = null;
            controller.LastTelescopeFrameCapturedAt = null;
            controller.LastTelescopeFrameObservedAt = null;
        }

        if (controllerToRemove != null)
        {
            db.TelescopeControllers.Remove(controllerToRemove);

            if (!string.IsNullOrWhiteSpace(controllerToRemove.Alias) && !string.IsNullOrWhiteSpace(pathResolver.BasePath))
            {
                var folderPath = Path.Combine(pathResolver.BasePath, controllerToRemove.Alias);
                try { if (Directory.Exists(folderPath)) Directory.Delete(folderPath, recursive: true); }
                catch (Exception ex) { logger.LogWarning(ex, "Failed to delete telescope controller folder {Path}", folderPath); }
            }
        }

        // All queued removals commit together here; if this throws, no events are sent.
        await db.SaveChangesAsync(ct);

        // Events go out in order: sessions, then space objects, then the telescope.
        foreach (var s in sessions)
            await hubContext.Clients.Group("all").SendAsync("SessionDeleted", new SessionDeletedEvent(s.Id), ct);
        foreach (var so in spaceObjects)
            await hubContext.Clients.Group("all").SendAsync("SpaceObjectDeleted", new SpaceObjectDeletedEvent(so.Id), ct);
        await hubContext.Clients.Group("all").SendAsync("TelescopeDeleted", new TelescopeDeletedEvent(telescopeId), ct);
    }
}
