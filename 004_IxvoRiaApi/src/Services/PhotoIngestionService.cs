using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Options;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Mapping;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services;

/// <summary>
/// Shared pipeline for ingesting a discovered photo: dedup → filter/exposure parsing → space object →
/// telescope resolution → auto-grouping session → temperature-aware bucket → DB rows + SignalR.
/// Callers supply the source file already on disk (the path IxvoRia will download FROM); this service
/// records that path as the Photo's SourcePath. <see cref="IngestPhotoAsync"/>'s <c>knownMetadata</c> parameter
/// carries metadata the device already reported, so filename parsing is only the fallback.
/// </summary>
public class PhotoIngestionService : IPhotoIngestionService
{
    private IServiceScopeFactory _scopeFactory;
    private IFilenameParserService _parser;
    private IFileDownloadService _downloadService;
    private IHubContext<IxvoRiaHub> _hubContext;
    private SessionLockManager _sessionLocks;
    private IChannelCatalog _channelCatalog;
    private ITelescopeDriverRegistry _driverRegistry;
    private ActiveCaptureRegistry _activeCaptures;
    private ILogger<PhotoIngestionService> _logger;
    private ProjectCaptureAttributionCoordinator? _projectAttribution;
    private IProjectSchedulerWakeSignal? _projectWake;
    private readonly AppSettings _settings;

    public PhotoIngestionService(
        IServiceScopeFactory scopeFactory,
        IFilenameParserService parser,
        IFileDownloadService downloadService,
        IHubContext<IxvoRiaHub> hubContext,
        IOptions<AppSettings> settings,
        SessionLockManager sessionLocks,
        IChannelCatalog channelCatalog,
        ITelescopeDriverRegistry driverRegistry,
        ActiveCaptureRegistry activeCaptures,
        ILogger<PhotoIngestionService> logger,
        ProjectCaptureAttributionCoordinator? projectAttribution = null,
        IProjectSchedulerWakeSignal? projectWake = null)
    {
        _scopeFactory = scopeFactory;
        _parser = parser;
        _downloadService = downloadService;
        _hubContext = hubContext;
        _sessionLocks = sessionLocks;
        _channelCatalog = channelCatalog;
        _driverRegistry = driverRegistry;
        _activeCaptures = activeCaptures;
        _logger = logger;
        _projectAttribution = projectAttribution;
        _projectWake = projectWake;
        _settings = settings.Value;
    }

