/*
 * Builds calibration master frames (dark, flat, bias) by running siril-cli over a bucket's
 * approved, downloaded frames. GenerateMasterAsync writes the cached master to
 * {BasePath}/masters/{bucketId}.fit and stores its path and counts on the bucket.
 * ResolveOrInlineGenerateAsync reuses that cache when it is fresh and on disk, and otherwise
 * builds an uncached master in a caller-supplied directory. Flat buckets are bias-calibrated with
 * their session's default bias bucket, whose master is reused or built first. Every build goes
 * through BuildAndRunAsync, which links frames into a scratch directory, writes a Siril script and
 * runs siril-cli through RunSirilAsync. Each output line is pushed to the SignalR group "all".
 */
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Text;

namespace IxvoRia.Api.Services;

public class MasterGenerationService
{
    private readonly AppSettings _settings;
    private readonly ToolProvisioner _provisioner;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ILogger<MasterGenerationService> _logger;

    public MasterGenerationService(
        IServiceScopeFactory scopeFactory,
        IOptions<AppSettings> settings,
        ToolProvisioner provisioner,
        IHubContext<IxvoRiaHub> hubContext,
        IStoragePathResolver pathResolver,
        ILogger<MasterGenerationService> logger)
    {
        _settings = settings.Value;
        _provisioner = provisioner;
        _hubContext = hubContext;
        _pathResolver = pathResolver;
        _logger = logger;
    }

    /// <summary>
    /// Loads the bucket with its photos and session, accepts only Dark, Flat or Bias types, and
    /// persists the result on the bucket. A missing bucket, a wrong type, no usable frames or a
    /// siril-cli failure all surface as exceptions to the caller.
    /// </summary>
    public async Task<MasterInfo> GenerateMasterAsync(
        IxvoRiaDbContext db,
        Guid bucketId,
        CancellationToken ct = default)
    {
        var bucket = await LoadBucketAsync(db, bucketId, ct)
            ?? throw new InvalidOperationException($"Bucket {bucketId} not found.");
        if (!IsCalibrationType(bucket.PhotoType))
            throw new InvalidOperationException($"Bucket {bucketId} is not a calibration bucket (type: {bucket.PhotoType}).");

        await GenerateForBucketAsync(db, bucket, persistToCache: true, uiBucketId: bucketId, ct);

        return MasterInfoMapper.Map(bucket, _pathResolver)
            ?? throw new InvalidOperationException("Master generation succeeded but no master info could be mapped.");
    }

