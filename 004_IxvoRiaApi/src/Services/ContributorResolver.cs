using Microsoft.EntityFrameworkCore;

using IxvoRia.Api.Data;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Contributor resolution shared by the collaboration entry points, so a contributor
/// always lands on the same <see cref="Collaborator"/> + contributor <see cref="Telescope"/>
/// regardless of how their photos arrive. Must run BEFORE any ingestion so processed
/// contributor frames are owned by the right telescope from the start.
/// </summary>
public static class ContributorResolver
{
    /// <summary>
    /// Finds or creates the contributor <see cref="Collaborator"/> and their own
    /// "{Name}'s {TelescopeName}" <see cref="Telescope"/>, making sure the collaborator
    /// has a return token so a later /return can be resolved.
    /// </summary>
    public static async Task<(Telescope Telescope, Collaborator Collaborator)> ResolveAsync(
        IxvoRiaDbContext db,
        Guid projectId,
        string? displayName,
        string telescopeName,
        CollaboratorKind kind,
        string? remoteInstallationId,
        ILogger logger,
        CancellationToken ct,
        ContributorType contributorType = ContributorType.Web)
    {
        // A blank or missing display name collapses to "Contributor", so every nameless joiner
        // from the same installation matches the same collaborator row.
        var name = string.IsNullOrWhiteSpace(displayName) ? "Contributor" : displayName.Trim();
        // Host rows are excluded, and the installation id must match exactly, with null matching
        // only null, so two people with the same name on different installations stay separate
        // collaborators.
        var collaborator = await db.Collaborators.FirstOrDefaultAsync(
            c => c.CollaborationProjectId == projectId && c.Kind != CollaboratorKind.Host
                 && c.DisplayName == name && c.RemoteInstallationId == remoteInstallationId, ct);

        // The fast path needs both a linked telescope id and the telescope row itself; if that
        // telescope was deleted, it falls through and re-provisions one.
        if (collaborator?.ContributorTelescopeId is { } existingTelId)
        {
            var existing = await db.Telescopes.FirstOrDefaultAsync(t => t.Id == existingTelId, ct);
            if (existing is not null)
            {
                // Lazily provision the return token an older join (or an in-place
                // upgrade) hasn't got yet.
                if (string.IsNullOrEmpty(collaborator!.ReturnToken))
                {
                    collaborator.ReturnToken = Guid.NewGuid().ToString("N");
                    await db.SaveChangesAsync(ct);
                }
                return (existing, collaborator!);
            }
        }

        // A blank telescope name becomes "Telescope", giving for example "Contributor's Telescope"
        // when both names are empty.
        var telName = string.IsNullOrWhiteSpace(telescopeName) ? "Telescope" : telescopeName.Trim();
        // Lookup is by full name only, not project, so a collaborator whose old telescope vanished
        // is re-linked to an existing telescope carrying that name only if no collaborator owns it.
        var telescope = await FindOrCreateTelescopeAsync(db, $"{name}'s {telName}", projectId, logger, ct);

        if (collaborator is null)
        {
            collaborator = new Collaborator
            {
                CollaborationProjectId = projectId,
                DisplayName = name,
                ContributorTelescopeId = telescope.Id,
                Kind = kind,
                ContributorType = contributorType,
                RemoteInstallationId = remoteInstallationId,
                ReturnToken = Guid.NewGuid().ToString("N"),
                IsActive = true,
            };
            db.Collaborators.Add(collaborator);
            await db.SaveChangesAsync(ct);
        }
        else
        {
            // This always re-points an existing collaborator at the resolved telescope, covering
            // the case where the previous one was deleted.
            collaborator.ContributorTelescopeId = telescope.Id;
            if (string.IsNullOrEmpty(collaborator.ReturnToken))
            {
                collaborator.ReturnToken = Guid.NewGuid().ToString("N");
            }
            await db.SaveChangesAsync(ct);
        }

        return (telescope, collaborator);
    }

    /// <summary>
    /// Resolves a contributor by the opaque token LizardIntake was handed at join.
    /// Matched on <see cref="Collaborator.ReturnToken"/> alone — never display name,
    /// telescope name, or installation id — because two installations can legitimately
    /// look identical, and the token is what actually proves "this client joined".
    /// Re-points the collaborator at a freshly created telescope with the supplied
    /// name if their old one has been deleted since.
    /// </summary>
    public static async Task<(Telescope Telescope, Collaborator Collaborator)?> ResolveByTokenAsync(
        IxvoRiaDbContext db,
        Guid projectId,
        string returnToken,
        string? telescopeName,
        ILogger logger,
        CancellationToken ct)
    {
        var collaborator = await db.Collaborators.FirstOrDefaultAsync(
            c => c.CollaborationProjectId == projectId && c.ReturnToken == returnToken, ct);
        if (collaborator is null)
        {
            return null;
        }

        // A token that matches but has no usable telescope still resolves; only an unknown token
        // yields null.
        if (collaborator.ContributorTelescopeId is { } tid)
        {
            var existing = await db.Telescopes.FirstOrDefaultAsync(t => t.Id == tid, ct);
            if (existing is not null)
            {
                return (existing, collaborator);
            }
        }

        // The telescope they existed against is gone — provision a fresh contributor
        // telescope under the same "{DisplayName}'s {TelescopeName}" convention and
        // point them at it.
        var telName = string.IsNullOrWhiteSpace(telescopeName) ? "Telescope" : telescopeName.Trim();
        // The stored display name is reused rather than any newly supplied one, so the rebuilt
        // name follows the join-time convention.
        var telescope = await FindOrCreateTelescopeAsync(
            db, $"{collaborator.DisplayName}'s {telName}", projectId, logger, ct);
        collaborator.ContributorTelescopeId = telescope.Id;
        await db.SaveChangesAsync(ct);
        return (telescope, collaborator);
    }

    private static async Task<Telescope> FindOrCreateTelescopeAsync(
        IxvoRiaDbContext db, string fullName, Guid projectId, ILogger logger, CancellationToken ct)
    {
        // The telescope is saved before it is returned, so callers can store its Id straight away.
        var telescope = await db.Telescopes.FirstOrDefaultAsync(
            t => t.Name == fullName && !db.Collaborators.Any(c => c.ContributorTelescopeId == t.Id), ct);
        if (telescope is not null) return telescope;

        telescope = new Telescope
        {
            Name = fullName,
            Alias = await PhotoIngestionService.UniqueTelescopeAliasAsync(
                db, PhotoIngestionService.ToAlias(fullName), ct),
        };
        db.Telescopes.Add(telescope);
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Collaboration {Project}: created telescope '{Name}'", projectId, fullName);
        return telescope;
    }
}
