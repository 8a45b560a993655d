using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Devices;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace IxvoRia.Api.Services;

public partial class SirilProcessingService
{
    private async Task ProcessAsync(Guid stackId, ProcessStackRequest request,
        CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Only included light entries are loaded; excluded entries never reach bucket reload,
        // filter stats or stacking below.
        var stack = await db.Stacks
            .Include(s => s.LightEntries.Where(e => e.IsIncluded))
                .ThenInclude(e => e.EntryPhotos)
            .Include(s => s.BiasAssignments)
                .ThenInclude(a => a.BiasBucket)
                    .ThenInclude(b => b.Photos)
            .FirstOrDefaultAsync(s => s.Id == stackId);

        // A stack deleted before the background job starts ends the run silently, with no status
        // change and no client notification.
        if (stack == null) return;

        // Preflight: GraXpert background extraction requires the binary on disk.
        // Fail fast and clearly instead of burning a full Siril run before hitting the error.
        if (request.GraxpertBackgroundExtraction && _graxpert?.IsReady != true)
        {
            throw new InvalidOperationException("GraXpert is not installed. Download it from the stacking options before running background extraction.");
        }

        // Status, start time and cleared fields are saved and broadcast before any slow work, so
        // clients see "Running" at once.
        stack.ProcessingStatus = "Running";
        stack.ProcessingStartedAt = DateTimeOffset.UtcNow;
        stack.ProcessingError = null;
        stack.ProcessingLog = null;
        stack.ProcessingStage = null;
        // Blow away the prior run's log file immediately so a client opening
        // the log viewer mid-run sees an empty page until fresh lines land —
        // otherwise they'd flash last run's error before the new log starts.
        DeleteProcessingLogFile(_pathResolver.BasePath, stackId);
        await db.SaveChangesAsync();
        await _hubContext.Clients.Group("all").SendAsync("StackProcessingUpdated",
            new StackProcessingUpdatedEvent(stackId, "Running"));

        // The log writer is disposed when the method exits, after the final status has been
        // broadcast.
        await using var logWriter = new StackLogWriter(stackId, _hubContext, _scopeFactory, _logger);
        try
        {
            // A false result returns with the status still "Running"; the helper is expected to
            // have set and saved its own outcome.
            if (!await EnsureCalibrationDownloadedAsync(db, stack, stackId, logWriter))
                return;
        }
        catch (Exception ex)
        {
            stack.ProcessingStatus = "Failed";
            stack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
            stack.ProcessingError = $"Calibration download failed: {ex.Message}";
            _logger.LogError(ex, "Calibration download failed for stack {Id}", stackId);
            await db.SaveChangesAsync();
            await _hubContext.Clients.Group("all").SendAsync("StackProcessingUpdated",
                new StackProcessingUpdatedEvent(stackId, "Failed"));
            return;
        }

        // Reload the buckets referenced by the light entries (with their photos and
        // sessions) and reattach them to the entries before stacking.
        var bucketIds = new HashSet<Guid>();
        // Collect light, flat and dark bucket ids into one set so a bucket shared by several
        // entries is queried once.
        foreach (var entry in stack.LightEntries)
        {
            bucketIds.Add(entry.LightBucketId);
            if (entry.FlatBucketId.HasValue) bucketIds.Add(entry.FlatBucketId.Value);
            if (entry.DarkBucketId.HasValue) bucketIds.Add(entry.DarkBucketId.Value);
        }

        var freshBuckets = await db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session)
            .Where(b => bucketIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id);

        foreach (var entry in stack.LightEntries)
        {
            // An id missing from the reload leaves the entry's current navigation unchanged
            // instead of nulling it.
            if (freshBuckets.TryGetValue(entry.LightBucketId, out var lightFresh))
                entry.LightBucket = lightFresh;
            if (entry.FlatBucketId.HasValue && freshBuckets.TryGetValue(entry.FlatBucketId.Value, out var flatFresh))
                entry.FlatBucket = flatFresh;
            if (entry.DarkBucketId.HasValue && freshBuckets.TryGetValue(entry.DarkBucketId.Value, out var darkFresh))
                entry.DarkBucket = darkFresh;
        }

        // Wipe any prior Photo records for this stack.
        var existing = await db.Photos
            .Include(p => p.Metadata)
            .Include(p => p.Shares)
            .Where(p => p.StackId == stackId)
            .ToListAsync();

        // Old Photo rows and their Metadata and Shares are loaded together so the removal covers
        // the dependents tracked in this context.
        if (existing.Count > 0)
            db.Photos.RemoveRange(existing);

