using System.IO.Pipelines;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.Extensions.Options;
using IxvoRia.Api.Services.Projects;

namespace IxvoRia.Api.Services;

public class FileDownloadService : BackgroundService, IFileDownloadService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISmbConnectionManager _smb;
    private readonly ISmbConnectionPool _smbPool;
    private readonly ITelescopeDriverRegistry _driverRegistry;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly AppSettings _settings;
    private readonly IStoragePathResolver _pathResolver;
    private readonly IChannelCatalog _channelCatalog;
    private readonly ILogger<FileDownloadService> _logger;
    private readonly ProjectFrameAssessmentCoordinator? _projectAssessments;
    private readonly ILiveStackNotifier? _liveStack;
    private readonly System.Threading.Channels.Channel<Guid> _queue;

    private const int MaxRetries = 3;
    private const int RetryDelaySeconds = 5;

    /// <summary>
    /// Prefix marking a download that is parked waiting for the controller to become reachable.
    /// It is stored as the photo's <c>ErrorMessage</c> on a <c>Queued</c> photo — a marker that
    /// distinguishes "parked" from "nothing attempted yet".
    /// </summary>
    public const string WaitingForControllerPrefix = "Waiting for the controller: ";

    public FileDownloadService(
        IServiceScopeFactory scopeFactory,
        ISmbConnectionManager smbManager,
        ISmbConnectionPool smbPool,
        ITelescopeDriverRegistry driverRegistry,
        IHubContext<IxvoRiaHub> hubContext,
        IOptions<AppSettings> settings,
        IStoragePathResolver pathResolver,
        IChannelCatalog channelCatalog,
        ILogger<FileDownloadService> logger,
        ProjectFrameAssessmentCoordinator? projectAssessments = null,
        ILiveStackNotifier? liveStack = null)
    {
        _scopeFactory = scopeFactory;
        _smb = smbManager;
        _smbPool = smbPool;
        _driverRegistry = driverRegistry;
        _hubContext = hubContext;
        _settings = settings.Value;
        _pathResolver = pathResolver;
        _channelCatalog = channelCatalog;
        _logger = logger;
        _projectAssessments = projectAssessments;
        _liveStack = liveStack;

        // Sequential: single reader processes one at a time
        _queue = System.Threading.Channels.Channel.CreateUnbounded<Guid>(new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });
    }

    public void Enqueue(Guid photoId)
    {
        _queue.Writer.TryWrite(photoId);
    }

    /// <summary>
    /// Start: process queue one at a time.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("File download service started (sequential mode)");

        // Reset any photos stuck in Downloading from a previous crash/shutdown,
        // and re-enqueue any Queued photos that were persisted to DB but lost from in-memory channel
        await ResetAndResumeInterruptedDownloadsAsync();

        await foreach (var photoId in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            await DownloadWithRetryAsync(photoId, stoppingToken);
        }
    }

    private async Task ResetAndResumeInterruptedDownloadsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Reset photos stuck in Downloading (app crashed or was shut down mid-download)
        var interrupted = await db.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloading ||
                        (p.DownloadStatus == DownloadStatus.Failed && p.ErrorMessage != null && p.ErrorMessage.Contains("canceled")))
            .ToListAsync();

        foreach (var p in interrupted)
        {
            p.DownloadStatus = DownloadStatus.Queued;
            p.ErrorMessage = null;
        }

        // A connection blip while this photo downloaded leaves its ErrorMessage set even though
        // the file is on disk and the row is Downloaded; clear it so the error marker does not
        // linger on an already-good file.
        var staleErrors = await db.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Downloaded && p.ErrorMessage != null)
            .ToListAsync();
        foreach (var p in staleErrors)
        {
            p.ErrorMessage = null;
        }

        // Both fixes go into a single save, so a restart never leaves one set applied and the
        // other not.
        if (interrupted.Count > 0 || staleErrors.Count > 0)
        {
            await db.SaveChangesAsync();
        }

        if (interrupted.Count > 0)
        {
            _logger.LogInformation("Reset {Count} interrupted downloads back to Queued", interrupted.Count);
        }

        if (staleErrors.Count > 0)
        {
            _logger.LogInformation("Cleared stale error messages from {Count} downloaded photos", staleErrors.Count);
        }

        // Pick up any Queued photos persisted to DB but lost from memory during crash/shutdown
        var queuedIds = await db.Photos
            .Where(p => p.DownloadStatus == DownloadStatus.Queued)
            .Select(p => p.Id)
            .ToListAsync();

        foreach (var id in queuedIds)
        {
            _queue.Writer.TryWrite(id);
        }

        if (queuedIds.Count > 0)
        {
            _logger.LogInformation("Resumed {Count} queued download(s) from durable state", queuedIds.Count);
        }
    }

    private async Task DownloadWithRetryAsync(Guid photoId, CancellationToken ct)
    {
        for (int attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                await AttemptDownloadAsync(photoId, ct);
                return;
            }
            catch (Exception ex) when (attempt < MaxRetries && !ct.IsCancellationRequested && !IsFileNotFoundError(ex) && !IsPathNotFoundError(ex))
            {
                _logger.LogWarning(ex,
                    "Download attempt {Attempt}/{Max} failed for photo {PhotoId}, retrying in {Delay}s",
                    attempt, MaxRetries, photoId, RetryDelaySeconds);
                // The delay uses the same token, so a shutdown during the wait throws out of this
                // handler and out of the loop. Only exceptions from the attempt itself get the
                // requeue treatment.
                await Task.Delay(TimeSpan.FromSeconds(RetryDelaySeconds), ct);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                _logger.LogInformation("Download of photo {PhotoId} interrupted by shutdown, will retry on restart", photoId);
                await ResetToQueuedAsync(photoId);
                return;
            }
            catch (Exception ex)
            {
                // The path check has to come before the file check: a "does not exist" message on
                // a missing folder would otherwise count as a missing file and delete the photo
                // row.
                if (IsPathNotFoundError(ex))
                {
                    // A wrong share name: the share's folder is not reachable, so the photo is
                    // left Failed and the file is never removed.
                    _logger.LogWarning(
                        "Photo {PhotoId}: its folder is not on the controller's share ({Message}); left as Failed, not removed",
                        photoId, ex.Message);
                    await MarkFailedAsync(photoId,
                        "The frame's folder is not on the controller's share — check the controller's share name; the file may still exist on the device. " + ex.Message);
                }
                else if (IsFileNotFoundError(ex))
                {
                    _logger.LogError(ex, "All {Max} download attempts failed for photo {PhotoId}", MaxRetries, photoId);
                    await RemoveMissingPhotoAsync(photoId);
                }
                else if (IsConnectivityError(ex))
                {
                    // The controller is unreachable, not the file broken: park it.
                    _logger.LogWarning(
                        "Download of photo {PhotoId} could not reach the controller after {Max} attempts; it stays queued until the controller's share is reachable again",
                        photoId, MaxRetries);
                    // The photo is left Queued with the marker and is not put back on the channel.
                    // It is tried again only when something else enqueues it, or at the next
                    // start-up resume.
                    await ParkUntilReachableAsync(photoId, ex.Message);
                }
                else
                {
                    _logger.LogError(ex, "All {Max} download attempts failed for photo {PhotoId}", MaxRetries, photoId);
                    await MarkFailedAsync(photoId, ex.Message);
                }
                return;
            }
        }
    }

    private async Task AttemptDownloadAsync(Guid photoId, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Full graph eager-loaded once — the resolved "effective" telescope is derived in
        // code (photo → bucket → session → telescope object), never copied onto the session.
        var photo = await db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.SpaceObject)
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b.Session).ThenInclude(s => s.TelescopeController)
            .FirstOrDefaultAsync(p => p.Id == photoId, ct);

        if (photo == null)
        {
            _logger.LogWarning("Photo {PhotoId} not found for download", photoId);
            return;
        }

        if (photo.DownloadStatus == DownloadStatus.Downloaded)
        {
            _logger.LogDebug("Photo {PhotoId} already downloaded, skipping", photoId);
            return;
        }

        var controller = photo.PhotoBucket.Session.TelescopeController;
        if (controller == null)
        {
            // A session orphaned by its controller being deleted.
            throw new InvalidOperationException(
                $"Session for photo '{photo.FileName}' has no telescope controller — cannot reach the share to download");
        }
        if (string.IsNullOrEmpty(controller.IpAddress))
        {
            throw new InvalidOperationException($"Controller '{controller.Name}' has no IP address");
        }

        // Mark as downloading
        photo.DownloadStatus = DownloadStatus.Downloading;
        // Downloading is saved before any bytes move, so a crash from here on shows up at start-up
        // as an interrupted row and gets requeued.
        await db.SaveChangesAsync(ct);

        // Build the local path using the space object name, not the session name.
        var relativePath = await EnsureUniqueLocalPathAsync(db, photo, BuildLocalPath(photo), ct);
        var localPath = _pathResolver.ToAbsolute(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        _logger.LogInformation("Downloading {FileName} from {IP}...",
            photo.FileName, controller.IpAddress);

        // The controller carries the driver type, the share name and the credentials.
        var driver = _driverRegistry.GetDriver(controller.Type);
        var shareName = string.IsNullOrEmpty(controller.ShareName)
            ? driver.DefaultShareName : controller.ShareName;

        // The lease is held until the end of the method, so the pooled connection covers the whole
        // copy and all the checks after it.
        using var lease = await _smbPool.AcquireAsync(controller.Id, controller.IpAddress, shareName, driver.GetSmbAuth(controller.SmbUsername, controller.SmbPassword), ct)
            ?? throw new InvalidOperationException($"Could not connect to SMB on {controller.IpAddress}");

        var conn = lease.Connection;

        // Download to .tmp first, then atomic rename on success
        var tmpPath = localPath + ".tmp";
        long finalSize = 0;
        long expectedSize = 0;
        int lastReportedPct = -1;

        // The stream is disposed before the size checks run, so the .tmp file is flushed and
        // closed before the FITS check opens it again or it gets deleted.
        await using (var fileStream = new FileStream(
            tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
        {
            await _smb.DownloadFileToStreamAsync(conn, photo.SourcePath, fileStream, (bytesRead, totalSize) =>
            {
                finalSize = bytesRead;
                if (totalSize > 0) expectedSize = totalSize;

                // Report progress every 10% via SignalR
                if (totalSize > 0)
                {
                    var pct = (int)(bytesRead * 100 / totalSize);
                    // Integer division groups percentages into tens, so a report goes out only
                    // when the tens digit rises: at 100 bytes of 1,000 the value is 10, so 10/10 =
                    // 1 > -1/10 = 0 and it sends; 150 bytes gives 15, still 1, and it does not.
                    // Starting at -1 lets the first 0% report go out.
                    if (pct / 10 > lastReportedPct / 10)
                    {
                        lastReportedPct = pct;
                        // The send is not awaited, so a slow or failing client never holds up the
                        // byte copy. The callback only captures locals, and these are read after
                        // the stream closes.
                        _ = _hubContext.Clients.Group("all").SendAsync("DownloadProgress", new DownloadProgressEvent(
                            photoId, photo.FileName, pct));
                    }
                }
            }, ct);
        }

        // Each of these checks deletes the .tmp file and then throws into the retry loop. A file
        // the controller is still writing may be complete by the next attempt.
        if (finalSize == 0)
        {
            // A real image is never empty — 0 bytes means the telescope hadn't finished
            // writing the file yet (still capturing). Leave it Failed rather than Downloaded-empty.
            File.Delete(tmpPath);
            throw new InvalidOperationException($"Download produced 0 bytes for '{photo.FileName}' — file may still be in progress on the telescope");
        }

        // expectedSize stays 0 when the share never reports a total. In that case this check is
        // skipped and only the FITS header check below guards completeness.
        if (expectedSize > 0 && finalSize != expectedSize)
        {
            // A partial file can carry a valid-looking FITS header that is nevertheless not the
            // whole image — keep it and it would later pose as a complete stack.
            File.Delete(tmpPath);
            throw new InvalidOperationException(
                $"Download truncated: expected {expectedSize:N0} bytes but received {finalSize:N0} for '{photo.FileName}'");
        }

        // Read the FITS header: it states the image's true size.
        if (!FitsReader.IsComplete(tmpPath, out var wouldBe, out var actual))
        {
            File.Delete(tmpPath);
            throw new InvalidOperationException(
                $"Download of '{photo.FileName}' is incomplete: its FITS header describes {wouldBe:N0} bytes " +
                $"but only {actual:N0} exist on the share — the controller is still writing it");
        }

        // Atomic rename — file is only visible at localPath once fully downloaded
        if (File.Exists(localPath)) File.Delete(localPath);
        File.Move(tmpPath, localPath);

        await MarkDownloadedAsync(db, photo, localPath, relativePath, finalSize, ct);
    }

    /// <summary>
    /// Records a finished download: stores the relative path and size, drops any metadata
    /// extracted from an earlier copy and notifies clients, and the live stack of a light frame's bucket.
    /// </summary>
    public async Task MarkDownloadedAsync(IxvoRiaDbContext db, Photo photo, string localPath, string relativePath, long finalSize, CancellationToken ct)
    {
        photo.LocalPath = relativePath;
        photo.DownloadStatus = DownloadStatus.Downloaded;
        photo.DownloadedAt = DateTimeOffset.UtcNow;
        photo.ErrorMessage = null;
        // A size of 0 leaves the stored FileSizeBytes as it was instead of overwriting it with
        // zero.
        if (finalSize > 0)
        {
            photo.FileSizeBytes = finalSize;
        }

        // Metadata from an earlier copy would describe a different file. Removing it and resetting
        // the status to None makes it get extracted again from the new bytes.
        var existingMetadata = await db.PhotoMetadata.FirstOrDefaultAsync(m => m.PhotoId == photo.Id, ct);
        if (existingMetadata != null)
        {
            db.PhotoMetadata.Remove(existingMetadata);
        }
        photo.MetadataStatus = MetadataStatus.None;
        await db.SaveChangesAsync(ct);

        _logger.LogInformation("Downloaded {FileName} → {LocalPath} ({Size:N0} bytes)",
            photo.FileName, localPath, photo.FileSizeBytes);
        await _hubContext.Clients.Group("all").SendAsync("PhotoDownloaded",
            new PhotoDownloadedEvent(photo.Id, photo.PhotoBucket.SessionId, photo.PhotoBucketId!.Value, photo.FileName, localPath, photo.FileSizeBytes), ct);
        if (photo.PhotoBucket.PhotoType == PhotoType.Light && _liveStack is not null)
            await _liveStack.LightFrameDownloadedAsync(photo.PhotoBucketId!.Value, ct);
    }

    /// <summary>
    /// Companion to <see cref="BuildLocalPath"/>: moves a Downloaded photo's file when its
    /// computed relative path differs from the stored <c>LocalPath</c>. Caller must have the
    /// photo's navigation graph loaded: <c>PhotoBucket.Session</c> (+ <c>PhotoBucket.Session.SpaceObject</c>).
    /// </summary>
    /// <returns><c>true</c> if the file was moved. Caller saves the DB.</returns>
    public bool RelocatePhotoFile(Photo photo)
    {
        if (string.IsNullOrEmpty(photo.LocalPath)) return false;
        if (photo.DownloadStatus != DownloadStatus.Downloaded) return false;

        var oldRel = photo.LocalPath;
        string newRel;
        try
        {
            newRel = BuildLocalPath(photo);
        }
        catch (NullReferenceException ex)
        {
            _logger.LogError(ex, "RelocatePhotoFile: missing navigation on photo {Id}; caller must load PhotoBucket.Session (+ SpaceObject) before calling", photo.Id);
            return false;
        }

        // The comparison is ordinal, so a path that differs only in letter case still counts as
        // changed and gets moved.
        if (string.Equals(newRel, photo.LocalPath, StringComparison.Ordinal)) return false;

        // Another photo now occupies this path and got the id-suffixed name last run: follow it
        // rather than re-deriving the plain path and moving back and forth on every pass
        if (string.Equals(WithPhotoSuffix(photo, newRel), photo.LocalPath, StringComparison.Ordinal))
            return false;

        var oldAbs = _pathResolver.ToAbsolute(photo.LocalPath);
        var newAbs = _pathResolver.ToAbsolute(newRel);
        if (string.IsNullOrEmpty(oldAbs) || string.IsNullOrEmpty(newAbs)) return false;

        // When the source file is missing, LocalPath is still updated but the method returns
        // false. The caller has to save even though no file moved.
        if (!File.Exists(oldAbs))
        {
            _logger.LogWarning(
                "RelocatePhotoFile: source file missing on disk, updating LocalPath only ({Old} → {New})",
                photo.LocalPath, newRel);
            photo.LocalPath = newRel;
            return false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(newAbs)!);
            if (File.Exists(newAbs))
            {
                // Another photo collapsed onto the same path: id-suffix the name rather
                // than evict a file that belongs to someone else
                newRel = WithPhotoSuffix(photo, newRel);
                newAbs = _pathResolver.ToAbsolute(newRel);
                // A file that already sits at the id-suffixed name belongs to this same photo,
                // because the id makes the name unique, so it is deleted to make room for the
                // move.
                if (File.Exists(newAbs)) File.Delete(newAbs);
            }
            File.Move(oldAbs, newAbs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RelocatePhotoFile: failed to move {Old} → {New}; LocalPath left at old value", oldAbs, newAbs);
            // The exception is rethrown before LocalPath is changed, so the database row still
            // points at the file's actual location.
            throw;
        }

        photo.LocalPath = newRel;

        // Best-effort cleanup of now-empty previous directory
        try
        {
            var oldDir = Path.GetDirectoryName(oldAbs);
            // Only an empty folder is removed. Any error here is ignored, because the move has
            // already succeeded.
            if (!string.IsNullOrEmpty(oldDir) && Directory.Exists(oldDir) && !Directory.EnumerateFileSystemEntries(oldDir).Any())
            {
                Directory.Delete(oldDir);
            }
        }
        catch { }

        _logger.LogInformation("Relocated photo {Id} on disk: {Old} → {New}", photo.Id, oldRel, newRel);
        return true;
    }

    /// <summary>
    /// Acquires a unique local path for the photo before the download, so two photos sharing a
    /// computed path never overwrite each other's copies. Checked against the DB: when another
    /// photo already holds the path, the id-suffixed name is used instead.
    /// </summary>
    public async Task<string> EnsureUniqueLocalPathAsync(IxvoRiaDbContext db, Photo photo, string relativePath, CancellationToken ct)
    {
        var occupied = await db.Photos.AnyAsync(
            p => p.Id != photo.Id && p.LocalPath == relativePath, ct);
        // Only database rows are checked here, not files on disk; a stray file at the plain path
        // is replaced by the atomic rename.
        return occupied ? WithPhotoSuffix(photo, relativePath) : relativePath;
    }

    /// <summary>
    /// Inserts an 8-character id fragment before a relative path's extension.
    /// </summary>
    internal static string WithPhotoSuffix(Photo photo, string relativePath)
    {
        var ext = Path.GetExtension(relativePath);
        var baseName = relativePath[..^ext.Length];
        // For example, "a/b/img.fits" with an id starting "3f2a9c1e" becomes
        // "a/b/img_3f2a9c1e.fits". A name with no extension simply gets the suffix at the end.
        return $"{baseName}_{photo.Id.ToString("N")[..8]}{ext}";
    }

    /// <summary>
    /// Builds the relative local file path: telescopes/{Alias}/{SpaceObject}/{YYYY-MM-DD}/{PhotoType}/{BucketFolder}/{filename}
    /// </summary>
    public string BuildLocalPath(Photo photo)
    {
        var bucket = photo.PhotoBucket;
        var session = bucket.Session;
        var telescope = session.Telescope;
        // The date comes from the server's local time zone, so a session that starts near midnight
        // UTC can fall under a different day folder than its UTC date.
        var date = session.StartedAt.LocalDateTime.ToString("yyyy-MM-dd");

        // The telescope level sits above the object level, so it comes first.
        var objectName = session.SpaceObject?.Name ?? "Calibration";
        // The session may be unpinned (no telescope): fall back to the controller under "_unknown".
        string[] telescopeDirs = telescope != null
            ? new[] { !string.IsNullOrWhiteSpace(telescope.Alias) ? telescope.Alias : SanitizePath(telescope.Name) }
            : new[] { "_unknown", SanitizePath(session.TelescopeController?.Alias ?? session.TelescopeControllerId?.ToString() ?? "controller") };

        // If the file name is rooted, Path.Combine drops every segment before it.
        return Path.Combine(
        [
            "telescopes", .. telescopeDirs,
            SanitizePath(objectName),
            date,
            bucket.PhotoType.ToString(),
            BuildBucketFolderName(bucket, _channelCatalog.GetChannel(bucket.ChannelId)),
            photo.FileName
        ]);
    }

    /// <summary>
    /// The bucket's match-criteria folder: {channel}_exp_{exposure}s_temp_{temperature}, e.g.
    /// "channel_X_exp_674s_temp_-20.5" or "nofilter_exp_0.5s_temp_17" or "channel_X_exp_300s_temp_unknown".
    /// Exposure and temperature mirror the bucket's identity, so the suffix states what the
    /// frames equal. Never invented: a missing temperature becomes "unknown".
    /// </summary>
    internal static string BuildBucketFolderName(PhotoBucket bucket, Channel? channel)
    {
        var channelDir = ChannelFolderSegment(channel);
        var exposure = FormatExposureSeconds(bucket.ExposureSeconds);
        var temperature = bucket.Temperature.HasValue
            ? bucket.Temperature.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "unknown";
        return $"{channelDir}_exp_{exposure}s_temp_{temperature}";
    }

    /// <summary>
    /// "channel_{Code}" for a valid, mapped channel; "nofilter" when there is no channel; an
    /// unmapped channel gets "Unmapped(...)" so it's obvious it has not been resolved yet.
    /// </summary>
    internal static string ChannelFolderSegment(Channel? channel)
    {
        if (channel == null) return "nofilter";
        if (channel.IsValid && !string.IsNullOrEmpty(channel.Code)) return "channel_" + SanitizePath(channel.Code);
        return SanitizePath("Unmapped(" + channel.FilterName + ")");
    }

    /// <summary>
    /// Drops the decimal point for integral values (300 not 300.0); otherwise as-is.
    /// Invariant culture, so "674.25" never renders as "674,25".
    /// </summary>
    private static string FormatExposureSeconds(double seconds)
    {
        // The tolerance absorbs floating-point noise: 300.0000000001 is written as "300". 674.25
        // does not pass, so it goes to the "0.###" format, which keeps at most three decimals.
        if (Math.Abs(seconds - Math.Round(seconds)) < 1e-9)
        {
            return ((long)Math.Round(seconds)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parks a download whose controller could not be reached: the photo stays <c>Queued</c>
    /// and carries <see cref="WaitingForControllerPrefix"/> plus the reason as its error message.
    /// </summary>
    private async Task ParkUntilReachableAsync(Guid photoId, string reason)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        var photo = await db.Photos.FindAsync(photoId);
        if (photo is null) return;

        photo.DownloadStatus = DownloadStatus.Queued;
        photo.ErrorMessage = $"{WaitingForControllerPrefix}{reason}";
        await db.SaveChangesAsync();
    }

    /// <summary>True when the failure is the controller being unreachable rather than the file.</summary>
    private static bool IsConnectivityError(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // The whole inner-exception chain is walked, because a socket error or timeout is
            // often wrapped by the SMB layer.
            if (e is System.Net.Sockets.SocketException or TimeoutException) return true;

            // Wording used for an unreachable controller.
            var msg = e.Message;
            if (msg.Contains("Could not connect to SMB", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("not reachable", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("No route to host", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Connection refused", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private async Task ResetToQueuedAsync(Guid photoId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var photo = await db.Photos.FindAsync(photoId);
        if (photo == null) return;
        photo.DownloadStatus = DownloadStatus.Queued;
        photo.ErrorMessage = null;
        await db.SaveChangesAsync();
    }

    private async Task MarkFailedAsync(Guid photoId, string error)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var photo = await db.Photos.Include(p => p.PhotoBucket).FirstOrDefaultAsync(p => p.Id == photoId);
        if (photo == null) return;

        photo.DownloadStatus = DownloadStatus.Failed;
        photo.ErrorMessage = error;
        await db.SaveChangesAsync();

        // A photo that will never download must still be evaluated by the project assessments.
        if (_projectAssessments != null)
            await _projectAssessments.EvaluatePhotosAsync(new[] { photoId });

        await _hubContext.Clients.Group("all").SendAsync("PhotoDownloadFailed",
            new PhotoDownloadFailedEvent(photoId, photo.PhotoBucket.SessionId, photo.PhotoBucketId!.Value, photo.FileName, error));
    }

    /// <summary>
    /// True when a download failure means the controller's <em>folder</em> could not be opened
    /// (<c>STATUS_OBJECT_PATH_NOT_FOUND</c>) — a wrong share name rather than a missing file.
    /// It is never a reason to remove a photo.
    /// </summary>
    internal static bool IsPathNotFoundError(Exception ex)
    {
        // The match is on message text only and looks at the outer exception alone, not its inner
        // exceptions.
        return ex.Message.Contains("STATUS_OBJECT_PATH_NOT_FOUND",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the controller answered and the <em>file itself</em> is gone
    /// (<c>STATUS_OBJECT_NAME_NOT_FOUND</c> and its kin).
    /// </summary>
    internal static bool IsFileNotFoundError(Exception ex)
    {
        // STATUS_OBJECT_PATH_NOT_FOUND is deliberately NOT in this set: it means the share
        // name is wrong, a configuration fault that must never be mistaken for a missing file.
        var msg = ex.Message;
        return msg.Contains("STATUS_OBJECT_NAME_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("STATUS_NO_SUCH_FILE", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("could not find file", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
            || ex is FileNotFoundException;
    }

    private async Task RemoveMissingPhotoAsync(Guid photoId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var photo = await db.Photos
            .Include(p => p.Metadata)
            .Include(p => p.Shares)
            .Include(p => p.PhotoBucket)
            .FirstOrDefaultAsync(p => p.Id == photoId);
        if (photo == null) return;

        // A photo already confirmed on disk must never be deleted here — the SMB
        // connection dropping mid-cycle would otherwise make us lose a good local copy.
        // Keep the row + local file, flag the stale source.
        if (photo.DownloadStatus == DownloadStatus.Downloaded)
        {
            photo.ErrorMessage = "Source file no longer exists on telescope (local copy retained)";
            await db.SaveChangesAsync();
            return;
        }

        // The bucket id is read before the removal so the event can still carry it once the row is
        // gone.
        var bucketId = photo.PhotoBucketId;
        db.Photos.Remove(photo);
        await db.SaveChangesAsync();

        _logger.LogInformation("Removed photo {FileName} — file no longer exists on SMB share", photo.FileName);
        await _hubContext.Clients.Group("all").SendAsync("PhotoRemoved",
            new { PhotoId = photoId, BucketId = bucketId, Reason = "File no longer exists on telescope" });
    }

    /// <summary>
    /// Sanitize a path component by removing invalid characters.
    /// </summary>
    internal static string SanitizePath(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes an underscore instead of being dropped, so "a/b" turns
        // into "a_b" and keeps its length. The invalid set depends on the operating system.
        return string.Concat(name.Select(c => invalid.Contains(c) ? '_' : c));
    }
}