    /// <returns>The new <see cref="Photo"/> when this call created one; <c>null</c> when it deduplicated
    /// against an existing Photo. Metadata columns are populated before the Photo row is saved,
    /// so any SignalR event with the new photoId finds already-populated lookup fields.</returns>
    public async Task<Photo?> IngestPhotoAsync(
        string sourcePath, string fileName, long fileSize,
        Guid? telescopeControllerId, string? objectName, PhotoType photoType,
        DateTime capturedAt, Session? predefinedSession = null, DownloadStatus initialStatus = DownloadStatus.Pending,
        Guid? knownTelescopeId = null, Guid? predefinedBucketId = null, string? dedupKey = null,
        KnownCaptureMetadata? knownMetadata = null, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Dedup: the same source path is the same Photo row. When a dedupKey is supplied, a path miss falls
        // back to a fingerprint check so a frame already held under a different path is skipped.
        if (await db.Photos.IgnoreQueryFilters().AnyAsync(p => p.SourcePath == sourcePath, ct))
            return null;
        // The path check runs first; the fingerprint check only applies when the caller supplies a
        // dedupKey, and both checks ignore query filters so rows hidden by global filters still
        // count as duplicates.
        if (dedupKey != null
            && await db.Photos.IgnoreQueryFilters().AnyAsync(p => p.DedupKey == dedupKey, ct))
        {
            _logger.LogInformation("Skipping {FileName}: already held under a different path (fingerprint {Key})",
                fileName, dedupKey);
            return null;
        }

        // Filename parsing always runs, even when the device reported metadata, because it
        // supplies every field the device left null.
        var filterExp = _parser.ParseFilterAndExposure(fileName);

        // Metadata reported by the device overrides the filename fallback — any field the device didn't
        // report keeps its filename-parsed value.
        if (knownMetadata != null)
        {
            filterExp = filterExp with
            {
                Filter = knownMetadata.Filter ?? filterExp.Filter,
                ExposureSeconds = knownMetadata.ExposureSeconds ?? filterExp.ExposureSeconds,
                Gain = knownMetadata.Gain ?? filterExp.Gain,
                Temperature = knownMetadata.Temperature ?? filterExp.Temperature,
            };
        }

        // An exposure of zero means neither the device nor the filename supplied one; the photo is
        // still ingested and bucketed under zero seconds.
        if (filterExp.ExposureSeconds == 0)
            _logger.LogDebug("Could not parse exposure from filename: {FileName}", fileName);

        // Darks and bias frames aren't filter-specific. Force "n/a" regardless of what the filename parser produced
        // so they are grouped with each other. Flats always keep the real filter — they're filter-specific.
        if (photoType == PhotoType.Dark || photoType == PhotoType.Bias)
        {
            // This overrides device-reported filters too, since it runs after the knownMetadata
            // merge.
            filterExp = filterExp with { Filter = "n/a" };
        }

        // Flats don't take part in temperature bucketing; every other frame type carries its temperature.
        int? bucketTemperature = (photoType != PhotoType.Flat) ? filterExp.Temperature : null;

        // Calibrations (DARK/BIAS/FLAT) carry no astronomical target and are grouped into a session without
        // a space object.
        bool isCalibration = photoType == PhotoType.Dark || photoType == PhotoType.Bias || photoType == PhotoType.Flat;
        // Stays null for calibration frames; later uses go through null-conditional access, so
        // events for calibrations carry no space object id or name.
        SpaceObject spaceObject = null!;
        if (!isCalibration)
        {
            // Get or create space object.
            spaceObject = await db.SpaceObjects
                .FirstOrDefaultAsync(o => o.Name.ToLower() == objectName!.ToLower(), ct);

            // The lookup is case-insensitive, so "M31" and "m31" resolve to the same row; a new
            // row keeps the casing of the first photo that named it.
            if (spaceObject == null)
            {
                spaceObject = new SpaceObject { Name = objectName! };
                db.SpaceObjects.Add(spaceObject);
                // Saved immediately so spaceObject.Id is set before the session query and the
                // broadcast use it.
                await db.SaveChangesAsync(ct);
                _logger.LogInformation("Created new space object: {Name}", objectName);

                // Space objects are global (not telescope-scoped) — every connected dashboard needs to learn
                // a new catalog row exists, so we broadcast to the "all" group.
                await _hubContext.Clients.Group("all").SendAsync("SpaceObjectCreated",
                    new SpaceObjectCreatedEvent(spaceObject.Id, spaceObject.Name, null, null, spaceObject.CreatedAt, 0, 0),
                    ct);
            }
        }

        // Session anchor — `capturedAt` is treated as UTC.
        var photoStartedUtc = new DateTimeOffset(capturedAt, TimeSpan.Zero);
        var sessionWasCreated = false;

        Session session;
        if (predefinedSession != null)
        {
            // The caller already created the session; reload it in this scope and only back-fill its anchor.
            session = await db.Sessions.FindAsync(new object[] { predefinedSession.Id }, ct)
                ?? throw new InvalidOperationException($"Predefined session {predefinedSession.Id} not found in this DbContext scope.");
            // Only the anchor moves earlier; a predefined session's telescope and space object are
            // never changed here.
            if (photoStartedUtc < session.StartedAt) session.StartedAt = photoStartedUtc;
        }
        else
        {
            TelescopeController? controllerEntity = telescopeControllerId is { } cid
                ? await db.TelescopeControllers.FindAsync(new object[] { cid }, ct)
                : null;

            // Resolve the photo's actual physical telescope. Resolution order:
            //   1. explicit knownTelescopeId from the caller.
            //   2. Single telescope registered on this controller — no ambiguity.
            //   3. Zero telescopes on this controller: create a placeholder `Telescope` row named after the
            //      controller and link it.
            //   4. Multi-telescope controller with a `LastTelescopeId` pointer that is still registered on it.
            //   5. Otherwise don't guess: the session's TelescopeId stays null.
            Guid? resolvedTelescopeId = knownTelescopeId;
            // Resolution only runs when the caller gave no telescope and the controller row
            // exists; an unknown controller id leaves the telescope unresolved.
            if (!resolvedTelescopeId.HasValue && controllerEntity != null)
            {
                var registeredIds = await db.Telescopes
                    .Where(t => t.TelescopeControllerId == controllerEntity.Id)
                    .Select(t => t.Id)
                    .ToListAsync(ct);
                if (registeredIds.Count == 1)
                {
                    resolvedTelescopeId = registeredIds[0];
                }
                else if (registeredIds.Count == 0)
                {
                    // The placeholder is created under the controller lock, so concurrent first
                    // ingests for a bare controller end up on one telescope row.
                    resolvedTelescopeId = await CreatePlaceholderTelescopeAsync(db, controllerEntity, ct);
                }
                else if (controllerEntity.LastTelescopeId is { } lastTelId
                    && registeredIds.Contains(lastTelId))
                {
                    resolvedTelescopeId = lastTelId;
                }
            }

            // While the controller is still within its initial indexing window, grouping is limited to
            // sessions started close to this photo.
            var controllerCreatedAt = controllerEntity?.CreatedAt ?? DateTimeOffset.UtcNow;
            // With no controller row the creation time defaults to now, so the window check always
            // passes and grouping is time-limited.
            var initialIndexing = DateTimeOffset.UtcNow - controllerCreatedAt
                < TimeSpan.FromMinutes(_settings.InitialIndexingWindowMinutes);

            // A resolved telescope is definitive; without one, the session is keyed on the controller and
            // only telescope-less sessions are matched.
            var reusable = db.Sessions.Where(s => s.Status == SessionStatus.Shooting);
            if (resolvedTelescopeId is { } atid)
            {
                reusable = reusable.Where(s => s.TelescopeId == atid);
            }
            else
            {
                // Compared against the raw telescopeControllerId, so photos without a controller
                // group only with sessions that also have none.
                reusable = reusable.Where(s => s.TelescopeId == null && s.TelescopeControllerId == telescopeControllerId);
            }
            reusable = isCalibration
                ? reusable.Where(s => s.SpaceObjectId == null)
                : reusable.Where(s => s.SpaceObjectId == spaceObject.Id);
            if (initialIndexing)
            {
                var windowHours = isCalibration
                    ? _settings.CalibrationAutoGroupingHours
                    : _settings.SessionAutoGroupingHours;
                var windowStart = photoStartedUtc.AddHours(-windowHours);
                var windowEnd = photoStartedUtc.AddHours(windowHours);
                // Example: with 12 grouping hours, a photo at 22:00 matches Shooting sessions
                // started between 10:00 that day and 10:00 the next; outside the window any
                // Shooting session matches.
                reusable = reusable.Where(s => s.StartedAt >= windowStart && s.StartedAt <= windowEnd);
            }

            // Serialize the lookup -> create path per telescope (or controller) so concurrent photos
            // share one session.
            using (await _sessionLocks.AcquireAsync(resolvedTelescopeId ?? telescopeControllerId ?? Guid.Empty, ct))
            {
                // When several sessions match, the most recently started one is reused.
                var existing = await reusable
                    .OrderByDescending(s => s.StartedAt)
                    .FirstOrDefaultAsync(ct);

                if (existing == null)
                {
                    session = new Session
                    {
                        SpaceObjectId = isCalibration ? null : spaceObject.Id,
                        TelescopeId = resolvedTelescopeId,
                        TelescopeControllerId = telescopeControllerId,
                        StartedAt = photoStartedUtc,
                    };
                    db.Sessions.Add(session);
                    // Saved here so session.Id exists for the bucket lookup, lock key and later links.
                    await db.SaveChangesAsync(ct);
                    sessionWasCreated = true;
                    _logger.LogInformation("Created new {Kind} session for {Object} on controller {Controller}",
                        resolvedTelescopeId.HasValue ? "telescope" : "Unknown-telescope",
                        isCalibration ? "calibration" : objectName,
                        controllerEntity?.Name ?? telescopeControllerId?.ToString() ?? "(none)");
                }
                else
                {
                    session = existing;
                    // If this photo is earliest so far, back-fill the session's anchor.
                    if (photoStartedUtc < session.StartedAt) session.StartedAt = photoStartedUtc;
                }
            }
        }

        // Get or create photo bucket — either the caller supplied one and we just verify it exists, or we reuse
        // a matching bucket in this session, or we create a new one.
        PhotoBucket bucket;
        bool bucketWasCreated = false;
        if (predefinedBucketId.HasValue)
        {
            var gb = predefinedBucketId.GetValueOrDefault();
            bucket = await db.PhotoBuckets.FindAsync(new object[] { gb }, ct)
                ?? throw new InvalidOperationException($"Predefined bucket {gb} not found in this scope.");
            // Predefined buckets skip all matching rules; only their time range is widened to
            // cover this photo.
            if (bucket.StartedAt == null || photoStartedUtc < bucket.StartedAt) bucket.StartedAt = photoStartedUtc;
            if (bucket.EndedAt == null || photoStartedUtc > bucket.EndedAt) bucket.EndedAt = photoStartedUtc;
        }
        else
        {
            var channelId = await _channelCatalog.ResolveOrCreateChannelIdAsync(
                session.TelescopeId, filterExp.Filter, photoType, ct);

            // Only lights and darks with a known temperature use tolerance bands; bias frames and
            // temperature-less frames need an exact temperature match, including both being null.
            var temperatureBanded = bucketTemperature != null
                && (photoType == PhotoType.Light || photoType == PhotoType.Dark);

            // Serialize the match -> create path with the owning session's lock.
            using var slotGate = await _sessionLocks.AcquireAsync(session.Id, ct);

            // Temperature-aware matching: small temperature drift joins an existing bucket within the
            // configured tolerance instead of starting a new one.
            if (temperatureBanded)
            {
                var candidates = await db.PhotoBuckets
                    .Where(b => b.SessionId == session.Id
                        && b.PhotoType == photoType
                        && b.ChannelId == channelId
                        && b.ExposureSeconds == filterExp.ExposureSeconds
                        && b.Gain == filterExp.Gain
                        && b.Temperature != null)
                    .Include(b => b.Photos)
                    .ToListAsync(ct);

                // SelectBand may return null when no band is within tolerance, which falls through
                // to creating a new bucket below.
                bucket = TemperatureBucketing.SelectBand(candidates, bucketTemperature!.Value,
                    _settings.TemperatureToleranceCelsius)!;
            }
            else if (photoType == PhotoType.Flat)
            {
                // Flats: reuse the bucket for the same filter and gain regardless of exposure.
                bucket = await db.PhotoBuckets
                    .FirstOrDefaultAsync(b => b.SessionId == session.Id
                        && b.PhotoType == photoType
                        && b.ChannelId == channelId
                        && b.Temperature == bucketTemperature
                        && b.Gain == filterExp.Gain, ct)!;
            }
            else
            {
                bucket = await db.PhotoBuckets
                    .FirstOrDefaultAsync(b => b.SessionId == session.Id
                        && b.PhotoType == photoType
                        && b.ChannelId == channelId
                        && b.ExposureSeconds == filterExp.ExposureSeconds
                        && b.Temperature == bucketTemperature
                        && b.Gain == filterExp.Gain, ct)!;
            }

            // A new bucket takes this photo's temperature as its own, so later frames are banded
            // around the first frame's value.
            if (bucket == null)
            {
                // ChannelId IS the (filter, telescope) identity; Filter stays denormalized for UI.
                bucket = new PhotoBucket
                {
                    SessionId = session.Id,
                    PhotoType = photoType,
                    ChannelId = channelId,
                    Filter = filterExp.Filter,
                    ExposureSeconds = filterExp.ExposureSeconds,
                    Temperature = bucketTemperature,
                    Gain = filterExp.Gain,
                    StartedAt = photoStartedUtc,
                    EndedAt = photoStartedUtc,
                };
                db.PhotoBuckets.Add(bucket);
                // Saved while the session lock is held so the next waiter sees this bucket instead
                // of creating another.
                await db.SaveChangesAsync(ct);
                bucketWasCreated = true;
            }
            else
            {
                // Back-fill bucket anchors as the leading frames arrive.
                if (bucket.StartedAt == null || photoStartedUtc < bucket.StartedAt) bucket.StartedAt = photoStartedUtc;
                if (bucket.EndedAt == null || photoStartedUtc > bucket.EndedAt) bucket.EndedAt = photoStartedUtc;
            }
        }

        // Active-capture attribution needs a controller; photos without one never link to a
        // sequence step, project or validation task.
        var capture = telescopeControllerId is { } captureControllerId
            ? _activeCaptures.Resolve(session.TelescopeId, captureControllerId)
            : null;

        // The photo row is always new here; both dedup checks above returned before any row was
        // written.
        var photo = new Photo
        {
            PhotoBucketId = bucket.Id,
            FileName = fileName,
            SourcePath = sourcePath,
            FileSizeBytes = fileSize,
            DownloadStatus = initialStatus,
            CapturedAt = photoStartedUtc,
            // Pre-populate atomically so the SignalR event hits a fully-formed row (no null-flash on slow lookups).
            Temperature = filterExp.Temperature,
            IsTemperatureManual = false,
            Gain = filterExp.Gain,
            IsGainManual = false,
            RawFilter = filterExp.Filter,
            DedupKey = dedupKey,
            // A capture acquired under a tracked sequence step carries its step-run identity.
            SequenceStepRunId = capture?.StepRunId is { } stepRunId && stepRunId != Guid.Empty ? stepRunId : null,
            CameraRotationValidationTaskId = capture?.CameraRotationValidationTaskId
        };

        // A capture that belongs to a project execution stores the photo and its project link in one
        // serializable transaction.
        await using IDbContextTransaction? photoTransaction = capture?.ProjectExecutionId != null
            ? await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)
            : null;