        // Wipe prior run's ProcessedPhoto rows + on-disk files for this stack.
        // ResultPath is replaced; keeping stale derived assets would orphan disk space
        // forever from each re-run.
        var priorProcessed = await db.ProcessedPhotos
            .Where(p => p.StackId == stackId)
            .ToListAsync();
        foreach (var pp in priorProcessed)
        {
            // Every derived file is deleted first; a null or unresolvable path is skipped, so a
            // partly populated row still gets cleared.
            foreach (var rel in new[] { pp.FitsPath, pp.FullResPngPath, pp.HdPngPath, pp.ThumbnailPath })
            {
                var abs = _pathResolver.ToAbsolute(rel);
                if (abs != null && File.Exists(abs)) File.Delete(abs);
            }
        }
        // The rows are removed only after their files, and both removals are saved together with
        // the reset ResultPath below.
        if (priorProcessed.Count > 0)
            db.ProcessedPhotos.RemoveRange(priorProcessed);

        stack.ResultPath = null;
        stack.RegistrationWarning = null;
        // Save the wipe before the long run so a crash mid-run never leaves old results pointing
        // at deleted files.
        await db.SaveChangesAsync();

        var workDir = Path.Combine(_pathResolver.BasePath, "stacks", stackId.ToString());

        try
        {
            // A cancellation requested during the wipe is honoured here and lands in the
            // "Canceled" branch.
            ct.ThrowIfCancellationRequested();
            var resultPath = await RunAsync(db, stack, workDir, request, logWriter, ct);
            // Take one log snapshot and reuse it for the file, the registration warning and the
            // filter stats so they all agree.
            var log = logWriter.Snapshot();

            stack.ProcessingStatus = "Completed";
            stack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
            stack.ProcessingStage = null;
            // On success the DB log column is cleared whether or not the file write succeeded,
            // unlike the cancel and fail paths.
            await PersistLogToFileAsync(stackId, workDir, log);
            // Clear the DB column now that the file is authoritative (file is the
            // long-term home; DB column stays reserved for mid-run streaming).
            stack.ProcessingLog = null;
            // Store paths relative to BasePath so FileUrlHelper can rebuild the /files/... URL
            // under whatever host the client used. Absolute paths would break the moment the
            // user swapped base URLs.
            stack.ResultPath = _pathResolver.ToRelative(resultPath);
            stack.RegistrationWarning = ParseRegistrationWarning(log);

            var resultsDir = Path.Combine(workDir, "results");
            if (Directory.Exists(resultsDir))
            {
                // Filter names come from all of the stack's light entries in the DB, not just the
                // included ones loaded above.
                var filters = await db.StackLightEntries
                    .Where(e => e.StackId == stackId)
                    .Include(e => e.LightBucket)
                    .Select(e => e.LightBucket.Filter)
                    .Distinct()
                    .ToListAsync();

                // Per-filter total integration (sum of contributing light exposures)
                // and global exposure bounds (across all lights).
                var statsByFilter = ComputeFilterStats(log, stack.LightEntries);
                var filterStatsLookup = statsByFilter.ToDictionary(
                    f => f.Filter, f => f, StringComparer.OrdinalIgnoreCase);
                var allExposures = stack.LightEntries.Select(e => e.LightBucket.ExposureSeconds).ToList();
                // With no light entries both bounds fall back to 0 instead of Min/Max throwing on
                // an empty list.
                var minExposure = allExposures.Count > 0 ? allExposures.Min() : 0;
                var maxExposure = allExposures.Count > 0 ? allExposures.Max() : 0;

                // Both extensions are enumerated, so a result saved as "Ha.fit" and another as
                // "Ha.fits" would yield two Photo rows.
                foreach (var fitsPath in Directory.EnumerateFiles(resultsDir, "*.fit")
                    .Concat(Directory.EnumerateFiles(resultsDir, "*.fits")))
                {
                    var fileName = Path.GetFileName(fitsPath);
                    // The result file's base name is treated as the filter, e.g.
                    // "results/OIII.fit" gives "OIII", which is then mapped to a display name.
                    var rawFilter = Path.GetFileNameWithoutExtension(fileName);
                    var displayFilter = ResolveDisplayFilter(rawFilter, filters);
                    // A filter with no stats, such as a combined output, falls back to the sum
                    // across all filters, e.g. 3600 s Ha + 1800 s OIII gives 5400 s.
                    var integration = filterStatsLookup.TryGetValue(displayFilter, out var fs)
                        ? fs.IntegrationTimeSeconds
                        : statsByFilter.Sum(f => f.IntegrationTimeSeconds);
                    var photo = new Photo
                    {
                        StackId = stack.Id,
                        FileName = fileName,
                        SourcePath = $"stack://{stack.Id}/{fileName}",
                        LocalPath = _pathResolver.ToRelative(fitsPath),
                        FileSizeBytes = new FileInfo(fitsPath).Length,
                        Filter = displayFilter,
                        DownloadStatus = DownloadStatus.Downloaded,
                        DownloadedAt = stack.ProcessingCompletedAt,
                        DiscoveredAt = DateTimeOffset.UtcNow,
                        ThumbnailStatus = ThumbnailStatus.None,
                        IsApproved = true,
                        // Index the FITS header now so edit/duplicate flows can
                        // seed from it. MetadataIndexingService would skip this
                        // photo anyway (metadata already exists), so do it here.
                        MetadataStatus = MetadataStatus.Indexed,
                    };
                    // PhotoMetadata reuses photo.Id before saving, so the Id must already be set
                    // when the Photo is constructed.
                    db.Photos.Add(photo);
                    db.PhotoMetadata.Add(new PhotoMetadata
                    {
                        PhotoId = photo.Id,
                        Filter = displayFilter,
                        MinExposureSeconds = minExposure,
                        MaxExposureSeconds = maxExposure,
                        IntegrationTimeSeconds = integration,
                    });
                }
            }

            _logger.LogInformation("Siril processing completed for stack {Id}", stackId);
        }
        catch (OperationCanceledException)
        {
            stack.ProcessingStatus = "Canceled";
            stack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
            stack.ProcessingStage = null;
            stack.ProcessingError = "Processing was canceled.";
            _logger.LogInformation("Siril processing canceled for stack {Id}", stackId);
            // Flush whatever the user saw for debugging, same as the success path.
            var canceledLog = logWriter.Snapshot();
            // The DB column is cleared only if the file write succeeded, so the log is never lost
            // from both places.
            if (!string.IsNullOrEmpty(canceledLog) &&
                await PersistLogToFileAsync(stackId, workDir, canceledLog))
            {
                stack.ProcessingLog = null;
            }
        }
        catch (Exception ex)
        {
            stack.ProcessingStatus = "Failed";
            stack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
            stack.ProcessingStage = null;
            stack.ProcessingError = ex.Message;
            _logger.LogError(ex, "Siril processing failed for stack {Id}", stackId);
            // Flush the captured log to disk so the log viewer keeps a post-mortem
            // after the next preflight / reprocess clears the in-memory column.
            var failLog = logWriter.Snapshot();
            if (!string.IsNullOrEmpty(failLog) &&
                await PersistLogToFileAsync(stackId, workDir, failLog))
            {
                stack.ProcessingLog = null;
            }
        }

