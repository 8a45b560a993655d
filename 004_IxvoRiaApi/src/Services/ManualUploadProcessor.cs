/*
 * Ingests a staged upload folder into the photo library in a fixed order. ZIP archives are
 * expanded in place, the batch row is flagged as ingesting, and the owning telescope is resolved,
 * along with the contributor for collaboration uploads. Any chosen object, session or bucket is
 * resolved or created once, before a single file is touched. Each FITS file then goes through
 * IngestSingleFileAsync, which reads its headers, decides frame type and object, hands it to the
 * ingestion service, moves it from staging into its library path and records collaboration links.
 * Per-file outcomes are tallied, SignalR listeners are notified, and the batch and staging folder
 * are removed when no file errored.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using FitsReader = IxvoRia.Api.Services.FitsReader;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;

namespace IxvoRia.Api.Services;

/// <summary>
/// Processes a confirmed <see cref="ManualUploadJob"/>: unpacks ZIPs in the staging
/// folder and ingests every FITS/FIT/FTS file (linking light frames to an existing
/// object/session, creating the object when a name was specified), then moves the
/// file into its normal library path. For Collaboration the data is stored under a
/// telescope resolved for the collaborator (see <see cref="ContributorResolver"/>).
/// </summary>
public sealed class ManualUploadProcessor
{
    /// <summary>
    /// Shared by every step: lookups, batch status changes and collaboration links all go through
    /// this one context, so each SaveChangesAsync also persists any pending edits made earlier on
    /// tracked entities.
    /// </summary>
    private readonly IxvoRiaDbContext                db;
    private readonly IStoragePathResolver              pathResolver;
    private readonly IPhotoIngestionService            ingestionService;
    private readonly IFilenameParserService            filenameParser;
    /// <summary>
    /// Used per file to build the library path, make it unique, and record the downloaded state
    /// after the move.
    /// </summary>
    private readonly FileDownloadService               fileDownloader;
    /// <summary>
    /// Broadcasts SpaceObjectCreated, SessionCreated and collaboration change events to the "all"
    /// group and to a per-collaborator group.
    /// </summary>
    private readonly IHubContext<IxvoRiaHub>         hubContext;
    private readonly ILogger<ManualUploadProcessor>    logger;

    /// <summary>Upload staging folder (library-root relative).</summary>
    public const string UploadsFolderName = "uploads";

    /// <summary>Manifest the desktop uploader writes at the staging root.</summary>
    public const string ManifestFileName = "manifest.json";

    public ManualUploadProcessor(
        IxvoRiaDbContext db,
        IStoragePathResolver pathResolver,
        IPhotoIngestionService ingestionService,
        IFilenameParserService filenameParser,
        FileDownloadService fileDownloader,
        IHubContext<IxvoRiaHub> hubContext,
        ILogger<ManualUploadProcessor> logger)
    {
        this.db                = db;
        this.pathResolver      = pathResolver;
        this.ingestionService  = ingestionService;
        this.filenameParser    = filenameParser;
        this.fileDownloader    = fileDownloader;
        this.hubContext        = hubContext;
        this.logger            = logger;
    }

    /// <summary>
    /// Runs the whole upload and returns counts of ingested, skipped and errored files; each early
    /// exit returns (0, 0, 0).
    /// </summary>
    public async Task<UnpackArchiveResult> ProcessAsync(
        ManualUploadJob job,
        TaskContext ctx,
        CancellationToken ct)
    {
        logger.LogInformation("Manual upload ingestion {UploadId} starting (dir {Dir})",
            job.UploadId, job.TempDirAbs);

        // The staging folder can be gone by the time the job runs; there is then nothing to
        // ingest, and the batch row is left as it is.
        if (!Directory.Exists(job.TempDirAbs))
        {
            logger.LogWarning("Manual upload {UploadId}: temp dir vanished before processing", job.UploadId);
            return new UnpackArchiveResult(0, 0, 0);
        }

        // 1. Expand every nested ZIP under the staging folder, in place.
        await ctx.ReportProgressAsync(null, null, "Expanding archive…", ct, force: true);
        // Must run before EnumerateFitsFiles so frames packed inside archives, including nested
        // ones, exist on disk when files are listed.
        await ExpandZipsAsync(job.TempDirAbs, ct);

        // Mark the batch as ingesting.
        var batch = await db.UploadBatches.FindAsync([job.UploadId], ct);
        // Saved only when the status actually changes, so a re-run of a batch already marked
        // Ingesting writes nothing here.
        if (batch is not null && batch.Status != UploadBatchStatus.Ingesting)
        {
            batch.Status = UploadBatchStatus.Ingesting;
            await db.SaveChangesAsync(ct);
        }

        // 2. Resolve the owning telescope and contributor.
        Collaborator? collaborator = null;
        Telescope? telescope;
        // Collaboration uploads take telescope and collaborator from ResolveContributorAsync;
        // other uploads need the telescope named by the job.
        if (job.CollaborationProjectId is not null)
        {
            var project = await db.CollaborationProjects.FindAsync([job.CollaborationProjectId.Value], ct);
            // A deleted project discards the upload completely: the batch row is removed and the
            // staging folder deleted, with nothing ingested.
            if (project is null)
            {
                logger.LogWarning("Collab upload {UploadId}: project {Project} no longer exists; discarding",
                    job.UploadId, job.CollaborationProjectId);
                if (batch is not null)
                {
                    db.UploadBatches.Remove(batch);
                    await db.SaveChangesAsync(ct);
                }
                TryDeleteDirectory(job.TempDirAbs);
                return new UnpackArchiveResult(0, 0, 0);
            }

            (telescope, collaborator) = await ResolveContributorAsync(job, ct);
        }
        else
        {
            // A job without a TelescopeId lands in the same discard path as one whose telescope
            // was deleted.
            telescope = job.TelescopeId is { } tid
                ? await db.Telescopes.FindAsync([tid], ct)
                : null;

            if (telescope is null)
            {
                logger.LogWarning("Manual upload {UploadId}: telescope {TelescopeId} no longer exists; discarding",
                    job.UploadId, job.TelescopeId);
                if (batch is not null)
                {
                    db.UploadBatches.Remove(batch);
                    await db.SaveChangesAsync(ct);
                }
                TryDeleteDirectory(job.TempDirAbs);
                return new UnpackArchiveResult(0, 0, 0);
            }
        }

        // 3. For an explicitly named / chosen deep-sky object, resolve the object
        //    once and create the object + shooting session now (so a failure here
        //    happens before any file is touched).
        SpaceObject? explicitObject = null;
        // Holds the session that light frames are attached to, and every frame in bucket or
        // application mode; when no branch below sets it, null is passed on as providedSession.
        Session? lightSessionExplicit = null;

        // When both conditions hold, application mode wins over bucket, object id and object name,
        // which are then not consulted.
        if (job.IsApplication && collaborator is not null)
        {
            // An application uses the collaborator's audition session: reuse it
            // when its link still exists, otherwise create one stub session for
            // the whole batch.
            var projId = job.CollaborationProjectId!.Value;
            var audition = await db.CollaborationSessions.FirstOrDefaultAsync(cs =>
                cs.CollaborationProjectId == projId &&
                cs.CollaboratorId == collaborator.Id &&
                cs.Type == CollaborationSessionType.Audition, ct);
            // The audition link may point at a session that no longer exists; FindAsync then
            // yields null and a new stub session is created below.
            if (audition is not null)
                lightSessionExplicit = await db.Sessions.FindAsync([audition.SessionId], ct);
            if (lightSessionExplicit is null)
            {
                // The stub has no object and is created already Completed, so the Shooting-session
                // lookup used for explicit objects never picks it up.
                lightSessionExplicit = new Session
                {
                    TelescopeId     = telescope.Id,
                    SpaceObjectId   = null,
                    StartedAt       = DateTimeOffset.UtcNow,
                    Status          = SessionStatus.Completed
                };
                db.Sessions.Add(lightSessionExplicit);
                // Saved first so the session is persisted before the link row that refers to its
                // Id is added.
                await db.SaveChangesAsync(ct);

                db.CollaborationSessions.Add(new CollaborationSession
                {
                    CollaborationProjectId = projId,
                    CollaboratorId         = collaborator.Id,
                    SessionId              = lightSessionExplicit!.Id,
                    Type                   = CollaborationSessionType.Audition
                });
                await db.SaveChangesAsync(ct);
            }
        }
        else if (job.TargetBucketId is { } targetBid)
        {
            // "Existing session" mode — attach everything to one existing session.
            var targetBucket = await db.PhotoBuckets.Include(b => b.Session)
                .FirstOrDefaultAsync(b => b.Id == targetBid, ct);
            // In bucket mode a vanished bucket discards the whole upload, the same way as a
            // missing telescope or project.
            if (targetBucket is null)
            {
                logger.LogWarning("Integrated upload {UploadId}: target bucket {Bucket} no longer exists; discarding",
                    job.UploadId, targetBid);
                if (batch is not null)
                {
                    db.UploadBatches.Remove(batch);
                    await db.SaveChangesAsync(ct);
                }
                TryDeleteDirectory(job.TempDirAbs);
                return new UnpackArchiveResult(0, 0, 0);
            }
            // Every frame, calibration included, goes to the bucket's session; the bucket id
            // itself is also passed to the ingestion service per file.
            lightSessionExplicit = targetBucket.Session;
        }
        else if (job.SpaceObjectId is { } explicitId)
        {
            explicitObject = await db.SpaceObjects.FindAsync([explicitId], ct);
            // Unlike a missing bucket, a missing object id is not fatal: explicitObject stays null
            // and each light frame infers its own object name.
            if (explicitObject is null)
                logger.LogWarning("Manual upload {UploadId}: space object {SpaceObjectId} no longer exists; treating as Auto",
                    job.UploadId, job.SpaceObjectId);
        }
        else if (!string.IsNullOrWhiteSpace(job.SpaceObjectName))
        {
            var name = job.SpaceObjectName.Trim();
            // Case-insensitive match by lower-casing both sides, so "m31" finds an object stored
            // as "M31"; the input is trimmed first, but stored names are compared as they are.
            explicitObject = await db.SpaceObjects
                .FirstOrDefaultAsync(o => o.Name.ToLower() == name.ToLower(), ct);
            if (explicitObject is null)
            {
                // Saved at once so the generated Id and CreatedAt are available for the broadcast.
                explicitObject = new SpaceObject { Name = name };
                db.SpaceObjects.Add(explicitObject);
                await db.SaveChangesAsync(ct);

                await hubContext.Clients.Group("all").SendAsync(
                    "SpaceObjectCreated",
                    new SpaceObjectCreatedEvent(
                        explicitObject.Id, explicitObject.Name,
                        null, null,
                        explicitObject.CreatedAt,
                        TotalSessions: 0, TotalPhotos: 0),
                    ct);
            }
        }

        if (explicitObject is not null)
        {
            // Reuses the latest session still Shooting for this telescope and object, so repeated
            // uploads of one target collect in one session instead of one per upload.
            lightSessionExplicit = await db.Sessions
                .Where(s => s.TelescopeId == telescope.Id
                         && s.SpaceObjectId == explicitObject.Id
                         && s.Status == SessionStatus.Shooting)
                .OrderByDescending(s => s.StartedAt)
                .FirstOrDefaultAsync(ct);

            if (lightSessionExplicit is null)
            {
                // New sessions carry the job's collaboration project id, which is null for plain
                // manual uploads, so collaboration sessions are bound from the start.
                lightSessionExplicit = new Session
                {
                    TelescopeId   = telescope.Id,
                    SpaceObjectId = explicitObject.Id,
                    StartedAt     = DateTimeOffset.UtcNow,
                    Status        = SessionStatus.Shooting,
                    CollaborationProjectId = job.CollaborationProjectId
                };
                db.Sessions.Add(lightSessionExplicit);
                await db.SaveChangesAsync(ct);

                await hubContext.Clients.Group("all").SendAsync(
                    "SessionCreated",
                    new SessionCreatedEvent(
                        lightSessionExplicit.Id,
                        explicitObject.Id, explicitObject.Name,
                        telescope.Id, telescope.Name,
                        lightSessionExplicit.StartedAt),
                    ct);
            }
            else if (
                job.CollaborationProjectId is {} collabProjId &&
                lightSessionExplicit.CollaborationProjectId != collabProjId)
            {
                // Bind the reused shooting session to this collaboration project.
                lightSessionExplicit.CollaborationProjectId = collabProjId;
                // Only this rebinding is saved here; otherwise the reused session is taken as
                // found.
                await db.SaveChangesAsync(ct);
            }
        }

        // 4. Ingest each FITS file.
        var fitsFiles = EnumerateFitsFiles(job.TempDirAbs).ToList();
        // Materialised once so the total used for progress is fixed before files start moving out
        // of the staging tree.
        var total    = fitsFiles.Count;
        var ingested = 0;
        var skipped  = 0;
        var errors   = 0;
        // processed counts every attempted file whatever its outcome, so after a full pass it
        // equals ingested + skipped + errors.
        var processed = 0;

        await ctx.ReportProgressAsync(0, total, "Ingesting files…", ct, force: true);

        foreach (var stagedPath in fitsFiles)
        {
            // Cancellation stops before the next file; files already moved stay in the library.
            if (ct.IsCancellationRequested) break;

            var fileName = Path.GetFileName(stagedPath);
            // A throw from one file counts as an error and does not stop the remaining files.
            try
            {
                // batch?.FrameExternalId passes null when there is no batch row, and no ExternalId
                // is then stamped on the photos.
                var outcome = await IngestSingleFileAsync(
                    job, stagedPath, telescope, explicitObject,
                    lightSessionExplicit, collaborator, batch?.FrameExternalId, ct);

                switch (outcome)
                {
                    case IngestOutcome.Ingested: ingested++; break;
                    case IngestOutcome.Skipped:  skipped++;  break;
                    case IngestOutcome.Error:    errors++;   break;
                }
            }
            catch (Exception ex)
            {
                errors++;
                logger.LogError(ex, "Manual upload {UploadId}: ingestion threw on {File}", job.UploadId, stagedPath);
            }

            processed++;
            await ctx.ReportProgressAsync(processed, total, $"Ingesting {fileName}…", ct);
        }

        logger.LogInformation("Manual upload ingestion {UploadId} complete: ingested={Ingested} skipped={Skipped} errors={Errors}",
            job.UploadId, ingested, skipped, errors);

        // Final 100% so the completed state reads truthfully.
        await ctx.ReportProgressAsync(total, total, $"Ingested {ingested}, skipped {skipped}, errors {errors}", ct, force: true);

        // 5. Nudge collaboration listeners so the UI refreshes, and tidy up an
        //    unproblematic batch (errors keep the folder for inspection).
        if (job.CollaborationProjectId is { } projectGuid)
        {
            // Collaboration listeners are told only when at least one file was ingested; runs that
            // only skipped or failed send nothing.
            if (ingested > 0)
            {
                await hubContext.Clients.Group("all")
                    .SendAsync("CollaborationChanged", new CollaborationChangedEvent(projectGuid), ct);

                // The per-collaborator group is named collab:{collaborator Id}, so only that
                // contributor's listeners get this event.
                if (collaborator is not null)
                    await hubContext.Clients.Group($"collab:{collaborator.Id}")
                        .SendAsync("CollaboratorDataChanged", new CollaboratorDataChangedEvent(collaborator.Id), ct);
            }
        }

        if (batch is not null)
        {
            // A run with no errors (skips allowed) removes the batch and the whole staging folder,
            // including skipped FITS files and non-FITS leftovers, since only ingested files were
            // moved out.
            if (errors == 0)
            {
                db.UploadBatches.Remove(batch);
                await db.SaveChangesAsync(ct);
                TryDeleteDirectory(job.TempDirAbs);
            }
            else
            {
                // Any error keeps the row, flagged IngestFailed, together with its staging folder.
                batch.Status = UploadBatchStatus.IngestFailed;
                await db.SaveChangesAsync(ct);

                // Incomplete data: keep the staging folder and warn so the user notices.
                logger.LogWarning("Manual upload batch {BatchId} kept for inspection (errors={Errors})",
                    job.UploadId, errors);
            }
        }
        else
        {
            // No batch: always clean up.
            TryDeleteDirectory(job.TempDirAbs);
        }

        // Example: ten files with seven ingested, two duplicates and one with no frame type return
        // (7, 2, 1).
        return new UnpackArchiveResult(ingested, skipped, errors);
    }

    /// <summary>Ingests, destages and links one FITS file.</summary>
    private async Task<IngestOutcome> IngestSingleFileAsync(
        ManualUploadJob job,
        string stagedPath,
        Telescope telescope,
        SpaceObject? explicitObject,
        Session? lightSessionExplicit,
        Collaborator? collaborator,
        string? frameExternalId,
        CancellationToken ct)
    {
        var fileName  = Path.GetFileName(stagedPath);
        var fileInfo  = new FileInfo(stagedPath);
        // Zero-length or vanished files count as errors, not skips, which also keeps the batch
        // folder for inspection.
        if (!fileInfo.Exists || fileInfo.Length == 0)
        {
            logger.LogWarning("Manual upload {UploadId}: {File} empty/missing", job.UploadId, fileName);
            return IngestOutcome.Error;
        }

        List<FitsReader.FitsHeader>? fitsHeaders;
        try
        {
            // Only headers are read; a read failure is logged and the file continues with an empty
            // header list, so frame type, date and object then fall back to filename and file
            // times.
            fitsHeaders = FitsReader.ReadHeadersOnly(stagedPath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to read FITS headers for {File}", fileName);
            fitsHeaders = [];
        }

        DateTime recordedAtUtc;
        // Surrounding single quotes and spaces are stripped from the header value before it is
        // parsed.
        var dateObs = FitsReader.FindHeader(fitsHeaders, "DATE-OBS")?.Value?.Trim('\'', ' ');
        // AssumeUniversal treats a value without an offset as UTC, and AdjustToUniversal converts
        // a value with an offset to UTC.
        if (!string.IsNullOrEmpty(dateObs) && DateTime.TryParse(
                dateObs, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsedDt))
        {
            // Forces Kind to Utc so the recorded time is tagged as UTC whatever TryParse returned.
            recordedAtUtc = DateTime.SpecifyKind(parsedDt, DateTimeKind.Utc);
        }
        else
        {
            // Without a usable DATE-OBS, the file's last write time becomes the recording time.
            recordedAtUtc = fileInfo.LastWriteTimeUtc;
        }

        var imagetypValue = FitsReader.FindHeader(fitsHeaders, "IMAGETYP")?.Value;
        var fitsPhotoType = PhotoTypeFromImageTyp(imagetypValue);

        var filename    = filenameParser.Parse(fileName);
        // The IMAGETYP header wins; the filename parser's type is only a fallback, and a file with
        // neither counts as an error.
        var photoType   = fitsPhotoType ?? filename?.PhotoType;
        if (photoType is null)
        {
            logger.LogWarning("Manual upload {UploadId}: cannot determine frame type for {File}",
                job.UploadId, fileName);
            return IngestOutcome.Error;
        }

        // Calibration frames get no object name and no session in explicit-object or Auto mode.
        var isCalibration = photoType is PhotoType.Dark or PhotoType.Flat or PhotoType.Bias;
        // Stays empty for calibration frames and for all frames in bucket and application mode.
        var objectName         = "";
        Session? photoSession   = null;

        // Bucket and application mode skip object inference: every frame type shares the one
        // session resolved in ProcessAsync.
        if (job.TargetBucketId is not null || job.IsApplication)
        {
            photoSession = lightSessionExplicit;
        }
        else if (!isCalibration)
        {
            if (explicitObject is not null)
            {
                objectName    = explicitObject.Name;
                photoSession  = lightSessionExplicit;
            }
            else
            {
                // In Auto mode the filename's object wins over the OBJECT header; the header is
                // used only when the filename yields nothing usable.
                var nameFromFilename = filename?.ObjectName?.Trim();
                var nameFromHeader   = FitsReader.FindHeader(fitsHeaders, "OBJECT")?.Value?.Trim('\'', ' ');
                var inferred         = !string.IsNullOrWhiteSpace(nameFromFilename) ? nameFromFilename : nameFromHeader;

                // A light frame whose object comes from neither source is rejected as an error and
                // stays in staging.
                if (string.IsNullOrWhiteSpace(inferred))
                {
                    logger.LogWarning("Manual upload {UploadId}: light frame {File} in Auto mode but no object inferable",
                        job.UploadId, fileName);
                    return IngestOutcome.Error;
                }

                objectName = inferred;
            }
        }

        // Collaboration uploads get a collab:// (or collab-app:// for applications)
        // source path; everything else is a manual:// upload.
        var sourcePath = job.CollaborationProjectId is { } collabProjId && collaborator is not null
            ? job.IsApplication
                ? $"collab-app://{collabProjId}/{collaborator.Id}/{fileName}"
                : $"collab://{collabProjId}/{collaborator.Id}/{fileName}"
            : $"manual://{job.UploadId}/{fileName}";

        // Duplicate check fingerprint, so a file already ingested (re-sent after
        // an abort) is skipped rather than doubled.
        var fingerprint = job.CollaborationProjectId is null
            ? PhotoFingerprint.Compute(fileName, fitsHeaders)
            : null;

        Photo? ingestedPhoto;
        try
        {
            // A null result is treated as an already-ingested duplicate; an exception from the
            // service counts as an error and leaves the file in staging.
            ingestedPhoto = await ingestionService.IngestPhotoAsync(
                sourcePath: sourcePath,
                fileName: fileName,
                fileSize: fileInfo.Length,
                telescopeControllerId: null,
                objectName: objectName,
                photoType: photoType.Value,
                recordedAt: recordedAtUtc,
                providedSession: photoSession,
                status: DownloadStatus.Downloaded,
                telescopeId: telescope.Id,
                photoBucketId: job.TargetBucketId,
                fingerprint: fingerprint,
                ct: ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Manual upload {UploadId}: ingestion failed for {File}", job.UploadId, fileName);
            return IngestOutcome.Error;
        }

        if (ingestedPhoto is null)
        {
            // Already ingested under the same identity (re-send after an abort):
            // skip — but still register the application frame link.
            if (job.IsApplication && collaborator is not null)
            {
                // Finds the earlier photo by its source path, ignoring global query filters so
                // that rows those filters would hide are found too; the application slot is then
                // linked to it.
                var existingPhotoId = await db.Photos
                    .IgnoreQueryFilters()
                    .Where(p => p.SourcePath == sourcePath)
                    .Select(p => (Guid?)p.Id)
                    .FirstOrDefaultAsync(ct);
                if (existingPhotoId is { } existingId)
                    await LinkApplicationFrameAsync(collaborator.Id, fileName, existingId, ct);
            }
            // Skipped files are not moved; they stay in staging and are removed with the folder
            // when the run has no errors.
            return IngestOutcome.Skipped;
        }

        // Destage the file to its library path.
        var photoWithContext = await db.Photos
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session)
                    .ThenInclude(s => s.Telescope)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session)
                    .ThenInclude(s => s.TelescopeController)
            .Include(p => p.PhotoBucket)
                .ThenInclude(b => b.Session)
                    .ThenInclude(s => s.SpaceObject)
            .FirstOrDefaultAsync(p => p.Id == ingestedPhoto.Id, ct);

        // The photo is reloaded with bucket, session, telescope, controller and object before it
        // goes to BuildLocalPath; if it is gone, the file stays staged and counts as an error.
        if (photoWithContext is null)
        {
            logger.LogWarning("Manual upload {UploadId}: photo {Id} disappeared after ingestion", job.UploadId, ingestedPhoto.Id);
            return IngestOutcome.Error;
        }

        // The built path passes through EnsureUniqueLocalPathAsync; the relative result is what
        // gets recorded, and its absolute form is the move target.
        var relPath = await fileDownloader.EnsureUniqueLocalPathAsync(
            db, photoWithContext, fileDownloader.BuildLocalPath(photoWithContext), ct);
        var absPath = pathResolver.ToAbsolute(relPath);

        // The target folder may not exist yet, and File.Move does not create folders.
        Directory.CreateDirectory(Path.GetDirectoryName(absPath)!);
        try
        {
            // File.Move without overwrite throws when the target exists, so any file already at
            // that path is deleted first.
            if (File.Exists(absPath)) File.Delete(absPath);
            // If the move fails, the photo row created above remains, but the file stays staged
            // and the outcome is Error.
            File.Move(stagedPath, absPath);
        }
        catch (Exception moveEx)
        {
            logger.LogWarning(moveEx, "Manual upload {UploadId}: file move failed for {File}", job.UploadId, fileName);
            return IngestOutcome.Error;
        }

        // Records the final absolute and relative paths and the staged file size on the photo.
        await fileDownloader.MarkDownloadedAsync(db, photoWithContext, absPath, relPath, fileInfo.Length, ct);

        // Carry the batch's frame id onto the photo.
        if (frameExternalId is not null)
            photoWithContext.ExternalId = frameExternalId;

        // 6. Data-collaboration link: application frames bind to their declared
        //    slot, other uploads link their session as a contribution.
        if (job.CollaborationProjectId is { } projId && collaborator is not null)
        {
            if (job.IsApplication)
            {
                // Application frames fill their declared slot instead of linking a session as a
                // contribution.
                await LinkApplicationFrameAsync(collaborator.Id, fileName, photoWithContext.Id, ct);
            }
            else
            {
                var session = photoWithContext.PhotoBucket?.Session;
                if (session is not null)
                {
                    // The session is bound to the project even when it was created or reused
                    // without it.
                    if (session.CollaborationProjectId != projId)
                        session.CollaborationProjectId = projId;

                    // Checked by project and session only, so a session already linked for this
                    // project gets no second link, whichever collaborator made the first.
                    var exists = await db.CollaborationSessions.AnyAsync(cs =>
                        cs.CollaborationProjectId == projId && cs.SessionId == session.Id, ct);

                    if (!exists)
                    {
                        db.CollaborationSessions.Add(new CollaborationSession
                        {
                            CollaborationProjectId = projId,
                            CollaboratorId         = collaborator.Id,
                            SessionId              = session.Id,
                            Type                   = CollaborationSessionType.Contribution
                        });
                    }
                }

                // This save also persists the session's project id and any new link row added
                // above.
                collaborator.LastContributedAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(ct);
            }
        }

        return IngestOutcome.Ingested;
    }

    /// <summary>
    /// Binds the application frame a file fulfils: the declared slot whose
    /// <see cref="CollaborationApplicationFrame.DeclaredFileName"/> matches and
    /// that has no photo yet. When no such slot exists nothing is linked.
    /// </summary>
    private async Task LinkApplicationFrameAsync(
        Guid collaboratorId,
        string fileName,
        Guid photoId,
        CancellationToken ct)
    {
        // Only a slot still without a photo can match, so a re-sent file never replaces an earlier
        // link; with several matching slots, the first one returned is taken.
        var frame = await db.CollaborationApplicationFrames.FirstOrDefaultAsync(f =>
            f.CollaboratorId == collaboratorId &&
            f.PhotoId == null &&
            f.DeclaredFileName == fileName, ct);
        if (frame is not null)
        {
            frame.PhotoId = photoId;
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Resolves the telescope and collaborator for a contributor Collab manual upload.
    ///
    /// Identity priority:
    /// 1. Return token (returning contributor) → restore prior identity.
    /// 2. Otherwise resolve by name and hardware context via <see cref="ContributorResolver"/>.
    /// </summary>
    private async Task<(Telescope telescope, Collaborator collaborator)> ResolveContributorAsync(
        ManualUploadJob job,
        CancellationToken ct)
    {
        var projectId = job.CollaborationProjectId!.Value;

        // The return token is tried first; when it yields no identity, the name-based resolve
        // below runs instead.
        if (!string.IsNullOrWhiteSpace(job.ContributorReturnToken))
        {
            var byToken = await ContributorResolver.ResolveByTokenAsync(
                db, projectId, job.ContributorReturnToken,
                job.CollaboratorTelescopeName, logger, ct);
            if (byToken is not null)
                return byToken.Value;

            // Token not found — fall through to a regular resolve
        }

        // A missing kind becomes the enum's default value.
        var kind = job.CollaboratorKind.GetValueOrDefault();
        // Contributors resolved on this path are recorded as ContributorType.Web.
        return await ContributorResolver.ResolveAsync(
            db, projectId,
            displayName:         job.CollaboratorDisplayName,
            telescopeName:       job.CollaboratorTelescopeName,
            kind:                kind,
            remoteInstallationId: job.RemoteInstallationId,
            logger:              logger,
            ct:                  ct,
            contributorType:     ContributorType.Web);
    }

    // ───────────────────────────── helpers ─────────────────────────────

    /// <summary>
    /// Yields FITS frame files under the staged tree, skipping hidden (dot) files.
    /// </summary>
    private static IEnumerable<string> EnumerateFitsFiles(string root)
    {
        // Searches all subfolders, including those created by ZIP extraction.
        foreach (var file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
        {
            // Lower-cased so "IMG.FITS" and "img.Fit" both match.
            var ext = Path.GetExtension(file).ToLowerInvariant();
            // Names starting with a dot are skipped, e.g. "._frame.fits".
            if ((ext == ".fits" || ext == ".fit" || ext == ".fts") &&
                !Path.GetFileName(file).StartsWith('.'))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// Expands every ZIP under <paramref name="root"/> in place (archive deleted
    /// after extraction), looping until no archive remains to unwrap nested ZIPs.
    /// Archives that fail to expand are left in place.
    /// </summary>
    private async Task ExpandZipsAsync(string root, CancellationToken ct)
    {
        // Remembers archives that failed, so later passes exclude them; without this a corrupt ZIP
        // would be found on every pass and the loop would never end.
        var seenBadZips = new HashSet<string>();

        while (!ct.IsCancellationRequested)
        {
            // Re-scanned each pass so archives extracted from other archives are found. Example:
            // a.zip holding b.zip; pass one extracts into a/ and deletes a.zip, pass two extracts
            // a/b.zip into a/b/, and pass three finds none.
            var zips = Directory.EnumerateFiles(root, "*.zip", SearchOption.AllDirectories)
                .Where(z => !seenBadZips.Contains(z))
                .ToList();

            if (zips.Count == 0) break;

            foreach (var zipPath in zips)
            {
                // Each archive extracts into a sibling folder named after it, e.g. night.zip into
                // night/.
                var extractDir = Path.Combine(
                    Path.GetDirectoryName(zipPath)!,
                    Path.GetFileNameWithoutExtension(zipPath));

                try
                {
                    Directory.CreateDirectory(extractDir);
                    // overwriteFiles lets extraction proceed over files that already exist in the
                    // target folder.
                    ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);
                    // Deleting the archive after a successful extraction is what lets the loop
                    // end.
                    File.Delete(zipPath);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to expand zip {Zip}; leaving in place", zipPath);
                    // The failed archive stays on disk.
                    seenBadZips.Add(zipPath);
                }
            }

            // Yield so cancel requests stay responsive.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Promotes IMAGETYP to a known <see cref="PhotoType"/> when recognisable.
    /// </summary>
    private static PhotoType? PhotoTypeFromImageTyp(string? imagetypValue)
    {
        // A null result leaves the frame type to the filename parser.
        if (string.IsNullOrWhiteSpace(imagetypValue)) return null;

        // Checks run in order and the first substring match wins, e.g. "'Light Frame'" becomes
        // "LIGHT FRAME" and maps to Light.
        var normalized = imagetypValue.Trim('\'', ' ').ToUpperInvariant();
        if (normalized.Contains("LIGHT")) return PhotoType.Light;
        if (normalized.Contains("DARK"))  return PhotoType.Dark;
        if (normalized.Contains("FLAT"))  return PhotoType.Flat;
        // "ZERO" is also read as a bias frame.
        if (normalized.Contains("BIAS") || normalized.Contains("ZERO")) return PhotoType.Bias;
        return null;
    }

    /// <summary>
    /// Removes a staging directory; failures are logged and ignored.
    /// </summary>
    public void TryDeleteDirectory(string path)
    {
        try
        {
            // Recursive delete removes everything still left in staging.
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception ex)
        {
            // Logged at debug level only; callers carry on as if the removal had succeeded.
            logger.LogDebug(ex, "Failed to delete {Path}", path);
        }
    }

    /// <summary>
    /// Outcome of one file; ProcessAsync adds each one to its matching counter.
    /// </summary>
    private enum IngestOutcome { Ingested, Skipped, Error }
}
