using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// The stacking run itself: calibration frames are fetched first, then every light entry is
/// calibrated against its dark and flat masters (phase 1), the calibrated lights are grouped per
/// filter under <c>filter_groups/{filter}</c>, registered and stacked into <c>results/{filter}.fit</c>
/// (phase 2).
/// </summary>
public partial class SirilProcessingService
{
    internal partial record EntryScriptInfo
    {
        private bool _isOsc;
        private SeededChannels.OscExtractionPlan _extraction = null!;
    }

    private static readonly TimeSpan CalibrationDownloadTimeout = TimeSpan.FromMinutes(30);

    /// <summary>Characters kept in a filter group's folder name; others become '_'.</summary>
    internal static string FilterGroupName(string filter)
    {
        var safe = Regex.Replace(filter.Trim(), "[^A-Za-z0-9_-]", "_");
        return safe.Length == 0 ? "None" : safe;
    }

    /// <summary>
    /// Per-filter statistics of a finished stack: input frames are the downloaded, approved lights of
    /// the filter's entries; registered frames come from the Siril log (all inputs when the log says
    /// nothing); integration is the exposure of the registered frames.
    /// </summary>
    public static List<FilterStackStats> ComputeFilterStats(string? log, IEnumerable<StackLightEntry> entries)
    {
        var registered = ParseRegistrationStats(log ?? string.Empty)
            .GroupBy(r => r.Filter, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.RegisteredFrames), StringComparer.OrdinalIgnoreCase);
        var result = new List<FilterStackStats>();
        foreach (var group in entries.Where(e => e.IsIncluded && e.LightBucket is not null)
                     .GroupBy(e => e.LightBucket.Filter, StringComparer.OrdinalIgnoreCase))
        {
            var exposures = group.SelectMany(e => LightFrames(e).Select(_ => e.LightBucket.ExposureSeconds)).ToList();
            int input = exposures.Count;
            int reg = registered.TryGetValue(FilterGroupName(group.Key), out var r) ? Math.Min(r, input) : input;
            double average = input > 0 ? exposures.Average() : 0;
            result.Add(new FilterStackStats(group.Key, input, reg, Math.Round(average * reg, 3)));
        }
        return result;
    }

    /// <summary>
    /// The last line of a Siril log that reports an error, failure or unknown command, without Siril's
    /// "log:"/"progress:" and timestamp prefixes, and without its closing "Script execution failed";
    /// Siril's "Error in line N" comes after the refused command's own reason, so both are told.
    /// Null when the log has none.
    /// </summary>
    internal static string? LastSirilProblem(string? log)
    {
        if (string.IsNullOrEmpty(log)) return null;
        var lines = log.Split('\n')
            .Select(l => Regex.Replace(l.Trim(), @"^((log|progress):\s*)?(\[\d{2}:\d{2}:\d{2}\]\s*)?", ""))
            .Where(l => !l.StartsWith("Script execution failed", StringComparison.OrdinalIgnoreCase))
            .ToList();
        bool IsProblem(string l) => Regex.IsMatch(l, "error|failed|unknown command", RegexOptions.IgnoreCase);
        var at = lines.FindLastIndex(IsProblem);
        if (at < 0) return null;
        return at > 0 && lines[at].StartsWith("Error in line", StringComparison.OrdinalIgnoreCase) && IsProblem(lines[at - 1])
            ? $"{lines[at - 1]} ({lines[at]})"
            : lines[at];
    }

    /// <summary>
    /// The extraction plan (Ha/OIII split) of a light bucket's one-shot-colour channel; null for mono
    /// channels and plain OSC, which yield no separate channels.
    /// </summary>
    public static SeededChannels.OscExtractionPlan? ExtractionForBucket(Guid? channelId) =>
        SeededChannels.ExtractionFor(SeededChannels.OscCodeFor(channelId));

    /// <summary>The stack's filter spelling for a result file named after a filter group.</summary>
    private static string ResolveDisplayFilter(string rawFilter, List<string> filters) =>
        filters.FirstOrDefault(f => string.Equals(FilterGroupName(f), rawFilter, StringComparison.OrdinalIgnoreCase))
        ?? rawFilter;

    /// <summary>Downloaded lights of an entry; approved entry photos when the entry lists any.</summary>
    private static List<Photo> LightFrames(StackLightEntry entry)
    {
        var approved = entry.EntryPhotos.Where(p => p.IsApproved).Select(p => p.PhotoId).ToHashSet();
        return entry.LightBucket.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded && !p.IsDeleted
                        && (entry.EntryPhotos.Count > 0 ? approved.Contains(p.Id) : p.IsApproved))
            .OrderBy(p => p.CapturedAt)
            .ToList();
    }

    /// <summary>
    /// Queues the download of every dark, flat and bias frame the stack uses that is not on disk yet
    /// and waits for them. Returns false after marking the stack Failed when a frame's download fails.
    /// </summary>
    private async Task<bool> EnsureCalibrationDownloadedAsync(IxvoRiaDbContext db, Stack stack, Guid stackId, StackLogWriter logWriter)
    {
        var bucketIds = stack.LightEntries.SelectMany(e => new[] { e.DarkBucketId, e.FlatBucketId })
            .Concat(stack.BiasAssignments.Select(a => a.BiasBucketId))
            .Where(id => id is not null).Select(id => id!.Value).Distinct().ToList();
        if (bucketIds.Count == 0) return true;

        var pending = await db.Photos
            .Where(p => p.PhotoBucketId != null && bucketIds.Contains(p.PhotoBucketId.Value)
                        && p.IsApproved && !p.IsDeleted && p.DownloadStatus != DownloadStatus.Downloaded)
            .Select(p => p.Id)
            .ToListAsync();
        if (pending.Count == 0) return true;

        stack.ProcessingStatus = "Downloading";
        await db.SaveChangesAsync();
        await _hubContext.Clients.Group("all").SendAsync("StackProcessingUpdated", new StackProcessingUpdatedEvent(stackId, "Downloading"));
        await logWriter.AppendAsync($"Downloading {pending.Count} calibration frame(s)…");
        foreach (var id in pending) _downloadService.Enqueue(id);

        var deadline = DateTimeOffset.UtcNow + CalibrationDownloadTimeout;
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            var states = await db.Photos.AsNoTracking()
                .Where(p => pending.Contains(p.Id))
                .Select(p => new { p.DownloadStatus, p.FileName, p.ErrorMessage })
                .ToListAsync();
            var failed = states.FirstOrDefault(s => s.DownloadStatus == DownloadStatus.Failed);
            if (failed is not null || DateTimeOffset.UtcNow > deadline)
            {
                stack.ProcessingStatus = "Failed";
                stack.ProcessingCompletedAt = DateTimeOffset.UtcNow;
                stack.ProcessingError = failed is not null
                    ? $"Calibration frame {failed.FileName} could not be downloaded: {failed.ErrorMessage}"
                    : "Calibration frames did not finish downloading; is the telescope online?";
                await db.SaveChangesAsync();
                await _hubContext.Clients.Group("all").SendAsync("StackProcessingUpdated", new StackProcessingUpdatedEvent(stackId, "Failed"));
                return false;
            }
            if (states.All(s => s.DownloadStatus == DownloadStatus.Downloaded)) break;
        }

        await logWriter.AppendAsync("Calibration frames downloaded.");
        stack.ProcessingStatus = "Running";
        await db.SaveChangesAsync();
        await _hubContext.Clients.Group("all").SendAsync("StackProcessingUpdated", new StackProcessingUpdatedEvent(stackId, "Running"));
        return true;
    }

    /// <summary>
    /// Calibrates, registers and stacks the stack's lights per filter inside <paramref name="workDir"/>.
    /// Returns the single result FITS, or <c>results.zip</c> when there are several filters.
    /// </summary>
    private async Task<string> RunAsync(IxvoRiaDbContext db, Stack stack, string workDir, ProcessStackRequest request,
        StackLogWriter logWriter, CancellationToken ct)
    {
        if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true);
        var entriesDir = Path.Combine(workDir, "entries");
        var groupsDir = Path.Combine(workDir, "filter_groups");
        var resultsDir = Path.Combine(workDir, "results");
        Directory.CreateDirectory(resultsDir);

        // Phase 1: calibrate each entry's lights with its masters.
        await SendStage(stack.Id, stack, db, "Calibrating");
        var calib = new StringBuilder();
        calib.AppendLine("requires 0.99.8");
        calib.AppendLine("setext fit");
        var calibrated = new List<(string Filter, string Dir, int Count)>();
        int index = 0;
        foreach (var entry in stack.LightEntries.Where(e => e.IsIncluded))
        {
            var lights = LightFrames(entry);
            if (lights.Count == 0) continue;
            var entryDir = Path.Combine(entriesDir, (++index).ToString(CultureInfo.InvariantCulture));
            var processDir = Path.Combine(entryDir, "process");
            Directory.CreateDirectory(processDir);
            int n = 0;
            foreach (var photo in lights)
            {
                var src = _pathResolver.ToAbsolute(photo.LocalPath);
                if (src is null || !File.Exists(src) || new FileInfo(src).Length == 0) continue;
                FileLinker.LinkOrCopy(Path.Combine(entryDir, $"light_{++n:D5}.fit"), src);
            }
            if (n == 0) continue;

            var inlineDir = Path.Combine(workDir, "masters");
            var dark = entry.DarkBucket is null ? null : await _masterGenerator.ResolveOrInlineGenerateAsync(db, entry.DarkBucket, inlineDir, stack.Id, ct);
            var flat = entry.FlatBucket is null ? null : await _masterGenerator.ResolveOrInlineGenerateAsync(db, entry.FlatBucket, inlineDir, stack.Id, ct);

            calib.AppendLine($"cd {SirilScript.Quote(entryDir)}");
            calib.AppendLine($"convert light {SirilScript.QuoteOption("-out=", processDir)}");
            calib.AppendLine($"cd {SirilScript.Quote(processDir)}");
            var line = new StringBuilder("calibrate light_");
            if (dark is not null) line.Append(' ').Append(SirilScript.QuoteOption("-dark=", dark));
            if (flat is not null) line.Append(' ').Append(SirilScript.QuoteOption("-flat=", flat));
            if (entry.LightBucket.IsOsc) line.Append(" -cfa -equalize_cfa -debayer");
            calib.AppendLine(line.ToString());
            calibrated.Add((entry.LightBucket.Filter, processDir, n));
        }
        if (calibrated.Count == 0)
            throw new InvalidOperationException("No included entry has downloaded light frames to stack.");

        var calibScript = calib.ToString();
        await WriteCombinedScriptAsync(workDir, calibScript, "");
        await RunScriptAsync(Path.Combine(workDir, "calibrate.ssf"), calibScript, logWriter, ct);

        // Phase 2: one filter group per filter, registered and stacked.
        await SendStage(stack.Id, stack, db, "Stacking");
        var stackScript = new StringBuilder();
        stackScript.AppendLine("requires 0.99.8");
        stackScript.AppendLine("setext fit");
        foreach (var group in calibrated.GroupBy(c => FilterGroupName(c.Filter), StringComparer.OrdinalIgnoreCase))
        {
            var groupDir = Path.Combine(groupsDir, group.Key);
            Directory.CreateDirectory(groupDir);
            int n = 0;
            foreach (var (_, dir, _) in group)
                foreach (var frame in Directory.EnumerateFiles(dir, "pp_light_*.fit").Order())
                    FileLinker.LinkOrCopy(Path.Combine(groupDir, $"in_{++n:D5}.fit"), frame);
            if (n == 0) continue;

            var output = SirilScript.QuoteOption("-out=", Path.Combine(resultsDir, group.Key));
            stackScript.AppendLine($"cd {SirilScript.Quote(groupDir)}");
            // The inputs are named in_*, so the converted frame_ sequence never overwrites them.
            stackScript.AppendLine("convert frame");
            if (n == 1)
            {
                stackScript.AppendLine("load frame_00001");
                stackScript.AppendLine($"save {SirilScript.Quote(Path.Combine(resultsDir, group.Key))}");
                continue;
            }
            stackScript.AppendLine(RegisterCommand(request));
            stackScript.AppendLine($"seqapplyreg frame_ -framing={FramingOf(request)}{(request.RegisterNoClamp ? " -noclamp" : "")}");
            stackScript.AppendLine($"stack r_frame_ {StackArguments(request)} {output}");
        }
        var stackText = stackScript.ToString();
        await WriteCombinedScriptAsync(workDir, calibScript, stackText);
        // The combined stack.ssf is the script a user downloads; phase 2 runs from a file of its own.
        await RunScriptAsync(Path.Combine(workDir, "register_stack.ssf"), stackText, logWriter, ct);

        var results = Directory.EnumerateFiles(resultsDir, "*.fit").Concat(Directory.EnumerateFiles(resultsDir, "*.fits")).ToList();
        if (results.Count == 0)
            throw new InvalidOperationException($"Siril produced no stacked result{(LastSirilProblem(logWriter.Snapshot()) is { } problem ? ": " + problem : "")}; see the processing log.");

        if (request.GraxpertBackgroundExtraction && _graxpert is not null)
        {
            await SendStage(stack.Id, stack, db, "Background extraction");
            foreach (var result in results)
                await _graxpert.ExtractAsync(result, logWriter.AppendAsync, ct);
        }

        stack.EdgeCropping = request.EdgeCropping;
        if (results.Count == 1) return results[0];
        var zip = Path.Combine(workDir, "results.zip");
        if (File.Exists(zip)) File.Delete(zip);
        ZipFile.CreateFromDirectory(resultsDir, zip);
        return zip;
    }

    /// <summary>The framings Siril's <c>seqapplyreg -framing=</c> accepts for the edge cropping.</summary>
    private static readonly string[] Framings = ["current", "min", "max", "cog"];

    /// <summary>
    /// Checks the mosaic options of a stack request: the edge cropping must be a Siril framing, the
    /// feather width not negative, and feathering and overlap normalisation need the "max" framing
    /// that keeps the whole mosaic. Returns the problem, or null when the options are usable.
    /// </summary>
    public static string? ValidateMosaicOptions(ProcessStackRequest request)
    {
        var framing = (request.EdgeCropping ?? "").Trim().ToLowerInvariant();
        if (!Framings.Contains(framing))
            return $"Unknown edge cropping '{request.EdgeCropping}'; use current, min, max or cog.";
        if (request.FeatherPixels < 0)
            return "The feather width cannot be negative.";
        if ((request.FeatherPixels > 0 || request.OverlapNormalization) && framing != "max")
            return "Feathering and overlap normalisation only apply to a mosaic kept whole (edge cropping 'max').";
        return null;
    }

    private static string RegisterCommand(ProcessStackRequest request)
    {
        // Two passes: the transforms are computed first and applied by seqapplyreg with the framing.
        var sb = new StringBuilder("register frame_ -2pass");
        if (request.RegisterMinPairs is { } pairs) sb.Append(" -minpairs=").Append(pairs.ToString(CultureInfo.InvariantCulture));
        if (request.RegisterMaxStars is { } stars) sb.Append(" -maxstars=").Append(stars.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(request.RegisterTransform)) sb.Append(" -transf=").Append(request.RegisterTransform.Trim());
        return sb.ToString();
    }

    private static string FramingOf(ProcessStackRequest request) =>
        Framings.Contains((request.EdgeCropping ?? "").Trim().ToLowerInvariant()) ? request.EdgeCropping!.Trim().ToLowerInvariant() : "cog";

    /// <summary>Siril <c>stack</c> arguments: sum/min/max plain, median with normalisation, otherwise sigma rejection.</summary>
    internal static string StackArguments(ProcessStackRequest request)
    {
        var method = (request.StackingMethod ?? "rej").Trim().ToLowerInvariant();
        if (method is "sum" or "min" or "max") return method;
        var norm = string.IsNullOrWhiteSpace(request.Normalization) || request.Normalization.Equals("none", StringComparison.OrdinalIgnoreCase)
            ? "-nonorm"
            : "-norm=" + request.Normalization.Trim().ToLowerInvariant();
        var extras = (request.OverlapNormalization ? " -overlap_norm" : "")
                     + (request.FeatherPixels > 0 ? $" -feather={request.FeatherPixels.ToString(CultureInfo.InvariantCulture)}" : "");
        if (method is "med" or "median") return $"med {norm}{extras}";
        return string.Create(CultureInfo.InvariantCulture, $"rej {request.SigmaLow} {request.SigmaHigh} {norm} -output_norm{extras}");
    }

    /// <summary>Writes and runs one Siril script, streaming its output into the stack log.</summary>
    private async Task RunScriptAsync(string scriptPath, string script, StackLogWriter logWriter, CancellationToken ct)
    {
        await File.WriteAllTextAsync(scriptPath, script, ct);
        var exe = _provisioner.SirilCliPath ?? _settings.SirilPath;
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-s");
        psi.ArgumentList.Add(scriptPath);
        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) logWriter.Append(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) logWriter.Append(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(Math.Max(1, _settings.SirilTimeoutMinutes)));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            if (ct.IsCancellationRequested) throw;
            throw new InvalidOperationException($"Siril did not finish within {_settings.SirilTimeoutMinutes} minutes.");
        }
        // siril-cli exits 1 when the script fails: Siril's own reason is the run's error.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Siril refused the script: {LastSirilProblem(logWriter.Snapshot()) ?? $"siril-cli exited with code {process.ExitCode}"}; see the processing log.");
    }
}