        try
        {
            // One save commits the final status together with the new Photo and PhotoMetadata
            // rows.
            await db.SaveChangesAsync();
        }
        catch (Exception saveEx)
        {
            // The save failed (likely DB lock contention during long Siril run).
            // Update stack status to Failed so it doesn't get stuck in Running.
            _logger.LogError(saveEx, "Failed to save stack processing result for stack {Id}, retrying with Failed status", stackId);
            // A fresh scope and context are used because the failed context still holds the
            // pending changes that could not be saved.
            using var retryScope = _scopeFactory.CreateScope();
            var retryDb = retryScope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            // If the stack row is gone, nothing is written and the broadcast below still reports
            // the in-memory status.
            var retryStack = await retryDb.Stacks.FindAsync(stackId);
            if (retryStack != null)
            {
                retryStack.ProcessingStatus = "Failed";
                retryStack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
                retryStack.ProcessingError = $"Failed to save results: {saveEx.Message}";
                await retryDb.SaveChangesAsync();
            }
        }

        // This broadcasts the in-memory status, which can differ from what the retry path wrote to
        // the DB.
        await _hubContext.Clients.Group("all").SendAsync("StackProcessingUpdated",
            new StackProcessingUpdatedEvent(stackId, stack.ProcessingStatus!));

        // Clean up the stack working directory on completion, success or failure.
        // The SSF + .seq files are regenerated on the next run.
        CleanUpStackWorkDir(_pathResolver.BasePath, stackId, _logger, true);
    }

    private static async Task WriteCombinedScriptAsync(string workDir, string calibScript, string stackScript)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# ============================================================================");
        sb.AppendLine("# IxvoRia stack script — combined phase 1 (calibration) + phase 2 (stack)");
        sb.AppendLine("#");
        sb.AppendLine("# For inspection only. To re-run this stack manually you would need to");
        sb.AppendLine("# re-create the per-filter symlink groups under filter_groups/ after phase 1,");
        sb.AppendLine("# which is normally done by the IxvoRia process between the two phases.");
        sb.AppendLine("# ============================================================================");
        sb.AppendLine();
        sb.AppendLine("# ── Phase 1: calibration ──────────────────────────────────────────────────");
        sb.Append(calibScript);
        sb.AppendLine();
        sb.AppendLine("# ── Phase 2: register + stack each filter group ──────────────────────────");
        sb.Append(stackScript);

        // The combined script is written to the work directory, whose files the cleanup at the end
        // of ProcessAsync keeps (it removes the subfolders).
        await File.WriteAllTextAsync(Path.Combine(workDir, "stack.ssf"), sb.ToString());
    }

    /// <summary>
    /// Inspects the Siril log for per-sequence register stats and returns a
    /// human-readable warning about filters where input frames were dropped,
    /// or null when registration looked healthy across the board. Users otherwise
    /// don't notice that Siril silently keeps a tiny subset — they only see that
    /// the drizzled output looks much smaller than their inputs.
    /// </summary>
    internal static string? ParseRegistrationWarning(string log)
    {
        if (string.IsNullOrEmpty(log)) return null;

        // The filter name is taken from the path segment after "filter_groups/", using letters,
        // digits, '_' and '-' only.
        var filterGroupRe = new Regex(@"filter_groups/([A-Za-z0-9_-]+)", RegexOptions.Compiled);
        var totalRe = new Regex(@"Total:\s*(\d+)\s*failed,\s*(\d+)\s*registered", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        string? currentFilter = null;
        var warnings = new List<string>();
        // Lines are split on '\n' only; a trailing '\r' stays on the line but does not affect
        // either regex.
        foreach (var rawLine in log.Split('\n'))
        {
            var groupMatch = filterGroupRe.Match(rawLine);
            // Unlike ParseRegistrationStats, channel-alignment lines do not reset the current
            // filter, and totals with no filter seen are still reported as "Unknown filter".
            if (groupMatch.Success) currentFilter = groupMatch.Groups[1].Value;

            var totalMatch = totalRe.Match(rawLine);
            if (totalMatch.Success)
            {
                var failed = int.Parse(totalMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                var registered = int.Parse(totalMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                // Sequences with no failures add nothing, so a healthy log returns null.
                if (failed > 0)
                {
                    var total = failed + registered;
                    var prefix = currentFilter == null ? "Unknown filter" : $"Filter {currentFilter}";
                    // Example: "Total: 3 failed, 14 registered" after "filter_groups/Ha" gives
                    // "Filter Ha: only 14 of 17 frames registered (3 dropped)."
                    warnings.Add($"{prefix}: only {registered} of {total} frames registered ({failed} dropped).");
                }
            }
        }

        if (warnings.Count == 0) return null;

        // The advice sentence is appended once, after all per-filter warnings, and only when at
        // least one frame was dropped.
        warnings.Add("Siril's star matcher couldn't cross-match the dropped frames. This usually happens with large orientation or scale differences between sources (e.g. two telescopes with very different camera rotations). Try the Advanced register settings under Process Stack: lower \"Min pairs\", higher \"Max stars\", or switch the Transform to affine/homography.");
        return string.Join(" ", warnings);
    }

    /// <summary>
    /// Parses Siril's per-sequence register log for lines like:
    ///     [HH:MM:SS] Total: 3 failed, 14 registered
    /// preceded by a sequence-start marker that mentions "filter_groups/{FilterName}".
    /// Returns one entry per filter with the total frame count and the registered
    /// count. Empty list if the log has no parseable register sections
    /// (e.g. processing failed earlier).
    /// </summary>
    internal static List<FilterRegistrationResult> ParseRegistrationStats(string log)
    {
        if (string.IsNullOrEmpty(log)) return [];

        var filterGroupRe = new Regex(@"filter_groups/([A-Za-z0-9_-]+)", RegexOptions.Compiled);
        var totalRe = new Regex(@"Total:\s*(\d+)\s*failed,\s*(\d+)\s*registered", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        string? currentFilter = null;
        var results = new List<FilterRegistrationResult>();
        foreach (var rawLine in log.Split('\n'))
        {
            var groupMatch = filterGroupRe.Match(rawLine);
            if (groupMatch.Success) currentFilter = groupMatch.Groups[1].Value;
            // Channel-alignment doesn't go through register, so don't claim subsequent
            // totals as belonging to a per-filter group.
            else if (rawLine.Contains("channel_align") || rawLine.Contains("CHANNEL ALIGNMENT"))
                currentFilter = null;

            var totalMatch = totalRe.Match(rawLine);
            // Totals seen before any filter group, or after a channel-alignment marker, are
            // skipped so they are not counted against a filter.
            if (totalMatch.Success && currentFilter != null)
            {
                var failed = int.Parse(totalMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                var registered = int.Parse(totalMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                // The total is failed plus registered; a filter registered in several sequences
                // yields several entries, not a merged one.
                results.Add(new FilterRegistrationResult(currentFilter, failed + registered, registered));
            }
        }
        return results;
    }
}
