/*
 * Makes sure the flat, dark and bias frames a stack depends on are on disk before stacking starts.
 * It collects calibration bucket ids from the stack's light entries and bias assignments, loads
 * the photos in those buckets that are not yet downloaded, and fails the stack if the telescope
 * controller of any of those buckets' sessions is offline. Otherwise it queues the photos for the
 * download worker, sets the stack to Downloading, notifies clients over SignalR, then polls the
 * database every five seconds until nothing is pending. It returns false only in the offline case,
 * and failed downloads still let stacking proceed.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Analysis.Stars;
using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace IxvoRia.Api.Services;

public partial class SirilProcessingService
{
    private async Task<bool> EnsureCalibrationPhotosDownloadedAsync(Guid stackId, Stack stack, AppDbContext db, LogWriter logWriter)
    {
        // A set, so a flat or dark bucket shared by several light entries is counted once.
        var calibBucketIds = new HashSet<Guid>();
        foreach (var entry in stack.LightEntries)
        {
            if (entry.FlatBucketId.HasValue) calibBucketIds.Add(entry.FlatBucketId.Value);
            if (entry.DarkBucketId.HasValue) calibBucketIds.Add(entry.DarkBucketId.Value);
        }
        foreach (var a in stack.BiasAssignments)
            if (a.BiasBucketId.HasValue) calibBucketIds.Add(a.BiasBucketId.Value);

        // No calibration assigned means there is nothing to wait for, and the caller carries on.
        if (calibBucketIds.Count == 0) return true;

        var calibPhotos = await db.Photos
            .Where(p => p.PhotoBucketId != null
                     && calibBucketIds.Contains(p.PhotoBucketId.Value)
                     && p.DownloadStatus != DownloadStatus.Downloaded)
            .ToListAsync();

        if (calibPhotos.Count == 0) return true;

        // Despite the name, this holds controller ids for every calibration bucket's session,
        // including buckets whose photos are all downloaded.
        var unsentBucketIds = await db.PhotoBuckets
            .Where(b => calibBucketIds.Contains(b.Id) && b.Session.TelescopeControllerId != null)
            .Select(b => b.Session.TelescopeControllerId!.Value)
            .Distinct()
            .ToListAsync();

        var offlineControllers = await db.TelescopeControllers
            .Where(c => unsentBucketIds.Contains(c.Id) && !c.IsOnline)
            .Select(c => c.Name)
            .ToListAsync();

        if (offlineControllers.Count > 0)
        {
            var names = string.Join(", ", offlineControllers);
            var msg = $"Cannot download calibration frames — telescope {names} is offline. Connect the telescope and try again.";
            logger.LogWarning("Stack {Id}: {Msg}", stackId, msg);
            // Start and completion times are set together because the stack fails before any
            // processing runs.
            stack.ProcessingStatus = ProcessingStatus.Failed.ToString();
            stack.ProcessingStartedAt = DateTimeOffset.UtcNow;
            stack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
            stack.ProcessingError = msg;
            await db.SaveChangesAsync();
            await hub.Clients.Group("all").SendAsync("StackProcessingUpdated",
                new StackProcessingUpdatedEvent(stackId, ProcessingStatus.Failed.ToString()));
            return false;
        }

        foreach (var p in calibPhotos)
        {
            // Only NotDownloaded and Failed photos are reset. Photos in any other non-Downloaded
            // status keep it and are not enqueued again below.
            if (p.DownloadStatus == DownloadStatus.NotDownloaded ||
                p.DownloadStatus == DownloadStatus.Failed)
            {
                p.DownloadStatus = DownloadStatus.Queued;
                p.ErrorMessage = null;
            }
        }

        // The Queued status is persisted before any id reaches the download queue.
        await db.SaveChangesAsync();

        foreach (var p in calibPhotos)
        {
            if (p.DownloadStatus == DownloadStatus.Queued)
                downloadQueue.Enqueue(p.Id);
        }

        var categories = new List<string>();
        var biasIds = stack.BiasAssignments.Where(a => a.BiasBucketId.HasValue).Select(a => a.BiasBucketId!.Value).ToHashSet();
        if (biasIds.Count > 0)
        {
            // The null-forgiving access relies on the query above having excluded photos without a
            // bucket.
            var count = calibPhotos.Count(p => biasIds.Contains(p.PhotoBucketId!.Value));
            if (count > 0) categories.Add($"biases ({count})");
        }
        foreach (var entry in stack.LightEntries)
        {
            if (entry.DarkBucketId.HasValue)
            {
                // Only the first light entry with pending darks names the count. For example, dark
                // buckets A with 3 and B with 5 pending yield "darks (3)", not 8.
                var count = calibPhotos.Count(p => p.PhotoBucketId == entry.DarkBucketId.Value);
                if (count > 0)
                    if (!categories.Any(l => l.StartsWith("darks"))) categories.Add($"darks ({count})");
            }
            if (entry.FlatBucketId.HasValue)
            {
                var count = calibPhotos.Count(p => p.PhotoBucketId == entry.FlatBucketId.Value);
                if (count > 0)
                    if (!categories.Any(l => l.StartsWith("flats"))) categories.Add($"flats ({count})");
            }
        }

        var description = string.Join(", ", categories);
        logger.LogInformation("Stack {Id}: downloading calibration frames: {Desc}", stackId, description);

        stack.ProcessingStatus = ProcessingStatus.Downloading.ToString();
        stack.ProcessingStartedAt = DateTimeOffset.UtcNow;
        stack.ProcessingError = null;
        stack.ProcessingLog = null;
        // The old log file and result path are cleared so output from an earlier run is not shown
        // during this one.
        DeleteProcessingLogFile(env.BasePath, stackId);
        stack.ResultPath = null;
        await db.SaveChangesAsync();

        await hub.Clients.Group("all").SendAsync("StackProcessingUpdated",
            new StackProcessingUpdatedEvent(stackId, ProcessingStatus.Downloading.ToString()));
        await SendStage(stackId, stack, db, "Downloading calibration frames");
        await logWriter.AppendAsync($"Downloading calibration frames: {description}...");

        // There is no timeout. The loop ends only when every photo in the calibration buckets is
        // Downloaded or Failed.
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            var pending = await db.Photos.CountAsync(p =>
                p.PhotoBucketId != null
                && calibBucketIds.Contains(p.PhotoBucketId.Value)
                && p.DownloadStatus != DownloadStatus.Downloaded
                && p.DownloadStatus != DownloadStatus.Failed);
            if (pending == 0) break;
        }

        // Failed photos end the wait like finished ones. Here they only produce a warning, and
        // stacking uses whatever frames arrived.
        var failedCount = await db.Photos.CountAsync(p =>
            p.PhotoBucketId != null
            && calibBucketIds.Contains(p.PhotoBucketId.Value)
            && p.DownloadStatus == DownloadStatus.Failed);
        if (failedCount > 0)
            logger.LogWarning("Stack {Id}: {Count} calibration photos failed to download, proceeding with available frames", stackId, failedCount);

        await logWriter.AppendAsync("Calibration frames ready. Starting stacking process...");
        return true;
    }
}