    /// <summary>
    /// Canonical "give me the master for this bucket" entry point. Used by stacking
    /// when the stack's bucket is a calibration bucket. If the bucket's cached master
    /// is fresh and still on disk it is returned; otherwise the master is generated
    /// to a caller-owned inline path (typically {BasePath}/stacks/{stackId}.inline/).
    /// Returns null when there are no approved, downloaded frames.
    /// </summary>
    public async Task<string?> ResolveOrInlineGenerateAsync(
        IxvoRiaDbContext db,
        PhotoBucket bucket,
        string inlineDir,
        Guid stackId,
        CancellationToken ct = default)
    {
        // Navigations are loaded only when absent. Session is needed because a flat's bias bucket
        // comes from Session.DefaultBiasBucketId, and Photos supplies the frames to filter.
        if (bucket.Session == null)
            await db.Entry(bucket).Reference(b => b.Session).LoadAsync(ct);
        if (bucket.Photos == null || bucket.Photos.Count == 0)
            await db.Entry(bucket).Collection(b => b.Photos).LoadAsync(ct);

        // Prefer the cached master when it's fresh and still on disk.
        var cached = MasterInfoMapper.Map(bucket, _pathResolver);
        // Only a mapping that is not stale and whose file still exists is reused. Otherwise
        // generation falls through to the inline path, and nothing here updates the bucket's
        // cached fields.
        if (cached is { IsStale: false })
        {
            var cachedAbs = _pathResolver.ToAbsolute(bucket.MasterPath);
            if (cachedAbs != null && File.Exists(cachedAbs))
            {
                return cachedAbs;
            }
        }

        // The filter matches the one in GenerateForBucketAsync. Here an empty result returns null
        // instead of throwing, so the caller decides how to proceed without a master.
        var approved = bucket.Photos?
            .Where(p => p.IsApproved
                     && p.DownloadStatus == DownloadStatus.Downloaded
                     && !string.IsNullOrEmpty(p.LocalPath))
            .ToList() ?? new List<Photo>();

        if (approved.Count == 0)
        {
            _logger.LogWarning(
                "Inline master generation skipped for bucket {BucketId}: no approved+downloaded frames",
                bucket.Id);
            return null;
        }

        string? biasMasterAbsPath = null;
        // For flats, ResolveSessionBiasMasterAsync calls back into this method with the bias
        // bucket. The recursion goes one more level only if that bucket is itself a Flat.
        if (bucket.PhotoType == PhotoType.Flat)
            biasMasterAbsPath = await ResolveSessionBiasMasterAsync(db, bucket, inlineDir, stackId, ct);

        // For example, with inlineDir {BasePath}/stacks/{stackId}.inline, the flat lands at
        // .../{flatId}.fit and an inline bias at .../{biasId}.fit in the same directory, kept
        // apart by bucket id.
        var outputAbsPath = Path.Combine(inlineDir, $"{bucket.Id}.fit");
        var tempDir = Path.Combine(inlineDir, $"_tmp_{bucket.Id}");
        if (Directory.Exists(tempDir))
        {
            Directory.Delete(tempDir, recursive: true);
        }

        await SendStackLog(stackId, $"Generating inline {bucket.PhotoType} master for bucket {bucket.Id} ({approved.Count} frames)...");

        // Progress lines for inline builds go to StackProcessingLog, keyed by stackId rather than
        // bucket id.
        await BuildAndRunAsync(bucket, approved, tempDir, outputAbsPath, biasMasterAbsPath,
            useMultiplicativeNorm: bucket.PhotoType == PhotoType.Flat,
            progressChannel: "StackProcessingLog",
            progressCorrelationId: stackId,
            ct: ct);

        // Only the scratch tmp is cleaned up on success; on failure it is left in place.
        if (Directory.Exists(tempDir))
        {
            // A failed cleanup is only logged, and the output path is still returned.
            try { Directory.Delete(tempDir, recursive: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to clean inline tmp dir {Dir}", tempDir); }
        }

        return outputAbsPath;
    }

    private async Task GenerateForBucketAsync(
        IxvoRiaDbContext db,
        PhotoBucket bucket,
        bool persistToCache,
        Guid uiBucketId,
        CancellationToken ct)
    {
        // Photos is expected to be loaded here; GenerateMasterAsync gets the bucket from
        // LoadBucketAsync, which includes Photos.
        var approved = bucket.Photos
            .Where(p => p.IsApproved && p.DownloadStatus == DownloadStatus.Downloaded && !string.IsNullOrEmpty(p.LocalPath))
            .ToList();

        if (approved.Count == 0)
            throw new InvalidOperationException(
                $"Cannot generate master for bucket {bucket.Id}: no approved, downloaded frames.");

        var mastersDir = Path.Combine(_pathResolver.BasePath, "masters");
        Directory.CreateDirectory(mastersDir);

        // The relative path is what gets stored on the bucket, and the resolver turns it into the
        // absolute target. This is the same masters directory that MasterFileWipeStartupService
        // clears.
        var masterRelPath = Path.Combine("masters", $"{bucket.Id}.fit");
        var masterAbsPath = _pathResolver.ToAbsolute(masterRelPath)!;

        var tempDir = Path.Combine(mastersDir, $"_tmp_{bucket.Id}");
        // The bias scratch directory holds any bias master built for this flat. That master is
        // deleted with the directory after the flat is stacked, so it is never cached.
        var biasTempDir = Path.Combine(mastersDir, $"_tmp_{bucket.Id}_bias");
        if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
        if (Directory.Exists(biasTempDir)) Directory.Delete(biasTempDir, recursive: true);

        string? biasMasterAbsPath = null;
        Guid? biasBucketId = null;
        // biasBucketId records which bias bucket calibrated the master. It is reset to null on
        // each fallback to a raw, uncalibrated flat.
        if (bucket.PhotoType == PhotoType.Flat &&
            bucket.Session?.DefaultBiasBucketId is { } biasId)
        {
            biasBucketId = biasId;
            var biasBucket = await LoadBucketAsync(db, biasId, ct);
            if (biasBucket == null)
            {
                _logger.LogWarning(
                    "Flat bucket {FlatId} references missing bias bucket {BiasId}; generating raw master.",
                    bucket.Id, biasId);
                biasBucketId = null;
            }
            else
            {
                var biasInfo = MasterInfoMapper.Map(biasBucket, _pathResolver);
                // A fresh cached bias master that still exists on disk is used directly.
                if (biasInfo is { IsStale: false })
                {
                    var biasAbsExisting = _pathResolver.ToAbsolute(biasBucket.MasterPath);
                    if (biasAbsExisting != null && File.Exists(biasAbsExisting))
                        biasMasterAbsPath = biasAbsExisting;
                }

                // Otherwise a bias master is built from the bias bucket's own approved frames,
                // without calibration or normalization. Its progress is reported under the flat's
                // uiBucketId, and the bias bucket's cached fields are not updated.
                if (biasMasterAbsPath == null)
                {
                    var biasPhotos = biasBucket.Photos
                        .Where(p => p.IsApproved && p.DownloadStatus == DownloadStatus.Downloaded && !string.IsNullOrEmpty(p.LocalPath))
                        .ToList();

                    if (biasPhotos.Count == 0)
                    {
                        _logger.LogWarning(
                            "Bias bucket {BiasId} has no approved frames; flat master will be raw.",
                            biasId);
                        biasBucketId = null;
                    }
                    else
                    {
                        var biasOutputPath = Path.Combine(biasTempDir, $"bias_{biasId}.fit");

                        await SendMasterLog(uiBucketId, $"Bias master for '{DescribeBucket(biasBucket)}' is missing or stale — generating inline ({biasPhotos.Count} frames)...");

                        await BuildAndRunAsync(biasBucket, biasPhotos, biasTempDir, biasOutputPath,
                            biasCalibMasterAbsPath: null, useMultiplicativeNorm: false,
                            progressChannel: "MasterGenerationLog",
                            progressCorrelationId: uiBucketId,
                            ct: ct);

                        biasMasterAbsPath = biasOutputPath;
                    }
                }
            }
        }

        await SendMasterLog(uiBucketId, $"Generating {bucket.PhotoType} master for '{DescribeBucket(bucket)}' ({approved.Count} frames)...");

        try
        {
            // If this build throws, the bucket fields below are not written, so the previous
            // cached master stays recorded.
            await BuildAndRunAsync(bucket, approved, tempDir, masterAbsPath, biasMasterAbsPath,
                useMultiplicativeNorm: bucket.PhotoType == PhotoType.Flat,
                progressChannel: "MasterGenerationLog",
                progressCorrelationId: uiBucketId,
                ct: ct);

            if (persistToCache)
            {
                bucket.MasterPath = masterRelPath;  // relative — stored for portability
                bucket.MasterPhotoCount = approved.Count;
                // IsMasterBiasCalibrated is true only when a bias master path was actually passed
                // to the build.
                bucket.IsMasterBiasCalibrated = biasMasterAbsPath != null;
                bucket.MasterBiasBucketId = biasBucketId;
                await db.SaveChangesAsync(ct);
            }
            // Scratch directories are removed only after a successful build and save. The catch
            // below leaves them in place.
            CleanupDir(tempDir);
            CleanupDir(biasTempDir);

            await SendMasterLog(uiBucketId, $"Master generated: {masterRelPath}");

            _logger.LogInformation(
                "Generated {Type} master for bucket {BucketId} ({Count} frames, biasCalibrated={BiasCal})",
                bucket.PhotoType, bucket.Id, approved.Count, biasMasterAbsPath != null);
        }
        catch
        {
            _logger.LogWarning("Keeping master tmp dir(s) for inspection: {Dir}", tempDir);
            throw;
        }
    }

    private async Task<string?> ResolveSessionBiasMasterAsync(
        IxvoRiaDbContext db,
        PhotoBucket flatBucket,
        string inlineDir,
        Guid stackId,
        CancellationToken ct)
    {
        // Returns null when the flat has no loaded session or the session names no default bias
        // bucket, so the flat is stacked raw.
        if (flatBucket.Session?.DefaultBiasBucketId is not { } biasId)
            return null;

        var biasBucket = await LoadBucketAsync(db, biasId, ct);
        if (biasBucket == null)
        {
            _logger.LogWarning(
                "Flat bucket {FlatId} references missing bias bucket {BiasId}; inline master will be raw.",
                flatBucket.Id, biasId);
            return null;
        }

        // The result is either the bias bucket's fresh cached master or an inline one at
        // {inlineDir}/{biasId}.fit, or null when it has no usable frames.
        return await ResolveOrInlineGenerateAsync(db, biasBucket, inlineDir, stackId, ct);
    }

    /// <summary>
    /// Shared generation pipeline. Caller picks the output path and the temp scratch dir;
    /// this method handles frame linking, Siril script build, siril-cli run, and output
    /// location. The rename-Siril-may-have-written-{stem}.fits fallback (see the comment
    /// below) applies to both cached and inline callers.
    /// </summary>
    private async Task BuildAndRunAsync(
        PhotoBucket bucket,
        List<Photo> photos,
        string tempDir,
        string outputAbsPath,
        string? biasCalibMasterAbsPath,
        bool useMultiplicativeNorm,
        string progressChannel,    // "MasterGenerationLog" or "StackProcessingLog"
        Guid progressCorrelationId, // bucket id or stack id
        CancellationToken ct)
    {
        // The scratch directory is recreated empty because LinkPhotosForStack skips targets that
        // already exist. Frames left from an earlier run would otherwise be stacked in place of
        // the current ones.
        if (Directory.Exists(tempDir))
            Directory.Delete(tempDir, recursive: true);
        Directory.CreateDirectory(tempDir);

        LinkPhotosForStack(photos, tempDir);

        var processDir = Path.Combine(tempDir, "process");
        Directory.CreateDirectory(processDir);

        // Siril receives the output path without its extension. For example, .../masters/abc.fit
        // gives the stem .../masters/abc.
        var convertedStem = (outputAbsPath.EndsWith(".fit")
            ? outputAbsPath[..^4]
            : outputAbsPath);

        // The script converts the linked frames into a "cal" sequence inside process/. With a bias
        // it runs calibrate and stacks the pp_cal_ frames; otherwise it stacks cal_ directly.
        // Stacking uses rejection with thresholds 3 and 3.
        var script = new StringBuilder();
        script.AppendLine("requires 0.99.8");
        script.AppendLine("setext fit");
        script.AppendLine();
        script.AppendLine($"cd {SirilScript.Quote(tempDir)}");
        script.AppendLine($"convert cal {SirilScript.QuoteOption("-out=", processDir)}");
        script.AppendLine($"cd {SirilScript.Quote(processDir)}");

        string stackInputPrefix;
        if (biasCalibMasterAbsPath != null)
        {
            script.AppendLine($"calibrate cal_ {SirilScript.QuoteOption("-bias=", biasCalibMasterAbsPath)}");
            stackInputPrefix = "pp_cal_";
        }
        else
        {
            stackInputPrefix = "cal_";
        }

        // Flats are normalized multiplicatively; darks and bias frames are stacked with no
        // normalization.
        var normFlag = useMultiplicativeNorm ? " -norm=mul" : " -nonorm";
        script.AppendLine($"stack {stackInputPrefix} rej 3 3{normFlag} {SirilScript.QuoteOption("-out=", convertedStem)}");

        var scriptPath = Path.Combine(tempDir, "master.ssf");
        var scriptContent = script.ToString();
        await File.WriteAllTextAsync(scriptPath, scriptContent, ct);

        _logger.LogInformation("Master script for bucket {BucketId}:\n{Script}", bucket.Id, scriptContent);

        // RunSirilAsync throws on exit codes above 1. Its captured output is used below only in
        // the missing-file error.
        var output = await RunSirilAsync(scriptPath, progressChannel, progressCorrelationId, ct);

        // We pass a stem with no extension to stack; with setext fit the result is
        // expected at {stem}.fit. If siril writes {stem}.fits or {stem}.fts instead,
        // rename it to the expected output path.
        if (!File.Exists(outputAbsPath))
        {
            // For example, when .../abc.fit is absent but .../abc.fits exists, the .fits file is
            // moved to .../abc.fit and the .fts check is skipped.
            var suffixlessStem = outputAbsPath.EndsWith(".fit", StringComparison.OrdinalIgnoreCase)
                ? outputAbsPath[..^4]
                : outputAbsPath;
            foreach (var ext in new[] { ".fits", ".fts" })
            {
                var alt = suffixlessStem + ext;
                if (File.Exists(alt))
                {
                    File.Move(alt, outputAbsPath);
                    break;
                }
            }
        }

        // This final existence check catches a siril-cli run that exits with 0 or 1 yet writes no
        // stacked file.
        if (!File.Exists(outputAbsPath))
            throw new InvalidOperationException(
                $"Siril did not produce master at {outputAbsPath}. Script: {scriptPath}\nSiril output:\n{output}");
    }

    private static bool IsCalibrationType(PhotoType type) =>
        type is PhotoType.Dark or PhotoType.Flat or PhotoType.Bias;

    /// <summary>
    /// Returns null when no bucket has the id. Photos and Session are included because generation
    /// and bias lookup read both.
    /// </summary>
    private static Task<PhotoBucket?> LoadBucketAsync(IxvoRiaDbContext db, Guid id, CancellationToken ct) =>
        db.PhotoBuckets
            .Include(b => b.Photos)
            .Include(b => b.Session)
            .FirstOrDefaultAsync(b => b.Id == id, ct);

    /// <summary>
    /// Builds the human-readable label used in progress messages, such as "Flat · {Filter} · 2s".
    /// </summary>
    private static string DescribeBucket(PhotoBucket b) =>
        $"{b.PhotoType} · {b.Filter} · {b.ExposureSeconds}s";

    private void CleanupDir(string dir)
    {
        if (!Directory.Exists(dir)) return;
        try { Directory.Delete(dir, recursive: true); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to clean tmp dir {Dir}", dir); }
    }

    /// <summary>
    /// Links or copies each usable frame as frame_00001, frame_00002 and so on, so the names form
    /// one numbered sequence for Siril's convert.
    /// </summary>
    private void LinkPhotosForStack(IEnumerable<Photo> photos, string dir)
    {
        var frameNum = 1;
        foreach (var p in photos)
        {
            var srcAbs = _pathResolver.ToAbsolute(p.LocalPath);
            // A path the resolver cannot make absolute is skipped without a log entry and does not
            // use up a frame number.
            if (srcAbs == null) continue;
            var fi = new FileInfo(srcAbs);
            if (!fi.Exists || fi.Length == 0)
            {
                // A zero-byte frame (left behind if a download was killed mid-write) breaks
                // siril-cli with a fatal error. Skip it here so a master still forms from
                // the remaining good frames.
                _logger.LogWarning("Skipping {FileName}: local file is missing or empty at {Path}", p.FileName, srcAbs);
                continue;
            }
            var ext = Path.GetExtension(srcAbs).ToLowerInvariant();
            // Any other extension is renamed to .fit, and case is folded, so a source ending .FTS
            // becomes frame_NNNNN.fit.
            if (ext is not (".fit" or ".fits")) ext = ".fit";

            var target = Path.Combine(dir, $"frame_{frameNum:D5}{ext}");
            if (!File.Exists(target))
                FileLinker.LinkOrCopy(target, srcAbs);
            frameNum++;
        }
    }

    private async Task<string> RunSirilAsync(
        string scriptPath,
        string progressChannel,
        Guid progressCorrelationId,
        CancellationToken ct)
    {
        var output = new StringBuilder();
        // On a Raspberry Pi that has xvfb-run, siril-cli runs under a virtual X server with a
        // 1x1x8 screen. The siril path comes from the provisioner first and falls back to
        // AppSettings.SirilPath.
        var isPi = RuntimeEnvironment.IsRaspberryPi && File.Exists("/usr/bin/xvfb-run");

        var psi = new ProcessStartInfo
        {
            FileName = isPi ? "xvfb-run" : (_provisioner.SirilCliPath ?? _settings.SirilPath),
            Arguments = isPi
                ? $"--auto-servernum --server-args=\"-screen 0 1x1x8\" {_provisioner.SirilCliPath ?? _settings.SirilPath} -s \"{scriptPath}\""
                : $"-s \"{scriptPath}\"",
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true
        };

        using var process = new Process { StartInfo = psi };

        // Each stdout and stderr line is kept for the error text and pushed to clients without
        // being awaited, so a slow or failed push does not hold up reading the process output.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            output.AppendLine(e.Data);
            _ = PushProgressAsync(progressChannel, progressCorrelationId, e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            output.AppendLine(e.Data);
            _ = PushProgressAsync(progressChannel, progressCorrelationId, e.Data);
        };

        process.Start();
        // Asynchronous reads start right after Start, so neither redirected pipe fills up and
        // stalls siril-cli.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Cancellation stops the wait, kills the siril-cli process tree, and throws.
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed because on the Pi the direct child is xvfb-run, not
            // siril-cli. A failed kill is logged, and the original cancellation is rethrown.
            try { process.Kill(entireProcessTree: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to kill siril-cli process for {Script}", scriptPath); }
            throw;
        }

        // siril-cli exit code 0/1 treated as success; anything above fails.
        if (process.ExitCode > 1)
            throw new InvalidOperationException($"siril-cli exited with code {process.ExitCode}.\n\n{output}");

        return output.ToString();
    }

    /// <summary>
    /// Any channel name other than "MasterGenerationLog" is sent as StackProcessingLog.
    /// </summary>
    private Task PushProgressAsync(string channel, Guid correlationId, string line) =>
        channel switch
        {
            "MasterGenerationLog" => _hubContext.Clients.Group("all")
                .SendAsync("MasterGenerationLog", new MasterGenerationLogEvent(correlationId, line), default),
            _ => _hubContext.Clients.Group("all")
                .SendAsync("StackProcessingLog", new StackProcessingLogEvent(correlationId, line, -1), default)
        };

    /// <summary>
    /// Sends status lines that this service writes itself, as opposed to siril-cli output, to every
    /// client in the "all" group.
    /// </summary>
    private Task SendMasterLog(Guid bucketId, string line) =>
        _hubContext.Clients.Group("all")
            .SendAsync("MasterGenerationLog", new MasterGenerationLogEvent(bucketId, line), default);

    private Task SendStackLog(Guid stackId, string line) =>
        _hubContext.Clients.Group("all")
            .SendAsync("StackProcessingLog", new StackProcessingLogEvent(stackId, line, -1), default);
}
