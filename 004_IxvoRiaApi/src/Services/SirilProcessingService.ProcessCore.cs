/*
 * Runs one stack's whole calibration and stacking pipeline in a freshly emptied working directory.
 * It returns either the path of a single master or of a zip holding several. Bias masters are
 * resolved per session and dark and flat masters per bucket id. Each entry's approved, intact
 * lights are then linked into its own directory, and each entry is judged to be OSC or
 * CFA-extracted. One Siril run calibrates every entry. The calibrated frames are linked into
 * per-filter group directories, each group is stacked by its own Siril run, and several masters
 * are then registered to one another before optional GraXpert extraction and packing. Each stage
 * that ends with nothing usable throws InvalidOperationException with a reason drawn from the
 * processing log.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services;

public partial class SirilProcessingService
{
    /// <summary>
    /// The stack's navigation data must be loaded, because the code dereferences each entry's
    /// LightBucket, its Photos and Session, plus EntryPhotos, BiasAssignments and any
    /// Dark/FlatBucket. The token reaches the database calls, the Siril runs and GraXpert, but not
    /// the file writes.
    /// </summary>
    private async Task<string> ProcessCoreAsync(Stack stack, AstroDbContext db, string workDir, ProcessingLogWriter logWriter, ProcessStackRequest request, CancellationToken ct)
    {
        // Starting from an empty directory matters because later steps treat files on disk as
        // results. A leftover results/<filter>.fit would pass the "produced master" check, and
        // leftover links would be kept by the File.Exists guard during grouping.
        if (Directory.Exists(workDir))
            Directory.Delete(workDir, recursive: true);

        var resultDir = Path.Combine(workDir, "results");
        var groupsDir = Path.Combine(workDir, "filter_groups");
        Directory.CreateDirectory(resultDir);
        Directory.CreateDirectory(groupsDir);

        // Bias masters
        var inlineMastersDir = Path.Combine(workDir, "_inline_masters");
        Directory.CreateDirectory(inlineMastersDir);

        // Keyed by session id, so a later assignment for the same session overwrites an earlier
        // one. Assignments without a bias bucket, or whose master could be neither resolved nor
        // generated, add nothing, and that session's entries get a null bias path.
        var sessionBiasMap = new Dictionary<Guid, string>();
        foreach (var assignment in stack.BiasAssignments)
        {
            if (assignment.BiasBucket == null) continue;
            var biasPath = await masterFiles.ResolveOrInlineGenerateAsync(
                db, assignment.BiasBucket, inlineMastersDir, stack.Id);
            if (biasPath is not null)
                sessionBiasMap[assignment.SessionId] = biasPath;
        }

        // Dark and flat masters
        var darkMap = new Dictionary<Guid, string>();
        // Deduplicated by dark bucket id, so a bucket shared by several entries is resolved or
        // generated only once. An entry with an id but no loaded bucket is skipped here and ends
        // up with a null dark path.
        foreach (var entry in stack.LightEntries)
        {
            if (entry.DarkBucketId is not { } dbId || entry.DarkBucket == null) continue;
            if (darkMap.ContainsKey(dbId)) continue;
            var darkPath = await masterFiles.ResolveOrInlineGenerateAsync(
                db, entry.DarkBucket, inlineMastersDir, stack.Id);
            if (darkPath is not null)
                darkMap[dbId] = darkPath;
        }

        // Same deduplication for flats; an entry that has a flat id but no master here gets a null
        // flat path below.
        var flatMap = new Dictionary<Guid, string>();
        foreach (var entry in stack.LightEntries)
        {
            if (entry.FlatBucketId is not { } fbId || entry.FlatBucket == null) continue;
            if (flatMap.ContainsKey(fbId)) continue;
            var flatPath = await masterFiles.ResolveOrInlineGenerateAsync(
                db, entry.FlatBucket, inlineMastersDir, stack.Id);
            if (flatPath is not null)
                flatMap[fbId] = flatPath;
        }

        // Index-based iteration ties each entry to its position, which names its entry_N directory
        // and appears in log messages even when earlier entries are skipped.
        var entries = stack.LightEntries.ToList();
        var entryScripts = new List<EntryScriptInfo>();
        // Both counters feed only the final error message when no entry survives.
        int totalCandidateLights = 0;
        int skippedTokenMissing = 0;

        for (int entryIdx = 0; entryIdx < entries.Count; entryIdx++)
        {
            var entry = entries[entryIdx];
            // Only lights whose entry photo is approved are stacked.
            var approvedIds = entry.EntryPhotos
                .Where(ep => ep.IsApproved)
                .Select(ep => ep.PhotoId)
                .ToHashSet();
            // Bucket photos without an approved entry photo are dropped, and approved ids absent
            // from the bucket contribute nothing.
            var lightPhotos = entry.LightBucket.Photos
                .Where(p => approvedIds.Contains(p.Id))
                .ToList();
            // Counted before link validation, so the final message can report, for example, 3 of
            // 10 approved lights skipped.
            totalCandidateLights += lightPhotos.Count;

            if (lightPhotos.Count == 0)
            {
                logger.LogWarning("Entry {I} ({Filter} {Exp}s) has no approved+downloaded lights, skipping",
                    entryIdx, entry.LightBucket.Filter, entry.LightBucket.ExposureSeconds);
                continue;
            }

            // Symlink light frames — scoped to this entry.
            var entryDir = Path.Combine(workDir, $"entry_{entryIdx}");
            var lightLinkDir = Path.Combine(entryDir, "light");
            Directory.CreateDirectory(lightLinkDir);
            // Truncated files are left out and their downloads queued again.
            var brokenByIndex = new List<Photo>();
            // The returned skip count is subtracted from the approved lights below. The photos
            // that LinkPhotos adds to brokenByIndex are the ones reported as truncated and
            // requeued.
            var skipped = LinkPhotos(lightPhotos, lightLinkDir, brokenByIndex);
            skippedTokenMissing += skipped;
            foreach (var truncated in brokenByIndex)
            {
                await logWriter.AppendAsync($"WARNING: {truncated.FileName} is truncated on disk and was left out of this stack; its download has been queued again.");
                truncated.DownloadStatus = DownloadStatus.Queued;
                truncated.ErrorMessage = null;
            }
            // The Queued status is saved before the ids are enqueued, so the stored state already
            // says Queued when the download queue receives each id.
            if (brokenByIndex.Count > 0)
            {
                await db.SaveChangesAsync(ct);
                foreach (var bf in brokenByIndex)
                    downloadQueue.Enqueue(bf.Id);
            }

            // Example: 8 approved lights with 2 skipped leaves 6 usable, and the entry is kept
            // with a warning. If all 8 are skipped, the entry is dropped even though its light
            // directory was already created.
            var usable = lightPhotos.Count - skipped;
            if (usable == 0)
            {
                logger.LogWarning("Entry {I}: all {N} lights failed validation (missing/truncated), skipping",
                    entryIdx, lightPhotos.Count);
                continue;
            }
            if (skipped > 0)
                logger.LogWarning("Entry {I}: skipped {Skipped}/{Total} lights (missing/truncated)",
                    entryIdx, skipped, lightPhotos.Count);

            // Key the bias lookup by the light bucket's own session id.
            sessionBiasMap.TryGetValue(entry.LightBucket.SessionId, out var sessionBias);

            // A dark or flat id without a resolved master gives null, exactly as if the entry had
            // no id.
            string? darkPath = entry.DarkBucketId is { } darkId && darkMap.TryGetValue(darkId, out var d) ? d : null;
            string? flatPath = entry.FlatBucketId is { } flatId && flatMap.TryGetValue(flatId, out var f) ? f : null;

            // An entry is stacked as OSC when its bucket is flagged, when any of its
            // lights has a stored Bayer pattern, or when the first light's FITS
            // header carries BAYERPAT.
            bool lightIsOsc = entry.LightBucket.IsOsc;
            // The database check runs only when the bucket flag is false, and the header probe
            // below runs only when both earlier checks say mono.
            if (!lightIsOsc)
            {
                lightIsOsc = await db.PhotoMetadata.AnyAsync(
                    m => m.BayerPattern != null && lightPhotos.Select(p => p.Id).Contains(m.PhotoId), ct);
            }
            if (!lightIsOsc)
            {
                // Only the first light is probed, so a mixed entry is judged by that one file. A
                // bad path or unreadable header is logged at debug level and leaves the entry
                // treated as mono.
                var firstLight = lightPhotos[0];
                try
                {
                    string? resolvedPath = pathConverter.ToAbsolute(firstLight.LocalPath);
                    if (resolvedPath != null && File.Exists(resolvedPath))
                    {
                        // Read headers only; BAYERPAT lives in the header.
                        var hdrs = FitsReader.ReadHeadersOnly(resolvedPath);
                        lightIsOsc = FitsReader.FindHeader(hdrs, "BAYERPAT") != null;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Entry {I}: BAYERPAT header probe failed", entryIdx);
                }
            }

            // The detected OSC state is used for this run only; the bucket's IsOsc flag is not
            // written back, so the warning repeats on every run.
            if (lightIsOsc && !entry.LightBucket.IsOsc)
            {
                logger.LogWarning(
                    "Entry {I}: bucket {BucketId} carries Bayer frames but IsOsc was false — stacking as OSC (flag is stale)",
                    entryIdx, entry.LightBucketId);
            }

            // A bucket whose channel carries a CFA extraction plan is extracted
            // instead of debayered.
            var extraction = ExtractionForBucket(entry.LightBucket.ChannelId);
            // A non-null plan is only logged here; it travels in EntryScriptInfo to the script
            // generators, which decide what is emitted.
            if (extraction != null)
            {
                logger.LogInformation(
                    "Entry {I}: bucket {BucketId} on {Channel} — extracting {Products} from the CFA ({Command}) instead of debayering",
                    entryIdx, entry.LightBucketId,
                    SeededChannels.OscCodeFor(entry.LightBucket.ChannelId),
                    string.Join(" + ", extraction.Products.Select(p => p.outCode)),
                    extraction.SequenceCommand);
            }

            // The bias, dark and flat paths stored here later decide, through
            // EntryExpectsCalibration, which frames each entry contributes to its filter groups.
            // TelescopeId drives the cross-telescope framing choice.
            entryScripts.Add(new EntryScriptInfo(
                entryIdx,
                entryDir,
                sessionBias,
                darkPath,
                flatPath,
                entry.LightBucket.Filter,
                entry.LightBucket.SessionId,
                entry.LightBucket.Session.TelescopeId,
                lightIsOsc,
                extraction));
        }

        // Which message appears depends on skippedTokenMissing. Example: if 5 of 12 approved
        // lights were skipped and no entry survived, the first message is used. With 0 skipped,
        // every entry lacked approved lights, so the second one is used.
        if (entryScripts.Count == 0)
            throw new InvalidOperationException(
                skippedTokenMissing > 0
                    ? $"No usable light frames: {skippedTokenMissing} of {totalCandidateLights} approved " +
                      $"lights were skipped because their files are missing or empty on disk. Run Settings → \"Check downloaded files\" to re-download them, then try again."
                    : "Stack has no approved photos to process. Approve at least one light photo in any entry and try again.");

        logger.LogInformation("Stack {Id}: {N} entries, biasSessions={B}, uniqueDarks={D}",
            stack.Id, entryScripts.Count, sessionBiasMap.Count, darkMap.Count);

        // Generate calibrate script
        var calibrateScript = GenerateCalibrationScript(entryScripts);
        var calibrateScriptPath = Path.Combine(workDir, "stack_calibrate.ssf");
        await File.WriteAllTextAsync(calibrateScriptPath, calibrateScript);

        // Write a combined reference script with the expected filter groups up front.
        var plannedGroups = entryScripts
            .SelectMany(e => EntryGroupKeys(e).Select(k => k.Item1))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(k => k, k => Path.Combine(groupsDir, SanitizeFilterForPath(k)), StringComparer.OrdinalIgnoreCase);
        // The final false selects the normal path; only the star-matching fallback below passes
        // true together with a null catalogue.
        var plannedStackScript = GenerateStackScript(workDir, plannedGroups, request, entryScripts, catalogLocator.AstrometricCatalogPath, false);
        await WriteCombinedScriptAsync(workDir, calibrateScript, plannedStackScript);

        await SendStage(stack.Id, stack, db, "Calibrating lights");

        logger.LogInformation("Running calibration script: {Script}", calibrateScriptPath);
        await RunSirilAsync(calibrateScriptPath, stack.Id, logWriter, ct);

        // Gather each filter group's calibrated frames into its own directory
        // (linked, not copied) so every group is stacked separately.
        var perEntryFilterGroups = entryScripts
            .SelectMany(e => EntryGroupKeys(e).Select(k => (Filter: k.Item1, SessionName: k.Item2, Entry: e)))
            .GroupBy(x => x.Filter, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var groupsByFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var grp in perEntryFilterGroups)
        {
            var groupDir = Path.Combine(groupsDir, SanitizeFilterForPath(grp.Key));
            Directory.CreateDirectory(groupDir);
            // n numbers frames across all entries of the group from 1, giving src_00001, src_00002
            // and so on. Ordinal sorting within each entry keeps the numbering deterministic, and
            // n still at 1 afterwards means nothing was linked.
            int n = 1;
            foreach (var (_, sessionName, entry) in grp)
            {
                var entryLightDir = Path.Combine(entry.EntryDir, "light");
                if (!Directory.Exists(entryLightDir)) continue;
                var entryNeedsCal = EntryExpectsCalibration(
                    entry.BiasMasterAbsPath, entry.DarkMasterAbsPath, entry.FlatMasterAbsPath);
                var entryFrames = SelectEntryStackFrames(entryLightDir, entryNeedsCal, sessionName);
                foreach (var frame in entryFrames.Order(StringComparer.Ordinal))
                {
                    var sfx = Path.GetExtension(frame);
                    var dest = Path.Combine(groupDir, $"src_{n:D5}{sfx}");
                    // An existing destination is left untouched, but n still advances.
                    if (!File.Exists(dest))
                        FileLinker.LinkOrCopy(dest, frame);
                    n++;
                }
            }
            if (n == 1)
            {
                logger.LogWarning("Filter group {Filter} has no calibrated frames, skipping", grp.Key);
                continue;
            }
            groupsByFilter[grp.Key] = groupDir;
        }

        if (groupsByFilter.Count == 0)
            throw new InvalidOperationException(
                "No filter groups produced calibrated output. Check the calibration log.\n\n" + logWriter.Snapshot());

        // Stacks spanning several telescopes default to "max" framing to keep
        // the wider field of view.
        var crossTelescope = entryScripts.Select(e => e.TelescopeId).Distinct().Count() > 1;
        var effectiveRequest = request;
        if (crossTelescope)
        {
            // An explicit choice other than cog is honored.
            if (string.IsNullOrEmpty(request.EdgeCropping) || request.EdgeCropping == "cog")
            {
                logger.LogInformation(
                    "Stack spans {N} telescopes — auto-upgrading framing from '{From}' to 'max' to preserve the wider FOV",
                    entryScripts.Select(e => e.TelescopeId).Distinct().Count(),
                    request.EdgeCropping ?? "(default)");
                effectiveRequest = request with { EdgeCropping = "max" };
            }
        }
        var gaiaCatalog = catalogLocator.AstrometricCatalogPath;
        // Without a catalogue path, the "max" scripts are generated with the blank path, and the
        // per-filter fallback below is never attempted.
        if (string.Equals(effectiveRequest.EdgeCropping, "max", StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(gaiaCatalog))
        {
            logger.LogWarning(
                "Stack {Id}: full-mosaic framing requested but the Gaia astrometric catalogue is unavailable; using legacy star registration",
                stack.Id);
        }
        // The multi-group script is written to disk and folded into the combined reference script.
        // Actual stacking runs the single-group scripts below.
        var stackScript = GenerateStackScript(workDir, groupsByFilter, effectiveRequest, entryScripts, gaiaCatalog, false);

        var stackScriptPath = Path.Combine(workDir, "stack_combine.ssf");
        await File.WriteAllTextAsync(stackScriptPath, stackScript);

        // Also write a combined script for reference/debugging
        await WriteCombinedScriptAsync(workDir, calibrateScript, stackScript);

        await SendStage(stack.Id, stack, db, $"Stacking {string.Join(", ", groupsByFilter.Keys)}");

        await logWriter.AppendAsync("");
        await logWriter.AppendAsync("=========================");
        await logWriter.AppendAsync("  STACK PHASE");
        await logWriter.AppendAsync("=========================");
        await logWriter.AppendAsync("");

        // Run one Siril stack script per filter group; each emits `<filter>.fit` into resultDir.
        var failedFilters = new List<string>();
        // Each filter gets its own script and Siril run, so one failing group does not stop the
        // others. Success is judged solely by results/<sanitized filter>.fit existing afterwards.
        foreach (var (filter, groupDir) in groupsByFilter)
        {
            var filterScript = GenerateStackScript(
                workDir, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [filter] = groupDir },
                effectiveRequest, entryScripts, gaiaCatalog, false);
            var filterScriptPath = Path.Combine(workDir,
                $"stack_{SanitizeFilterForPath(filter)}.ssf");
            await File.WriteAllTextAsync(filterScriptPath, filterScript);

            logger.LogInformation("Running stacking script for {Filter}: {Script}", filter, filterScriptPath);
            await logWriter.AppendAsync("--- Stacking " + filter + " ---");
            await RunSirilAsync(filterScriptPath, stack.Id, logWriter, ct);

            var producedPath = Path.Combine(resultDir,
                $"{SanitizeFilterForPath(filter)}.fit");
            // A retry happens only for "max" framing with a catalogue. It regenerates the script
            // with no catalogue and the fallback flag set, writes it beside the original, and
            // reruns Siril. Failures under other framings are recorded directly.
            if (!File.Exists(producedPath) && effectiveRequest.EdgeCropping == "max"
                && !string.IsNullOrWhiteSpace(gaiaCatalog))
            {
                await logWriter.AppendAsync($"WARNING: Astrometric mosaic registration failed for {filter}; retrying with star matching.");
                logger.LogWarning("Stack {Id}: astrometric mosaic registration failed for {Filter}; retrying legacy registration",
                    stack.Id, filter);
                var fallbackScript = GenerateStackScript(
                    workDir, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [filter] = groupDir },
                    effectiveRequest, entryScripts, null, true);
                var fallbackPath = Path.Combine(workDir, $"stack_{SanitizeFilterForPath(filter)}_fallback.ssf");
                await File.WriteAllTextAsync(fallbackPath, fallbackScript);
                await RunSirilAsync(fallbackPath, stack.Id, logWriter, ct);
            }

            if (!File.Exists(producedPath))
            {
                // The reason comes from the whole log written so far, which includes the output of
                // the failed run just appended.
                var reason = LastSirilProblem(logWriter.Snapshot());
                failedFilters.Add(reason is null ? filter : $"{filter} ({reason})");
                await logWriter.AppendAsync($"ERROR: Siril produced no master for {filter}.");
                logger.LogWarning("Stack {Id}: filter group {Filter} produced no master: {Reason}",
                    stack.Id, filter, reason);
            }
        }

        // Every group is attempted before this throws. Example: with Ha failing out of three, the
        // message reads "Stacking failed for 1 of 3 channel(s): Ha (reason)", and the other two
        // masters stay in resultDir.
        if (failedFilters.Count > 0)
            throw new InvalidOperationException(
                $"Stacking failed for {failedFilters.Count} of {groupsByFilter.Count} channel(s): " +
                string.Join("; ", failedFilters) +
                ". The other channels were stacked; see the processing log for the failing channel's Siril output.");

        // Both extensions are collected and sorted case-insensitively, so the alphabetically first
        // master becomes ch_00001 and the alignment reference, and the numbering is stable between
        // runs.
        var resultFiles = Directory
            .EnumerateFiles(resultDir, "*.fit")
            .Concat(Directory.EnumerateFiles(resultDir, "*.fits"))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Cross-channel alignment: register every channel master to the first
        // and replace the originals with the aligned copies.
        if (resultFiles.Count > 1)
        {
            await SendStage(stack.Id, "Aligning channels");

            var alignDir = Path.Combine(workDir, "channel_align");
            Directory.CreateDirectory(alignDir);
            var channels = new List<(string Original, string Base)>();
            // Masters are linked as ch_00001.fit, ch_00002.fit and so on in sorted order; each
            // original path is kept so its aligned copy can replace it.
            for (int i = 0; i < resultFiles.Count; i++)
            {
                var dst = Path.Combine(alignDir, $"ch_{i + 1:D5}.fit");
                FileLinker.LinkOrCopy(dst, resultFiles[i]);
                channels.Add((resultFiles[i], Path.GetFileNameWithoutExtension(resultFiles[i])));
            }

            // If any size cannot be read, unequalSizes stays false and no cropping is scripted.
            // Example: 4144x2822 and 4096x2800 masters are both cropped from the origin to
            // 4096x2800 and saved as the c_ch sequence.
            var channelSizes = resultFiles.Select(ReadImageSize).ToList();
            // Masters of differing sizes are cropped to the smallest common size first.
            bool unequalSizes = channelSizes.All(s => s.HasValue)
                && channelSizes.Distinct().Count() > 1;
            string sequenceName = unequalSizes ? "c_ch" : "ch";

            var aSb = new System.Text.StringBuilder();
            aSb.AppendLine("requires 0.99.8");
            // setext fit makes the saved and registered files end in .fit, which the r_ lookup
            // after the run expects.
            aSb.AppendLine("setext fit");
            aSb.AppendLine();
            aSb.AppendLine($"cd {SirilScript.Quote(alignDir)}");
            if (unequalSizes)
            {
                int refW = channelSizes.Min(s => s!.Value.w);
                int refH = channelSizes.Min(s => s!.Value.h);
                logger.LogInformation(
                    "Channel masters differ in size ({Sizes}); cropping all to {W}x{H} before alignment",
                    string.Join(", ", channelSizes.Select(s => $"{s!.Value.w}x{s.Value.h}")), refW, refH);
                for (int i = 0; i < resultFiles.Count; i++)
                {
                    aSb.AppendLine($"load ch_{i + 1:D5}");
                    aSb.AppendLine($"crop 0 0 {refW} {refH}");
                    aSb.AppendLine($"save c_ch_{i + 1:D5}");
                }
            }
            // Registration and seqapplyreg always use cog framing and lanczos4 here, whatever
            // framing the stack itself used, so the aligned masters are framed independently of
            // the request.
            aSb.AppendLine($"register {sequenceName} -2pass -interp=lanczos4");
            aSb.AppendLine($"seqapplyreg {sequenceName} -interp=lanczos4 -framing=cog");
            aSb.AppendLine("close");

            var alignScriptPath = Path.Combine(workDir, "channel_align.ssf");
            await File.WriteAllTextAsync(alignScriptPath, aSb.ToString());

            logger.LogInformation("Running cross-channel alignment: {Script}", alignScriptPath);
            await logWriter.AppendAsync("");
            await logWriter.AppendAsync("=========================");
            await logWriter.AppendAsync("  CHANNEL ALIGNMENT");
            await logWriter.AppendAsync("=========================");
            await logWriter.AppendAsync("");
            await RunSirilAsync(alignScriptPath, stack.Id, logWriter, ct);

            // Every channel must have its aligned file; a missing one is a hard failure.
            var notAligned = new List<string>();
            // The aligned file r_<sequence>_NNNNN for index i+1 replaces channels[i]'s original
            // under the same name. Channels already replaced stay replaced even if a later one is
            // missing and the method throws.
            for (int i = 0; i < channels.Count; i++)
            {
                var src = Path.Combine(alignDir, $"r_{sequenceName}_{i + 1:D5}.fit");
                if (!File.Exists(src))
                {
                    notAligned.Add(channels[i].Base);
                    continue;
                }
                File.Delete(channels[i].Original);
                File.Move(src, channels[i].Original);
            }
            if (notAligned.Count > 0)
            {
                var reason = LastSirilProblem(logWriter.Snapshot());
                throw new InvalidOperationException(
                    $"Every channel was stacked, but the masters could not be aligned to each other " +
                    $"({string.Join(", ", notAligned)} left unaligned" +
                    (reason is null ? "" : $": {reason}") + "). " +
                    "See the processing log's CHANNEL ALIGNMENT section.");
            }
        }

        // Re-enumerated so the list reflects the files now in resultDir after the aligned copies
        // replaced the originals.
        resultFiles = Directory
            .EnumerateFiles(resultDir, "*.fit")
            .Concat(Directory.EnumerateFiles(resultDir, "*.fits"))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (resultFiles.Count == 0)
            throw new InvalidOperationException(
                $"Siril completed but no result files were found in {resultDir}.\n\n" + logWriter.Snapshot());

        // Optional GraXpert background extraction on each master.
        if (request.GraxpertBackgroundExtraction)
        {
            await SendStage(stack.Id, "GraXpert background extraction");
            foreach (var masterPath in resultFiles)
            {
                await logWriter.AppendAsync(
                    $"--- GraXpert background extraction: {Path.GetFileName(masterPath)} ---");
                await graxpert.ExtractAsync(masterPath, line => logWriter.AppendAsync(line), ct);
            }
        }

        string outputFile;
        // One master is returned as-is. Several are zipped flat by file name only. Either path
        // lies under workDir, which the next run for this directory deletes first.
        if (resultFiles.Count == 1)
        {
            outputFile = resultFiles[0];
        }
        else
        {
            var zipPath = Path.Combine(workDir, "results.zip");
            using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var f in resultFiles)
                    zip.CreateEntryFromFile(f, Path.GetFileName(f));
            }
            logger.LogInformation("Packed {N} results into {Zip}", resultFiles.Count, zipPath);
            outputFile = zipPath;
        }

        return outputFile;
    }
}
