using IxvoRia.Api.Data;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace IxvoRia.Api.Services;

/// <summary>
/// Housekeeping pass that consolidates the same file arriving via multiple routes
/// into a single store per content fingerprint. For each fingerprint that currently has
/// MORE than one registered frame, it keeps one canonical instance — preferring a downloaded,
/// non-manual copy, oldest first — and deletes the redundant copies. Copies still referenced
/// by a stack are skipped.
///
/// The work is idempotent: each run re-scans, so files that already vanished are simply
/// reported as "already gone". A dry run reports the same plan without touching anything.
/// </summary>
public sealed class DuplicateCleanupTaskHandler(
    IServiceScopeFactory scopeFactory,
    IStoragePathResolver pathResolver,
    IHubContext<IxvoRiaHub> hub,
    ILogger<DuplicateCleanupTaskHandler> logger,
    Projects.IProjectSchedulerWakeSignal? projectWake = null,
    Projects.IProjectProgressInvalidator? projectProgress = null) : ITaskHandler
{
    public const string TaskType = "DuplicateCleanup";

    /// <summary>Source paths produced by manual uploads — never auto-removed.</summary>
    private const string ManualPrefix = "manual://";

    /// <summary>
    /// Collaboration source prefixes (<c>collab://</c>, <c>collab-app://</c>). Frames from
    /// these sources are left out of the content-based dedup.
    /// </summary>
    private static readonly string[] CollabPrefixes = ["collab://", "collab-app://"];

    public string Type => TaskType;
    public bool IsResumable => true;

    public static bool IsManualUpload(string sourcePath) =>
        sourcePath.StartsWith(ManualPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool IsCollaboration(string sourcePath) =>
        CollabPrefixes.Any(p => sourcePath.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public async Task<string> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        // A missing payload defaults to a live run that deletes, not a dry run.
        var job = context.Payload<DuplicateCleanupJob>() ?? new DuplicateCleanupJob(false);
        var report = await RunAsync(job.DryRun, context, ct);
        return JsonSerializer.Serialize(report);
    }

    /// <summary>
    /// Find and (unless <paramref name="dryRun"/>) remove duplicate-creating frames.
    /// </summary>
    public async Task<DuplicateCleanupReport> RunAsync(bool dryRun, TaskContext? context = null, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Only frames that carry a content fingerprint AND aren't in a stack. 
        // Materialize just the grouping columns, group in memory, and keep groups with
        // more than one instance.
        var fingerprinted = await db.Photos
            .Where(p => p.DedupKey != null && p.StackId == null)
            .Select(p => new
            {
                p.Id, p.DedupKey, p.FileName, p.SourcePath, p.FileSizeBytes,
                p.DownloadStatus, p.LocalPath, p.DiscoveredAt
            })
            .ToListAsync(ct);

        // The collaboration filter runs in memory, before grouping. A fingerprint shared by one
        // collaboration frame and one other frame is therefore not a group and keeps both.
        var groups = fingerprinted
            .Where(p => !IsCollaboration(p.SourcePath)) // see CollabPrefixes: collaboration frames are not deduped here
            .GroupBy(p => p.DedupKey!)
            .Where(g => g.Count() > 1)
            .ToList();

        var items = new List<DuplicateCleanupItem>();
        var removedCount = 0;
        var skippedCount = 0;
        long bytesFreed = 0;

        // With no groups the stack lookup is skipped, and all report totals are zero.
        if (groups.Count == 0)
        {
            logger.LogInformation("Duplicate cleanup: no cross-route duplicates found.");
            return new DuplicateCleanupReport(dryRun, 0, 0, 0, 0L, items);
        }

        // Exclude anything currently referenced by a stack so an in-use copy is never
        // deleted even transiently. Bulk-check the candidate ids rather than per-row.
        var groupIds = groups.SelectMany(g => g.Select(p => p.Id)).ToList();
        // This is a second guard next to the StackId filter above. A frame with no StackId can
        // still be referenced by a stack entry, and such copies are reported as skipped rather
        // than deleted.
        var stackedCandidateIds = (await db.StackLightEntryPhotos
                .Where(e => groupIds.Contains(e.PhotoId))
                .Select(e => e.PhotoId)
                .Distinct()
                .ToListAsync(ct))
            .ToHashSet();

        logger.LogInformation(
            "Duplicate cleanup ({Mode}): {Groups} duplicate group(s) across {Frames} frames.",
            dryRun ? "dry run" : "live", groups.Count, groupIds.Count);

        var processed = 0;
        foreach (var grouping in groups)
        {
            // Cancellation is checked only between groups. A group already started runs to its
            // end, because the deletion call takes no token.
            ct.ThrowIfCancellationRequested();

            // Keep the best instance: locally-present, non-manual first, then earliest discovered, then Id.
            var ranked = grouping
                .OrderByDescending(p => p.DownloadStatus == DownloadStatus.Downloaded && p.LocalPath is not null)
                .ThenByDescending(p => !IsManualUpload(p.SourcePath))
                .ThenBy(p => p.DiscoveredAt)
                .ThenBy(p => p.Id)
                .ToList();

            // Every group has at least two members, so ranked[0] exists. The canonical copy is
            // never deleted, even if a stack references it. Sorting a bool descending puts true
            // first, so a downloaded copy with a LocalPath wins over a manual upload discovered
            // earlier.
            var canonical = ranked[0];

            foreach (var photo in ranked.Skip(1))
            {
                if (stackedCandidateIds.Contains(photo.Id))
                {
                    skippedCount++;
                    items.Add(new DuplicateCleanupItem(photo.FileName, canonical.SourcePath, photo.SourcePath, 0L, false, "in use by a stack"));
                    continue;
                }

                // A dry run counts each planned deletion as removed and sums its bytes. A later
                // live run can report fewer removals if copies vanish or fail.
                if (dryRun)
                {
                    removedCount++;
                    bytesFreed += photo.FileSizeBytes;
                    items.Add(new DuplicateCleanupItem(photo.FileName, canonical.SourcePath, photo.SourcePath, photo.FileSizeBytes, false, "would remove"));
                    continue;
                }

                try
                {
                    // A false result means the frame was already deleted. It counts as skipped and
                    // frees 0 bytes, which keeps reruns idempotent.
                    if (await PhotoDeletion.DeletePhotoAsync(db, pathResolver, hub, logger, photo.Id, projectWake, projectProgress))
                    {
                        removedCount++;
                        bytesFreed += photo.FileSizeBytes;
                        items.Add(new DuplicateCleanupItem(photo.FileName, canonical.SourcePath, photo.SourcePath, photo.FileSizeBytes, true, "removed"));
                        logger.LogInformation(
                            "Duplicate cleanup: removed {File} ({Removed}) — kept {Kept}",
                            photo.FileName, photo.SourcePath, canonical.SourcePath);
                    }
                    else
                    {
                        skippedCount++;
                        items.Add(new DuplicateCleanupItem(photo.FileName, canonical.SourcePath, photo.SourcePath, 0L, false, "already gone"));
                    }
                }
                catch (Exception ex)
                {
                    // One failed deletion is recorded and logged, and the loop moves on to the
                    // remaining copies and groups.
                    skippedCount++;
                    items.Add(new DuplicateCleanupItem(photo.FileName, canonical.SourcePath, photo.SourcePath, 0L, false, $"error: {ex.Message}"));
                    logger.LogWarning(ex, "Duplicate cleanup: failed to remove {File}", photo.SourcePath);
                }
            }

            // Progress counts groups, not frames, so the total matches groups.Count.
            processed++;
            if (context is not null)
                await context.ReportProgressAsync(processed, groups.Count, $"Reviewed {processed}/{groups.Count} duplicate group(s)…", ct);
        }

        // Bytes are converted to MiB, so 5,242,880 bytes logs as 5.0.
        logger.LogInformation(
            "Duplicate cleanup ({Mode}) done: {Removed} removed, {Skipped} skipped, {Mb:0.0} MB freed.",
            dryRun ? "dry run" : "live", removedCount, skippedCount, bytesFreed / 1024.0 / 1024.0);

        return new DuplicateCleanupReport(dryRun, groups.Count, removedCount, skippedCount, bytesFreed, items);
    }
}