        // Inside the serializable transaction when one was opened, so the photo and its project
        // session link commit or roll back together.
        db.Photos.Add(photo);
        await db.SaveChangesAsync(ct);

        Guid? wakeProjectId = null;
        if (capture?.ProjectExecutionId is { } projectExecutionId)
        {
            var execution = await db.ProjectExecutions
                .Where(x => x.Id == projectExecutionId)
                .Select(x => new { x.ProjectId, x.TargetId })
                .SingleOrDefaultAsync(ct);
            // The wake target is recorded even when no progress invalidator exists, so the
            // scheduler can still be woken below.
            wakeProjectId = execution?.ProjectId;
            if (execution != null)
            {
                await scope.ServiceProvider.GetRequiredService<ProjectSessionLinkService>()
                    .EnsureCurrentLinkAsync(db, execution.ProjectId, execution.TargetId, projectExecutionId, session.Id, ct);
                await db.SaveChangesAsync(ct);
            }
        }

        if (capture?.ProjectIntentId != null && _projectAttribution != null)
        {
            // Runs before the commit, so exact matching writes inside the same transaction when a
            // project execution opened one.
            await scope.ServiceProvider.GetRequiredService<ProjectCaptureMatcher>()
                .MatchExactAsync(photo.Id, capture, ct);
        }

