/*
 * Clears cached master frames from the top level of {BasePath}/masters once per device, as a
 * hosted background task. ExecuteAsync hands off to RunAsync, which reads or creates the single
 * UserSettings row with Id 1 and uses its MasterFileWipeCompleted flag as the gate. The .fit files
 * removed are the same masters/{bucketId}.fit files that MasterGenerationService writes and
 * records in PhotoBucket.MasterPath. After the wipe, ResolveOrInlineGenerateAsync in that service
 * no longer finds the files on disk and falls back to generating them.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// One-shot startup pass that evicts the on-disk master cache:
/// deletes every *.fit, *.fits and *.thumb.jpg under {BasePath}/masters/.
/// After the first run (gated on UserSettings.MasterFileWipeCompleted) it
/// does nothing. Yields first so it never blocks startup.
/// </summary>
public class MasterFileWipeStartupService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IStoragePathResolver _pathResolver;
    private readonly ILogger<MasterFileWipeStartupService> _logger;

    public MasterFileWipeStartupService(
        IServiceScopeFactory scopeFactory,
        IStoragePathResolver pathResolver,
        ILogger<MasterFileWipeStartupService> logger)
    {
        _scopeFactory = scopeFactory;
        _pathResolver = pathResolver;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        try
        {
            await RunAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed. The flag update is the last step, so the
            // flag stays unset and the wipe runs again on the next start.
            _logger.LogError(ex, "MasterFileWipeStartupService failed");
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Gate: run exactly once per device. No row = never wiped = do the work.
        var settings = await db.UserSettings.FindAsync(new object[] { 1 }, ct);
        // The new row is saved at once, so the later SaveChangesAsync calls update this tracked
        // entity.
        if (settings == null)
        {
            settings = new UserSettings { Id = 1 };
            db.UserSettings.Add(settings);
            await db.SaveChangesAsync(ct);
        }
        if (settings.MasterFileWipeCompleted)
        {
            _logger.LogDebug("MasterFileWipeStartupService: already completed, skipping");
            return;
        }

        // A missing directory still counts as done, so the flag is set and the check never
        // repeats.
        var mastersDir = Path.Combine(_pathResolver.BasePath, "masters");
        if (!Directory.Exists(mastersDir))
        {
            _logger.LogInformation("MasterFileWipeStartupService: no masters dir at {Dir}, nothing to wipe", mastersDir);
            settings.MasterFileWipeCompleted = true;
            await db.SaveChangesAsync(ct);
            return;
        }

        int fitsDeleted = 0, thumbsDeleted = 0, errors = 0;
        // EnumerateFiles without a search option lists only the top level. The _tmp_{bucketId}
        // scratch directories and their contents are left alone, and files with other extensions
        // are skipped without being counted.
        foreach (var file in Directory.EnumerateFiles(mastersDir))
        {
            // This check sits outside the per-file try, so cancellation leaves the loop and skips
            // the flag update, and the wipe resumes on the next start.
            ct.ThrowIfCancellationRequested();
            try
            {
                var name = Path.GetFileName(file);
                // ".fits" is tested on its own because such a name does not end in ".fit". The
                // match ignores case, so FRAME.FIT is deleted too.
                if (name.EndsWith(".fit", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".fits", StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                    fitsDeleted++;
                }
                else if (name.EndsWith(".thumb.jpg", StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                    thumbsDeleted++;
                }
            }
            catch (Exception ex)
            {
                // A failed delete is counted and logged without stopping the loop. The flag is
                // still set below, so that file is not tried again on later starts.
                errors++;
                _logger.LogWarning(ex, "Failed to delete cached master file {File}", file);
            }
        }

        _logger.LogInformation(
            "MasterFileWipeStartupService: deleted {Fits} master FITS and {Thumbs} thumbnails from {Dir} ({Errors} errors)",
            fitsDeleted, thumbsDeleted, mastersDir, errors);

        settings.MasterFileWipeCompleted = true;
        await db.SaveChangesAsync(ct);
    }
}
