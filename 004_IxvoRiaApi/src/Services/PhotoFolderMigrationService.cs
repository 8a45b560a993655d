using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace IxvoRia.Api.Services;

/// <summary>
/// One-time migration: relocate existing photos from the
/// legacy TargetName-based path layout to the canonical
/// Target/Controller/Date layout. Runs once per installation, gated by
/// <see cref="UserSettings.PhotoFolderMigrationCompleted"/>.
///
/// Why a BackgroundService (rather than a startup handler in Program.cs):
/// migration may take several seconds for users with thousands of photos,
/// and a synchronous startup blocker would delay host readiness for the
/// entire web server. Running here in parallel keeps the API responsive
/// while the file moves happen in the background.
///
/// Idempotent and safe to interrupt: each photo's old file is verified to
/// exist on disk before it's moved, and the destination dir is created on
/// demand. If we crash mid-run, the flag stays false and the next start
/// resumes with whatever still needs moving.
/// </summary>
public class PhotoFolderMigrationService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ILogger<PhotoFolderMigrationService> _logger;

    public PhotoFolderMigrationService(
        IServiceScopeFactory scopeFactory,
        IStoragePathResolver pathResolver,
        ILogger<PhotoFolderMigrationService> logger)
    {
        _scopeFactory = scopeFactory;
        _pathResolver = pathResolver;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the host a moment to finish wiring up (initial DB migrations,
        // settings bootstrap, etc.) before we start hammering the DB.
        await Task.Yield();

        try
        {
            await RunAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Normal on shutdown.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PhotoFolderMigrationService failed");
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The DbContext and FileDownloadService are resolved from a scope created here, and both
        // are disposed when RunAsync returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var downloadService = scope.ServiceProvider.GetRequiredService<FileDownloadService>();

        // Settings live in a single row with key 1.
        var userSettings = await db.UserSettings.FindAsync([1], ct);
        if (userSettings == null)
        {
            // Settings row hasn't been bootstrapped yet; create it inline so
            // we don't spin forever waiting for some other code path.
            userSettings = new UserSettings { Id = 1 };
            db.UserSettings.Add(userSettings);
            await db.SaveChangesAsync(ct);
        }

        if (userSettings.PhotoFolderMigrationCompleted)
        {
            _logger.LogDebug("PhotoFolderMigrationService: already completed, skipping");
            return;
        }

        _logger.LogInformation("PhotoFolderMigrationService: starting one-time folder reorganization");

        // Include the navigation chain so BuildLocalPath can resolve Target /
        // Controller / Date without re-querying per row. Pulling these into a
        // list keeps the move loop simple and avoids keeping a reader open
        // while we save.
        var photos = await db.Photos
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.Telescope)
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.TelescopeController)
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session).ThenInclude(s => s!.SpaceObject)
            .Where(p => p.LocalPath != null)
            .ToListAsync(ct);

        int migrated = 0;
        int alreadyInPlace = 0;
        int missing = 0;
        int conflict = 0;
        int errors = 0;
        int processedSinceSave = 0;

        foreach (var photo in photos)
        {
            ct.ThrowIfCancellationRequested();

            // This is non-null because the query filtered out rows with a null LocalPath.
            var relative = photo.LocalPath!;
            string newRelative;
            try
            {
                newRelative = downloadService.BuildLocalPath(photo);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not compute new path for photo {Id} ({File})",
                    photo.Id, photo.FileName);
                errors++;
                continue;
            }

            // An ordinal comparison means a path that differs only in case or separator style is
            // treated as different and goes through the existence checks.
            if (string.Equals(relative, newRelative, StringComparison.Ordinal))
            {
                alreadyInPlace++;
                continue;
            }

            var oldAbs = _pathResolver.ToAbsolute(relative);
            var newAbs = _pathResolver.ToAbsolute(newRelative);

            var oldExists = File.Exists(oldAbs);
            var newExists = File.Exists(newAbs);

            if (!oldExists && !newExists)
            {
                // The row keeps its old LocalPath. Only the count records it.
                missing++;
                continue;
            }
            // The row is repointed with no file operation. It still counts as migrated and goes
            // into the next batch save.
            if (!oldExists && newExists)
            {
                // Some other code wrote it to the new location already (or we
                // ran the migration in a previous life that crashed before
                // updating the row). Just point at the new path.
                photo.LocalPath = newRelative;
                migrated++;
            }
            else if (oldExists && newExists)
            {
                // Genuinely ambiguous — both copies exist. Leave the old one
                // alone and don't touch the DB row; startup logs will tell the
                // user about it so they can investigate manually.
                _logger.LogWarning(
                    "Both old and new paths exist for photo {Id}: old={Old} new={New} — leaving alone",
                    photo.Id, oldAbs, newAbs);
                conflict++;
                continue;
            }
            else
            {
                try
                {
                    // GetDirectoryName returns null or empty for a path with no directory part, so
                    // CreateDirectory is skipped in that case.
                    var destDir = Path.GetDirectoryName(newAbs);
                    if (!string.IsNullOrEmpty(destDir))
                        Directory.CreateDirectory(destDir);

                    // The file is moved before the row changes. A crash after the move but before
                    // the next save leaves the old file gone and the new one present, and the
                    // branch that only repoints the row picks that up on the next run. File.Move
                    // without overwrite throws if the destination appeared in the meantime, and
                    // that lands in the catch below.
                    File.Move(oldAbs, newAbs);
                    photo.LocalPath = newRelative;
                    migrated++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to move photo {Id}: {Old} → {New}",
                        photo.Id, oldAbs, newAbs);
                    errors++;
                    continue;
                }
            }

            // Only rows whose LocalPath changed reach this point. Missing, conflict, error and
            // already-in-place cases all `continue` first, so the batch counts only pending edits.
            processedSinceSave++;
            // Changes are saved every 50 edited rows. For example, 120 edits are saved at 50 and
            // at 100, and the remaining 20 are saved after the loop.
            if (processedSinceSave >= 50)
            {
                await db.SaveChangesAsync(ct);
                processedSinceSave = 0;

                // Throttle and yield between batches
                await Task.Delay(1, ct);
            }
        }

        // This saves the last partial batch of fewer than 50 rows. Without it those edits would
        // only be saved along with the completion flag.
        if (processedSinceSave > 0)
            await db.SaveChangesAsync(ct);

        // Sweep up the now-empty trees left behind by the moves. Best-effort —
        // anything we can't delete (locked by AV/backup, leftover subtree
        // staying just a directory we don't care about) is silently skipped.
        var basePath = _pathResolver.BasePath;
        // This stays 0 if the base directory doesn't exist or the prune throws. A failed prune
        // does not stop the completion flag from being set.
        int prunedDirs = 0;
        try
        {
            if (Directory.Exists(basePath))
            {
                prunedDirs = PruneEmptyDirectories(basePath, isRoot: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to prune empty directories under {Base}", basePath);
        }

        // The flag is set even when photos ended as missing, conflict or errors. Those rows are
        // never retried on a later start, because the whole pass is skipped once this is true.
        userSettings.PhotoFolderMigrationCompleted = true;
        await db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "PhotoFolderMigrationService completed: migrated={Migrated} alreadyInPlace={InPlace} missing={Missing} conflict={Conflict} errors={Errors} prunedDirs={Pruned}",
            migrated, alreadyInPlace, missing, conflict, errors, prunedDirs);
    }

    private static int PruneEmptyDirectories(string dir, bool isRoot)
    {
        var removed = 0;

        // Depth-first: clean children first so the parent can become empty.
        foreach (var sub in Directory.EnumerateDirectories(dir))
            removed += PruneEmptyDirectories(sub, isRoot: false);

        // The base directory itself is never removed, even when it ends up empty. Only
        // subdirectories are pruned.
        if (!isRoot && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            try
            {
                Directory.Delete(dir);
                removed++;
            }
            catch
            {
                // Ignore — locked or vanished between enumerate and delete.
            }
        }

        return removed;
    }
}