        if (photoTransaction != null)
        {
            await photoTransaction.CommitAsync(ct);
        }

        // A registered progress invalidator takes over from the direct wake; only one of the two
        // runs.
        if (scope.ServiceProvider.GetService<IProjectProgressInvalidator>() is { } projectProgress)
        {
            await projectProgress.InvalidateSessionAsync(session.Id, ct);
        }
        else if (wakeProjectId.HasValue)
        {
            _projectWake?.Wake(wakeProjectId.Value, ProjectSchedulerWakeReason.ProgressChanged);
        }

        if (capture is not null && capture.StepRunId != Guid.Empty)
        {
            _logger.LogInformation("Linked {FileName} to capture step {StepRunId} of sequence run {InstanceId}",
                fileName, capture.StepRunId, capture.InstanceId);
        }

        _logger.LogInformation("Ingested {Type}/{Filter}/{Exp}s: {FileName} (captured {CapturedAt:u})",
            photoType, filterExp.Filter, filterExp.ExposureSeconds, fileName, photoStartedUtc);

        // A new light frame is added to every Stack light entry that tracks its bucket; approval follows
        // the entry's auto-accept setting.
        if (photoType == PhotoType.Light)
        {
            var lightBucketId = bucket.Id;
            // Only buckets already tracked by a Stack light entry get the photo; other buckets are
            // untouched.
            var stackLightEntries = await db.StackLightEntries
                .Where(e => e.LightBucketId == lightBucketId)
                .Select(e => new { e.Id, e.StackId, e.AutoAcceptNewPhotos })
                .ToListAsync(ct);

            if (stackLightEntries.Count > 0)
            {
                foreach (var stackLightEntry in stackLightEntries)
                {
                    db.StackLightEntryPhotos.Add(new StackLightEntryPhoto
                    {
                        StackLightEntryId = stackLightEntry.Id,
                        PhotoId = photo.Id,
                        IsApproved = stackLightEntry.AutoAcceptNewPhotos, // respects per-LIGHT-entry auto-accept setting
                    });
                }
                await db.SaveChangesAsync(ct);

                // Emit one event per affected entry so dashboards refresh the Stack pane.
                foreach (var stack in stackLightEntries)
                {
                    // Events are sent after the save, so a dashboard that reloads the Stack on
                    // this event finds the new rows.
                    await _hubContext.Clients.Group("all").SendAsync("StackPhotoAdded",
                        new StackPhotoAddedEvent(stack.StackId, stack.Id, photo.Id, stack.AutoAcceptNewPhotos),
                        ct);
                }
            }
        }

