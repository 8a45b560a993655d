using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Background service that scans the SMB shares of connected telescope
/// controllers for new FITS files and ingests them.
/// </summary>
public class SmbWatcherService : BackgroundService
{
    /// <summary>Top-level folder name → PhotoType mapping.</summary>
    private static readonly Dictionary<string, PhotoType> TypeFolderMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Light"] = PhotoType.Light,
        ["Dark"] = PhotoType.Dark,
        ["Bias"] = PhotoType.Bias,
        ["Flat"] = PhotoType.Flat
    };

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AppSettings _settings;
    private readonly ISmbConnectionManager _smbManager;
    private readonly ISmbConnectionPool _smbPool;
    private readonly IPhotoIngestionService _ingestionService;
    private readonly ITelescopeDriverRegistry _driverRegistry;
    private readonly IFilenameParserService _filenameParser;
    private readonly LicenseService _licenseService;
    private readonly ILogger<SmbWatcherService> _logger;

    /// <summary>
    /// Remote paths already ingested or seen by this service. Seeded from the
    /// database on the first scan and kept in memory only.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _knownPaths;

    private bool _initialized;

    public void ForgetPath(string sourcePath)
    {
        // A null or empty path is ignored. Removing a path lets a later scan discover and ingest
        // that file again.
        if (string.IsNullOrEmpty(sourcePath)) return;
        _knownPaths.TryRemove(sourcePath, out _);
    }

    /// <summary>
    /// Guard against overlapping scans: a full share scan can outlast the
    /// configured interval.
    /// </summary>
    private readonly SemaphoreSlim _scanLock;

    public SmbWatcherService(
        IServiceScopeFactory scopeFactory,
        ISmbConnectionManager smbManager,
        ISmbConnectionPool smbPool,
        IPhotoIngestionService ingestionService,
        ITelescopeDriverRegistry driverRegistry,
        IFilenameParserService filenameParser,
        IOptions<AppSettings> settings,
        LicenseService licenseService,
        ILogger<SmbWatcherService> logger)
    {
        _scopeFactory = scopeFactory;
        _smbManager = smbManager;
        _smbPool = smbPool;
        _ingestionService = ingestionService;
        _driverRegistry = driverRegistry;
        _filenameParser = filenameParser;
        _licenseService = licenseService;
        _logger = logger;
        _settings = settings.Value;
        // Case-insensitive keys stop the same file from being ingested twice when it is listed
        // with different casing.
        _knownPaths = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>(
            StringComparer.OrdinalIgnoreCase);
        // A count of one means at most one scan cycle runs at a time.
        _scanLock = new SemaphoreSlim(1, 1);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("SMB watcher service started");

        using var timer = new PeriodicTimer(
            TimeSpan.FromSeconds(_settings.ScanIntervalSeconds));

        try
        {
            // The do/while runs the first scan immediately at startup instead of waiting one full
            // interval.
            do
            {
                await ScanAllTelescopesAsync(stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("SMB watcher service stopping");
        }
    }

    private async Task ScanAllTelescopesAsync(CancellationToken ct)
    {
        if (!_settings.AutoSyncEnabled)
        {
            _logger.LogDebug("SMB scan skipped: auto-sync disabled");
            return;
        }

        if (!_licenseService.IsLicenseValid || _licenseService.IsOfflineLocked)
        {
            _logger.LogDebug("SMB scan skipped: license not valid or offline locked");
            return;
        }

        // Skip if a previous scan is still running
        if (!await _scanLock.WaitAsync(0, ct))
        {
            _logger.LogDebug("Previous scan still running, skipping");
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

            // First run: populate known paths from existing database records
            // (queried with query filters disabled to get all photos)
            if (!_initialized)
            {
                // Query filters are ignored so that photos hidden by a filter are also counted as
                // known, which keeps them from being ingested again. This runs once per process;
                // after that the set changes only in memory.
                var existingPaths = await db.Photos
                    .IgnoreQueryFilters()
                    .Select(p => p.SourcePath)
                    .ToListAsync(ct);
                foreach (var p in existingPaths)
                    _knownPaths.TryAdd(p, 0);
                // The flag is set only after the query succeeds. If it throws, the catch below
                // logs the error and the next cycle tries again.
                _initialized = true;
                _logger.LogInformation("Initialized with {Count} known photo paths", existingPaths.Count);
            }

            // Only scan controllers that are online and have an IP address
            var controllers = await db.TelescopeControllers
                .Where(c => c.IsOnline && c.IpAddress != null && c.Type != TelescopeType.Unknown)
                .ToListAsync(ct);

            // Skip controllers whose driver doesn't support SMB at all, and
            // controllers whose driver's share is opt-in while it isn't configured yet.
            controllers = controllers
                .Where(c =>
                {
                    // These filters run in memory because they call into the driver registry,
                    // which a database query cannot translate.
                    var d = _driverRegistry.GetDriver(c.Type);
                    if (!d.SupportsSmb) return false;
                    // An opt-in share is scanned only once the controller has SmbShareConfigured
                    // set.
                    return !d.SmbShareIsOptIn || c.SmbShareConfigured;
                })
                .ToList();

            foreach (var controller in controllers)
            {
                // Cancellation is checked between controllers, so a shutdown lets the current
                // controller finish its step before stopping.
                if (ct.IsCancellationRequested)
                    break;

                await ScanControllerAsync(db, controller, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in SMB scan cycle");
        }
        finally
        {
            // Release runs only on the path where the wait succeeded, because the early returns
            // above happen before the try.
            _scanLock.Release();
        }
    }

    private async Task ScanControllerAsync(
        IxvoRiaDbContext db,
        TelescopeController controller,
        CancellationToken ct)
    {
        // Resolve the driver for this controller so we know how to scan
        var driver = _driverRegistry.GetDriver(controller.Type);

        var shareName = string.IsNullOrEmpty(controller.ShareName)
            ? driver.DefaultShareName
            : controller.ShareName;

        // The query above keeps only controllers with an IpAddress, so the null-forgiving operator
        // holds here.
        var ipAddress = controller.IpAddress!;

        _logger.LogInformation("SMB scan start: {IP} share '{Share}' (driver: {Type})",
            ipAddress, shareName, driver.Type);

        using var lease = await _smbPool.AcquireAsync(
            controller.Id, ipAddress, shareName, driver.GetSmbAuth(
                controller.SmbUsername, controller.SmbPassword), ct);

        // A null lease means no connection could be made. Parked downloads are then not re-queued
        // either, because this controller is still treated as unreachable.
        if (lease == null)
        {
            _logger.LogWarning("Could not connect to SMB on {IP}", ipAddress);
            return; // Other controllers still get scanned
        }

        var connection = lease.Connection;

        int newCount;
        if (driver.RecursiveScan)
        {
            newCount = await ScanRecursiveAsync(connection, controller.Id, driver, ct);
        }
        else
        {
            // Scan the folder structure beneath the driver's known scan locations
            newCount = await ScanFolderStructureAsync(connection, driver.SearchFolders, controller.Id, ct);
        }

        _logger.LogInformation("SMB scan complete: {New} new file(s) discovered", newCount);

        // This runs only after a successful connection and scan, which serves as the sign that the
        // controller is back.
        await RequeueParkedDownloadsAsync(controller.Id, ct);
    }

    /// <summary>
    /// Queued photos parked with a "Waiting for the controller: " message whose
    /// controller has just been seen online again — puts them back on the
    /// download queue.
    /// </summary>
    private async Task RequeueParkedDownloadsAsync(Guid controllerId, CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            var downloads = scope.ServiceProvider.GetService<IFileDownloadService>();
            // Without a download service registered there is nothing to re-queue, and the method
            // returns quietly.
            if (downloads is null)
                return;

            var parked = await db.Photos
                .Where(p => p.DownloadStatus == DownloadStatus.Queued
                    && p.ErrorMessage != null
                    && p.ErrorMessage.StartsWith("Waiting for the controller: ")
                    && p.PhotoBucket != null
                    && p.PhotoBucket.Session.TelescopeControllerId == controllerId)
                .ToListAsync(ct);

            if (parked.Count == 0)
                return;

            // Clear the park reason now, not when the woken drain picks a photo up.
            foreach (var photo in parked)
                photo.ErrorMessage = null;
            // The reason is cleared and saved before any Enqueue, so a drain that starts at once
            // never sees the park message, and a failure in the save leaves every photo parked for
            // the next scan rather than half re-queued.
            await db.SaveChangesAsync(ct);

            foreach (var photo in parked)
                downloads.Enqueue(photo.Id);

            _logger.LogInformation(
                "Re-queued {Count} download(s) that were waiting for controller {ControllerId} to come back",
                parked.Count, controllerId);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not re-queue parked downloads for controller {ControllerId}",
                controllerId);
        }
    }

    /// <summary>
    /// Walk the driver's known scan locations, discovering new FITS files in
    /// searchFolder/{type folder} and searchFolder/{type folder}/{object folder}.
    /// </summary>
    private async Task<int> ScanFolderStructureAsync(
        SmbConnection connection,
        string[] searchFolders,
        Guid controllerId,
        CancellationToken ct)
    {
        var newCount = 0;

        foreach (var searchFolder in searchFolders)
        {
            if (ct.IsCancellationRequested)
                break;

            // List the search folder once and take its first-level directories
            var tops = await _smbManager.ListAllEntriesAsync(connection, searchFolder, ct);
            if (tops.Count == 0)
                continue;

            var typeFolderNames = tops.Where(e => e.IsDirectory).Select(e => e.Name).ToList();

            foreach (var typeFolderName in typeFolderNames)
            {
                // Matching is case-insensitive through the map's comparer. Any other first-level
                // directory is skipped along with everything under it.
                if (!TypeFolderMap.TryGetValue(typeFolderName, out var photoType))
                {
                    _logger.LogInformation(
                        "Skipping unrecognised type folder: '{Folder}/{Type}'", searchFolder, typeFolderName);
                    continue;
                }

                // An empty search folder means the share root, so no leading separator is added.
                var typePath = string.IsNullOrEmpty(searchFolder)
                    ? typeFolderName
                    : searchFolder + "\\" + typeFolderName;

                // Files directly inside the type folder (flat layout)
                newCount += await ScanFolderAsync(connection, typePath, typeFolderName, controllerId, photoType, ct);

                // Object folders inside the type folder
                var objectFolders = await _smbManager.ListDirectoriesAsync(
                    connection, typePath, ct);

                foreach (var objectFolder in objectFolders)
                {
                    if (ct.IsCancellationRequested)
                        break;

                    var objectPath = typePath + "\\" + objectFolder;
                    newCount += await ScanFolderAsync(connection, objectPath, objectFolder, controllerId, photoType, ct);
                }
            }
        }

        return newCount;
    }

    /// <summary>
    /// Walk the whole share recursively (driver.RecursiveScan). Every discovered
    /// file is filtered against _knownPaths, and each new one has its 64 KB prefix
    /// read to check completeness and determine its identity, either from the FITS
    /// headers or from the filename, depending on the driver.
    /// </summary>
    private async Task<int> ScanRecursiveAsync(
        SmbConnection connection,
        Guid controllerId,
        ITelescopeDriver driver,
        CancellationToken ct)
    {
        // Recursive scans start at the share root and accept .fits and .fit files in any case.
        // Dot-prefixed names are dropped.
        var allFiles = new List<(string RemotePath, long SizeBytes, DateTime ModifiedAt)>();
        await foreach (var file in _smbManager.EnumerateFilesAsync(
            connection, string.Empty, "*", recursive: true, ct))
        {
            if (file.RemotePath.EndsWith(".fits", StringComparison.OrdinalIgnoreCase)
                || file.RemotePath.EndsWith(".fit", StringComparison.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(file.RemotePath.Replace('\\', '/'));
                if (name.StartsWith('.'))
                {
                    continue;
                }
                allFiles.Add(file);
            }
        }

        // Known paths are compared case-insensitively, as set up in the constructor.
        var newFiles = allFiles.Where(f => !_knownPaths.ContainsKey(f.RemotePath)).ToList();

        var count = 0;
        var unparsed = 0;
        foreach ((var filePath, var fileSize, var lastWrite) in newFiles)
        {
            if (ct.IsCancellationRequested)
                break;

            var fileName = Path.GetFileName(filePath.Replace('\\', '/'));

            // One read per file, reused for the size check, the header identity
            // and the fingerprint.
            var prefix = await TryReadPrefixAsync(connection, filePath, ct);
            // A file mid-transfer is neither marked known nor counted as unparsed, so it is picked
            // up again on a later pass once its size reaches the declared length.
            if (StillBeingWritten(prefix, fileSize, filePath))
                continue;

            var identity = driver.MetadataFromHeaders
                ? ReadIdentityFromHeaders(prefix, filePath, fileName)
                : FromFileName(fileName);
            if (identity is not { } scanned)
            {
                unparsed++;
                _logger.LogWarning(
                    driver.MetadataFromHeaders
                        ? "Recursive scan: skipping '{File}' — its FITS header could not be read"
                        : "Recursive scan: skipping unparseable file '{File}'",
                    filePath);
                continue;
            }

            // Only files with a usable identity are marked known here. A file skipped above (still
            // being written, or unparsed) stays unknown, so every scan reads its prefix and logs
            // it again.
            _knownPaths.TryAdd(filePath, 0);

            _logger.LogInformation("    NEW: {FileName} ({Size:N0} bytes, modified {LastWrite:u})",
                fileName, fileSize, lastWrite);

            // Prefer the fingerprint taken during the header read; otherwise
            // compute it from the prefix we already hold.
            var fingerprint = scanned.Fingerprint ?? TryComputeFingerprint(prefix, filePath, fileName);

            var photo = await _ingestionService.IngestPhotoAsync(
                filePath, fileName, fileSize, controllerId,
                scanned.ObjectName, scanned.PhotoType, scanned.CapturedAt ?? lastWrite,
                fingerprint: fingerprint, ct: ct);

            if (photo is not null)
                count++;
        }

        if (unparsed > 0)
        {
            // The count includes files whose headers could not be read, not only those with
            // unrecognised filenames.
            _logger.LogInformation("Recursive scan: {Unparsed} file(s) skipped due to unrecognised filename", unparsed);
        }

        return count;
    }

    /// <summary>
    /// What a filename says about a frame, according to the filename parser.
    /// A filename that doesn't parse yields null.
    /// </summary>
    private ScannedIdentity? FromFileName(string fileName)
    {
        var parsed = _filenameParser.Parse(fileName);
        return parsed is null
            ? null
            : new ScannedIdentity(parsed.ObjectName, parsed.PhotoType);
    }

    /// <summary>
    /// Classify a file's identity from the already-fetched FITS headers (IMAGETYP,
    /// OBJECT, DATE-OBS), so the ingested frame lands in the right bucket. Only used
    /// for recursive scans.
    /// </summary>
    private ScannedIdentity? ReadIdentityFromHeaders(byte[]? prefix, string remotePath, string fileName)
    {
        try
        {
            if (prefix is null || prefix.Length == 0)
                return null;

            using var stream = new MemoryStream(prefix, writable: false);
            var headers = FitsReader.ReadHeadersOnly(stream);

            var photoType = ParseHeaderPhotoType(FitsReader.FindHeader(headers, "IMAGETYP")?.Value);
            var objectName = FitsReader.FindHeader(headers, "OBJECT")?.Value?.Trim();
            // Headers with no OBJECT, or a blank one, still ingest, under the name "Unknown".
            if (string.IsNullOrWhiteSpace(objectName))
                objectName = "Unknown";

            // DATE-OBS is taken as UTC when it carries no offset, and converted
            // to UTC when it does.
            DateTime? capturedAt = null;
            var dateObs = FitsReader.FindHeader(headers, "DATE-OBS")?.Value;
            // AssumeUniversal with AdjustToUniversal yields a UTC value either way.
            // "2024-01-01T22:00:00" stays 22:00 UTC, and the same time with "+02:00" becomes 20:00
            // UTC. A value that does not parse leaves capturedAt null, so the file's modification
            // time is used instead.
            if (!string.IsNullOrWhiteSpace(dateObs)
                && DateTime.TryParse(dateObs, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsedCaptured))
            {
                capturedAt = parsedCaptured;
            }

            // The fingerprint is computed from the same headers, so no second
            // read is needed.
            return new ScannedIdentity(objectName, photoType, capturedAt,
                PhotoFingerprint.Compute(fileName, headers));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read headers from '{Path}'", remotePath);
            return null;
        }
    }

    /// <summary>First 64 KB of a remote file, or null if it cannot be read.</summary>
    private async Task<byte[]?> TryReadPrefixAsync(SmbConnection connection, string remotePath, CancellationToken ct)
    {
        try
        {
            return await _smbManager.ReadFilePrefixAsync(connection, remotePath,
                65536, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the prefix of '{Path}'", remotePath);
            return null;
        }
    }

    /// <summary>
    /// A capture still coming down is left for a later pass instead of being
    /// ingested half-written. The check reads the prefix the caller already
    /// holds: a reported size below the byte count the primary header declares
    /// is a file mid-transfer. An unparsable prefix is left to the caller.
    /// </summary>
    private bool StillBeingWritten(byte[]? prefix, long reportedSize, string remotePath)
    {
        // An unreadable or empty prefix is not treated as in progress. The caller's own parse then
        // either skips the file or ingests it without a fingerprint.
        if (prefix is null || prefix.Length == 0)
            return false;

        long? expected;
        try
        {
            using var stream = new MemoryStream(prefix, writable: false);
            expected = FitsReader.ExpectedPrimaryHduBytes(stream);
        }
        catch (Exception)
        {
            return false; // let the caller's parse decide
        }

        // The file counts as complete when the header declares no length or the reported size is
        // at least that length. For example, a declared 10,080,000 bytes with 4,000,000 reported
        // means it is still being written; 10,080,000 or more means it is complete.
        if (expected is not { } bytes || reportedSize >= bytes)
            return false;

        _logger.LogInformation(
            "Share scan: '{Path}' is still being written ({Actual:N0} of {Expected:N0} bytes); will retry next scan",
            remotePath, reportedSize, bytes);
        return true;
    }

    /// <summary>Maps a FITS IMAGETYP value onto our PhotoType, defaulting to Light.</summary>
    private static PhotoType ParseHeaderPhotoType(string? imageType) =>
        imageType?.Trim().ToUpperInvariant() switch
        {
            "DARK" => PhotoType.Dark,
            "BIAS" or "ZERO" => PhotoType.Bias,
            "FLAT" => PhotoType.Flat,
            _ => PhotoType.Light
        };

    /// <summary>
    /// Identity fingerprint from a prefix the caller already holds. Never does
    /// a read of its own: if the headers cannot be parsed the caller ingests
    /// with no fingerprint.
    /// </summary>
    private string? TryComputeFingerprint(byte[]? prefix, string remotePath, string fileName)
    {
        try
        {
            if (prefix is null || prefix.Length == 0)
                return null;
            using var stream = new MemoryStream(prefix, writable: false);
            return PhotoFingerprint.Compute(fileName, FitsReader.ReadHeadersOnly(stream));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not fingerprint '{Path}' — ingesting without it", remotePath);
            return null;
        }
    }

    /// <summary>
    /// Scan a single folder for FITS files and ingest any new ones.
    /// </summary>
    private async Task<int> ScanFolderAsync(
        SmbConnection connection,
        string folderPath,
        string objectName,
        Guid controllerId,
        PhotoType photoType,
        CancellationToken ct)
    {
        var allFiles = new List<(string RemotePath, long SizeBytes, DateTime ModifiedAt)>();
        await foreach (var file in _smbManager.EnumerateFilesAsync(connection, folderPath, "*", recursive: false, ct))
        {
            if (file.RemotePath.EndsWith(".fits", StringComparison.OrdinalIgnoreCase)
                || file.RemotePath.EndsWith(".fit", StringComparison.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(file.RemotePath.Replace('\\', '/'));
                if (name.StartsWith('.'))
                {
                    continue;
                }
                allFiles.Add(file);
            }
        }

        var newFiles = allFiles.Where(f => !_knownPaths.ContainsKey(f.RemotePath)).ToList();

        var count = 0;
        foreach ((var filePath, var fileSize, var lastWrite) in newFiles)
        {
            if (ct.IsCancellationRequested)
                break;

            // One read per file, reused below for the size check and the
            // fingerprint alike.
            var prefix = await TryReadPrefixAsync(connection, filePath, ct);

            // A half-transferred capture is left unknown, so the next scan
            // checks it again.
            if (StillBeingWritten(prefix, fileSize, filePath))
                continue;

            // Mark as known before try — survives ingestion failures (bad headers etc.)
            _knownPaths.TryAdd(filePath, 0);

            var fileName = Path.GetFileName(filePath.Replace('\\', '/'));
            _logger.LogInformation("    NEW: {FileName} ({Size:N0} bytes, modified {LastWrite:u})",
                fileName, fileSize, lastWrite);

            // For light frames, the second underscore-separated part of the
            // filename names the bucket's object when present.
            var bucketObjectName = objectName;
            // Only light frames take their object name from the filename; other types keep the
            // folder name. For "M31_NGC224_001.fits" the parts are "M31", "NGC224" and "001", so
            // the bucket is "NGC224". For "M31.fits" there is one part, so the folder name stays.
            if (photoType == PhotoType.Light)
            {
                var parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
                if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
                {
                    bucketObjectName = parts[1];
                }
            }

            var fingerprint = TryComputeFingerprint(prefix, filePath, fileName);

            var photo = await _ingestionService.IngestPhotoAsync(
                filePath, fileName, fileSize, controllerId,
                bucketObjectName, photoType, lastWrite,
                fingerprint: fingerprint,
                ct: ct);

            if (photo is not null)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Object name, photo type, capture time and fingerprint determined for a
    /// remote file. Fingerprint is null when no header could be parsed.
    /// </summary>
    private readonly record struct ScannedIdentity(
        string ObjectName,
        PhotoType PhotoType,
        DateTime? CapturedAt = null,
        string? Fingerprint = null);
}
