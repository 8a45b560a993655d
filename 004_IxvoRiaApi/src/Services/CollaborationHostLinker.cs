using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

// Sweeps the host's existing, already-downloaded library for photos that fall inside a
// collaboration project's sky-coverage circle and links each matching imaging SESSION to
// the project as a Host contribution, so the host-owned work needs no manual submit step.
// Keyed off the host's own hostClient collaborator (lazily auto-created here the first time
// work matches).
public static class CollaborationHostLinker
{
    /// <summary>
    /// Links every not-yet-linked imaging session of downloaded light-frame photo data whose
    /// frame intersects <paramref name="project"/>'s coverage circle. Idempotent — sessions
    /// already linked to this project (by any collaborator) are skipped. Returns the number of
    /// NEW sessions linked. Saves its own changes.
    /// </summary>
    public static async Task<int> LinkHostContributionsAsync(IxvoRiaDbContext db, CollaborationProject project, CancellationToken ct)
    {
        // Only downloaded light frames with a plate-solved RA and Dec can be tested against the
        // coverage circle. Fov may be null and is passed through as is.
        var positioned = await db.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded
                && p.PhotoBucket != null && p.PhotoBucket.PhotoType == PhotoType.Light
                && p.Metadata != null && p.Metadata.RaDegrees != null && p.Metadata.DecDegrees != null
                && !p.SourcePath.StartsWith("collab://")) // never re-link collaboration-received photos as if the host shot them
            .Select(p => new { SessionId = p.PhotoBucket.SessionId, Ra = p.Metadata.RaDegrees!.Value,
                Dec = p.Metadata.DecDegrees!.Value, Fov = p.Metadata.FovRadiusDegrees })
            .ToListAsync(ct);

        // The intersection test runs in memory because it is a C# method the query provider cannot
        // translate. Several photos from one session collapse to a single session id.
        var matchedSessionIds = positioned
            .Where(c => AstrometryService.FrameIntersectsInterest(c.Ra, c.Dec, c.Fov,
                project.TargetRaDegrees, project.TargetDecDegrees, project.InterestRadiusDegrees))
            .Select(c => c.SessionId)
            .Distinct()
            .ToList();
        if (matchedSessionIds.Count == 0) return 0;

        // Checks links by any collaborator, not just the host, so a session another contributor
        // already linked is never linked twice.
        var alreadyLinked = (await db.CollaborationSessions
            .Where(cs => cs.CollaborationProjectId == project.Id && matchedSessionIds.Contains(cs.SessionId))
            .Select(cs => cs.SessionId)
            .ToListAsync(ct)).ToHashSet();

        var newSessionIds = matchedSessionIds.Where(id => !alreadyLinked.Contains(id)).ToList();
        if (newSessionIds.Count == 0) return 0;

        // At most one Host collaborator is looked up per project. It is created only when there is
        // new work to link, so a project with no matches gets no host record.
        var hostClient = await db.Collaborators
            .FirstOrDefaultAsync(c => c.CollaborationProjectId == project.Id && c.Kind == CollaboratorKind.Host, ct);
        if (hostClient == null)
        {
            hostClient = new Collaborator
            {
                CollaborationProjectId = project.Id,
                DisplayName = project.HostDisplayName,
                Kind = CollaboratorKind.Host,
                ContributorTelescopeId = project.HostTelescopeId,
                IsActive = true
            };
            db.Collaborators.Add(hostClient);
            // This extra save gives the new collaborator its generated Id. Without it, every link
            // row below would carry an unset CollaboratorId.
            await db.SaveChangesAsync(ct); // need its Id before linking rows to it
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var sessionId in newSessionIds)
        {
            db.CollaborationSessions.Add(new CollaborationSession
            {
                CollaborationProjectId = project.Id,
                CollaboratorId = hostClient.Id,
                SessionId = sessionId,
                Type = CollaborationSessionType.Contribution,
                LinkedAt = now
            });
        }
        // One timestamp is shared by all links and the collaborator, so they are saved together in
        // a single batch.
        hostClient.LastContributedAt = now;
        await db.SaveChangesAsync(ct);
        return newSessionIds.Count;
    }
}