        if (sessionWasCreated)
        {
            // Only sent for sessions created in this call; reused and predefined sessions don't
            // raise SessionCreated.
            var telescope = session.TelescopeId is { } sessionTelescopeId
                ? await db.Telescopes.FindAsync(new object[] { sessionTelescopeId }, ct)
                : null;
            await _hubContext.Clients.Group("all").SendAsync("SessionCreated",
                new SessionCreatedEvent(session.Id, spaceObject?.Id, spaceObject?.Name,
                    session.TelescopeId, telescope?.Name, session.StartedAt),
                ct);
        }

        // Sent on every successful ingest, after all rows are saved, with bucketWasCreated telling
        // dashboards whether to add a new bucket row.
        await _hubContext.Clients.Group("all").SendAsync("PhotoDiscovered",
            new PhotoDiscoveredEvent(photo.Id, session.Id, bucket.Id, spaceObject?.Id,
                fileName, sourcePath, spaceObject?.Name, photoType.ToString(),
                filterExp.Filter, filterExp.ExposureSeconds, filterExp.Temperature, filterExp.Gain,
                photo.FileSizeBytes, photoStartedUtc, photo.DiscoveredAt, bucketWasCreated),
            ct);

        if (initialStatus == DownloadStatus.Pending)
        {
            // A configured SyncCutoffUtc replaces the rolling window; example: with no cutoff and
            // 48 hours, a photo from 30 hours ago is queued and one from 50 hours ago is not.
            var ageCutoffUtc = _settings.SyncCutoffUtc is { } syncCutoff
                ? new DateTimeOffset(DateTime.SpecifyKind(syncCutoff, DateTimeKind.Utc))
                : DateTimeOffset.UtcNow.AddHours(-_settings.AutoDownloadWithinHours);
            if (photoStartedUtc >= ageCutoffUtc)
            {
                _logger.LogInformation("Auto-queuing for download (captured {Age:0.0}h ago): {FileName}",
                    (DateTimeOffset.UtcNow - photoStartedUtc).TotalHours, fileName);
                // Status is saved as Queued before enqueueing so the download worker never picks
                // up a row still marked Pending.
                photo.DownloadStatus = DownloadStatus.Queued;
                await db.SaveChangesAsync(ct);
                _downloadService.Enqueue(photo.Id);
            }
            else
            {
                _logger.LogInformation("Skipping auto-download (captured {Age:0.0}h ago, threshold {Threshold}h): {FileName}",
                    (DateTimeOffset.UtcNow - photoStartedUtc).TotalHours, _settings.AutoDownloadWithinHours, fileName);
            }
        }

