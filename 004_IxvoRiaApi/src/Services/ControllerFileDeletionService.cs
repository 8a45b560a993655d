using Microsoft.EntityFrameworkCore;

using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Deletes ingested photo files off the telescope-controller share IxvoRia
/// pulled them from — the remote half of the retention cleanup. This is the place
/// that reaches across the network, and it rides on the same pooled connection
/// the pull pipeline uses rather than opening one of its own.
///
/// Failures here are deliberately NOT fatal to the caller: a file or directory
/// that couldn't be removed is counted and reported in the returned
/// <see cref="Result"/>.
/// </summary>
public sealed class ControllerFileDeletionService
{
    private readonly IxvoRiaDbContext _db;
    // Named-share primitive (per-path DeleteFileAsync + empty-directory cleanup)
    // stays on the manager; the connection itself comes from the pool.
    private readonly ISmbConnectionManager _smbManager;
    private readonly ISmbConnectionPool _smbPool;
    private readonly ITelescopeDriverRegistry _driverRegistry;
    private readonly ILogger<ControllerFileDeletionService> _logger;

    public ControllerFileDeletionService(
        IxvoRiaDbContext db,
        ISmbConnectionManager smbManager,
        ISmbConnectionPool smbPool,
        ITelescopeDriverRegistry driverRegistry,
        ILogger<ControllerFileDeletionService> logger)
    {
        _db = db;
        _smbManager = smbManager;
        _smbPool = smbPool;
        _driverRegistry = driverRegistry;
        _logger = logger;
    }

    /// <param name="remotePaths">
    /// The <c>RemotePath</c> values taken from the controller's <c>FitsFile</c> rows.
    /// </param>
    public async Task<Result> DeleteAsync(
        Guid controllerId,
        IReadOnlyCollection<string> remotePaths,
        CancellationToken ct = default)
    {
        // Empty input returns before touching the database or network, so nothing is counted as
        // failed.
        if (remotePaths.Count == 0)
        {
            return new Result(0, 0, 0);
        }

        var controller = await _db.TelescopeControllers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Id == controllerId, ct);

        // Query filters are bypassed so a controller hidden by a filter can still have its files
        // cleaned. An unknown or address-less controller counts every path as failed, since the
        // files may still exist on the device.
        if (controller is null || string.IsNullOrEmpty(controller.IpAddress))
        {
            _logger.LogWarning(
                "Controller-side delete skipped: controller {Id} is unknown or has no IP address.", controllerId);
            return new Result(0, remotePaths.Count, 0);
        }

        var driver = _driverRegistry.GetDriver(controller.Type);
        // Controllers without SMB report zero failures: there is nothing IxvoRia could have
        // deleted, so nothing is left undone.
        if (!driver.SupportsSmb)
        {
            _logger.LogInformation(
                "Controller-side delete skipped: {Type} controllers hold no share IxvoRia can write to; {Count} file(s) left in place.",
                controller.Type, remotePaths.Count);
            return new Result(0, 0, 0);
        }

        // An empty per-controller share name falls back to the driver default.
        var shareName = string.IsNullOrEmpty(controller.ShareName) ? driver.DefaultShareName : controller.ShareName;
        var auth = driver.GetSmbAuth(controller.SmbUsername, controller.SmbPassword);

        // SAME pooled connection the pull pipeline uses — the share is never
        // mapped twice.
        using var lease = await _smbPool.AcquireAsync(
            controller.Id, controller.IpAddress, shareName, auth, ct);

        // An unreachable device counts all paths as failed so the caller knows the files remain
        // remotely.
        if (lease is null)
        {
            _logger.LogWarning(
                "Controller-side delete skipped: could not reach {Name} at {Ip} — the {Count} file(s) remain on the device.",
                controller.Name, controller.IpAddress, remotePaths.Count);
            return new Result(0, remotePaths.Count, 0);
        }

        var deleted = 0;
        var failed = 0;
        var touchedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in remotePaths)
        {
            ct.ThrowIfCancellationRequested();
            // Blank paths are skipped and counted neither as deleted nor as failed, so deleted
            // plus failed can be less than the input count.
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (await _smbManager.DeleteFileAsync(lease.Connection, path, ct))
            {
                deleted++;
            }
            else
            {
                failed++;
            }

            // The parent folder is recorded even when the delete failed; removing it then simply
            // stops at the non-empty check.
            var folder = ParentFolder(path);
            if (folder is not null)
            {
                touchedFolders.Add(folder);
            }
        }

        // Tidy up the now-empty folders, deepest first, walking up while each
        // parent ends up empty too.
        var foldersRemoved = 0;
        // Deepest folders go first, ranked by separator count, so a child such as "a/b/c" is
        // removed before "a/b" is checked, letting the parent become empty in time.
        foreach (var folder in touchedFolders.OrderByDescending(f => f.Count(c => c is '\\' or '/')))
        {
            ct.ThrowIfCancellationRequested();
            var current = folder;
            while (!string.IsNullOrEmpty(current))
            {
                if (!await _smbManager.DeleteDirectoryIfEmptyAsync(lease.Connection, current, ct))
                {
                    break; // still has contents, or unreachable
                }
                foldersRemoved++;
                // Walks upward until a folder is non-empty or there is no parent left; a
                // leading-separator or root-level path yields null and ends the walk.
                current = ParentFolder(current);
            }
        }

        _logger.LogInformation(
            "Controller-side delete on {Name}: {Deleted} file(s) removed, {Failed} failed, {Folders} empty folder(s) removed.",
            controller.Name, deleted, failed, foldersRemoved);

        return new Result(deleted, failed, foldersRemoved);
    }

    /// <summary>
    /// Returns null when there is no separator or it is the first character, so "/x" and "x" have
    /// no parent; for "a/b/c.fit" it returns "a/b".
    /// </summary>
    private static string? ParentFolder(string path)
    {
        var index = path.LastIndexOfAny(['\\', '/']);
        if (index <= 0)
        {
            return null;
        }
        var parent = path[..index];
        return string.IsNullOrWhiteSpace(parent) ? null : parent;
    }

    public sealed record Result(int FilesDeleted, int FilesFailed, int FoldersRemoved);
}