        return photo;
    }

    /// <summary>
    /// Returns the newest telescope registered on the controller, or creates a placeholder Telescope row
    /// named after the controller when it has none, so subsequent ingests for this controller hit the
    /// single-telescope path instead of leaving TelescopeId null.
    /// </summary>
    public async Task<Guid> EnsurePlaceholderTelescopeAsync(
        Guid controllerId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Fast path — is there already a telescope under this controller?
        var existingId = await db.Telescopes
            .Where(t => t.TelescopeControllerId == controllerId)
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => (Guid?)t.Id)
            .FirstOrDefaultAsync(ct);
        if (existingId is { } alreadyThere) return alreadyThere;

        var controller = await db.TelescopeControllers.FindAsync(new object[] { controllerId }, ct)
            ?? throw new InvalidOperationException($"Telescope controller {controllerId} not found");

        return await CreatePlaceholderTelescopeAsync(db, controller, ct);
    }

    /// <summary>
    /// Creates a placeholder <see cref="Telescope"/> row named after its controller so the active session
    /// has somewhere to group under instead of TelescopeId=null. Re-checks for an existing telescope under the
    /// per-controller lock in case two ingests raced. The alias is derived from the controller's name and
    /// deduplicated with a numeric suffix on collision. Also pushes a TelescopeChanged broadcast so dashboards
    /// pick up the new telescope card.
    /// </summary>
    private async Task<Guid> CreatePlaceholderTelescopeAsync(
        IxvoRiaDbContext db, TelescopeController controller, CancellationToken ct)
    {
        using var _ = await _sessionLocks.AcquireAsync(controller.Id, ct);

        var existingId = await db.Telescopes
            .Where(t => t.TelescopeControllerId == controller.Id)
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => (Guid?)t.Id)
            .FirstOrDefaultAsync(ct);
        // A telescope created by a racing ingest while this call waited for the lock is returned
        // instead of adding a second placeholder.
        if (existingId is { } existing && existing != Guid.Empty) return existing;

        var placeholder = new Telescope
        {
            Name = controller.Name,
            Alias = await UniqueTelescopeAliasAsync(db, ToAlias(controller.Name), ct),
            TelescopeControllerId = controller.Id,
        };
        db.Telescopes.Add(placeholder);
        await db.SaveChangesAsync(ct);

        // Broadcast the new telescope row so the Dashboard's telescope cards rehydrate mid-capture instead
        // of waiting for the user to refresh.
        var withController = await db.Telescopes
            .Include(t => t.TelescopeController)
            .FirstAsync(t => t.Id == placeholder.Id, ct);
        // Reloaded with its controller so the mapper has the controller data the event needs.
        await _hubContext.Clients.Group("all").SendAsync("TelescopeChanged",
            TelescopeMapper.ToChangedEvent(withController, _driverRegistry), ct);

        _logger.LogInformation("Created placeholder telescope '{Name}' for fresh controller {Controller}",
            placeholder.Name, controller.Name);
        return placeholder.Id;
    }

    /// <summary>
    /// URL-safe slug derived from the telescope name: lowercased, internal runs of non-alphanumerics
    /// collapsed to a single hyphen, leading/trailing hyphens trimmed. Falls back to "telescope" when
    /// the name produces nothing usable (emoji-only, all-symbol input, etc.).
    /// </summary>
    internal static string ToAlias(string name)
    {
        var lowered = name.Trim().ToLowerInvariant();
        var slugChars = lowered.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray();
        var raw = new string(slugChars);
        while (raw.Contains("--")) raw = raw.Replace("--", "-");
        raw = raw.Trim('-');
        return string.IsNullOrEmpty(raw) ? "telescope" : raw;
    }

    /// <summary>
    /// Returns <paramref name="baseAlias"/> if no other telescope uses it, else appends -2, -3, ... until
    /// the alias is unique.
    /// </summary>
    internal static async Task<string> UniqueTelescopeAliasAsync(
        IxvoRiaDbContext db, string baseAlias, CancellationToken ct)
    {
        var alias = baseAlias;
        var n = 2;
        // Example: if "seestar" and "seestar-2" exist, the result is "seestar-3"; the check is not
        // locked, so two callers can still pick the same alias.
        while (await db.Telescopes.AnyAsync(t => t.Alias == alias, ct))
        {
            alias = $"{baseAlias}-{n++}";
        }
        return alias;
    }
}
