/*
 * Lists the storage devices the app's data directory could move to, and moves it to one of them in
 * a background task. On desktop it enumerates drives with DriveInfo; otherwise it reads removable
 * disks from lsblk JSON. StartMigration sets the running flag under a lock and starts
 * MigrateAsync. That method prepares the target (on non-desktop hosts it may partition, then
 * wipes, formats ext4 and mounts), can copy selected subfolders, updates the settings row and the
 * in-memory DownloadBasePath, and writes an fstab entry. Progress is held in volatile fields that
 * GetStatus reads, and SetStage also pushes it to the SignalR group "all".
 */
namespace IxvoRia.Api.Services;

using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Handles migrating the IxvoRia data directory to new storage backends.
/// </summary>
public class StorageMigrationService(
    IServiceScopeFactory scopeFactory,
    IOptions<AppSettings> settings,
    IStoragePathResolver pathResolver,
    IHubContext<IxvoRiaHub> hubContext,
    ILogger<StorageMigrationService> logger) {
    private IServiceScopeFactory _scopeFactory = scopeFactory;
    private IOptions<AppSettings> _settings = settings;
    private IHubContext<IxvoRiaHub> _hubContext = hubContext;
    private ILogger<StorageMigrationService> _logger = logger;

    /// <summary>
    /// Mount point for the formatted partition, and also the text PersistFstabEntry looks for when
    /// it removes earlier IxvoRia lines from fstab.
    /// </summary>
    private const string MountBase = "/mnt/ixvoria";

    /// <summary>
    /// These status fields are written by the background migration task and read by GetStatus on
    /// other threads; volatile makes each read see the latest write without taking a lock.
    /// </summary>
    private volatile string? _stage;
    private volatile string? _detail;
    private volatile string? _error;
    private volatile bool _running;
    private volatile bool _completed;
    /// <summary>
    /// Guards only the check-and-set of _running in StartMigration; the status fields are written
    /// without it.
    /// </summary>
    private readonly object _startLock = new();

    /// <summary>
    /// Gets the current migration status.
    /// </summary>
    public StorageMigrateStatusResponse GetStatus()
        => new(_running, _stage, _detail, _error, _completed);

    /// <summary>
    /// Lists available storage devices by scanning the host's block devices.
    /// </summary>
    public async Task<List<StorageDeviceInfo>> ListDevicesAsync() {
        // Desktop hosts skip lsblk entirely and report DriveInfo drives instead.
        if (RuntimeEnvironment.IsDesktop) {
            return ListDesktopDrives();
        }

        var devices = new List<StorageDeviceInfo>();

        // Always include SD card
        string sdCard = AppSettings.DefaultDataPath;
        // The SD card entry is current when the configured path equals the default path, ignoring
        // case; its size is left empty because it is not measured.
        devices.Add(new StorageDeviceInfo(
            DevicePath: "sd-card",
            Label: "SD Card",
            Size: string.Empty,
            MountPoint: null,
            FileSystem: null,
            IsCurrent: string.Equals(_settings.Value.DownloadBasePath, sdCard, StringComparison.OrdinalIgnoreCase),
            IsRemovable: false));

        // Parse lsblk JSON output
        try {
            // -J asks for JSON and -b for sizes in plain bytes, so FormatBytes receives raw byte
            // counts; -o picks the columns. Partitions appear nested under their disk as
            // "children".
            var psi = new ProcessStartInfo("lsblk", "-J -b -o NAME,SIZE,MOUNTPOINT,FSTYPE,LABEL,RM,TYPE") {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var proc = Process.Start(psi)!;
            // Standard output is read to the end before waiting for exit, so the child is not left
            // blocked on a full output pipe.
            string json = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();

            // On a nonzero exit, the list keeps only the SD card entry.
            if (proc.ExitCode == 0) {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement blockDevices = doc.RootElement.GetProperty("blockdevices");

                foreach (JsonElement disk in blockDevices.EnumerateArray()) {
                    string type = disk.GetProperty("type").GetString()!;
                    // Three encodings of the removable flag are accepted: JSON true, the string
                    // "1", or the number 1. Anything else, or a missing field, counts as not
                    // removable.
                    bool isRemovable = disk.TryGetProperty("rm", out JsonElement rmEl) &&
                        (rmEl.ValueKind == JsonValueKind.True || (rmEl.ValueKind == JsonValueKind.String && rmEl.GetString() == "1") || (rmEl.ValueKind == JsonValueKind.Number && rmEl.GetInt32() == 1));

                    // Only include removable disks
                    if (type != "disk" || !isRemovable) { continue; }

                    string diskName = disk.GetProperty("name").GetString() ?? "";

                    // Check partitions (children)
                    if (disk.TryGetProperty("children", out JsonElement children)) {
                        foreach (JsonElement part in children.EnumerateArray()) {
                            string partName = part.GetProperty("name").GetString() ?? "";
                            string? partLabel = part.TryGetProperty("label", out JsonElement labelEl) && labelEl.ValueKind == JsonValueKind.String ? labelEl.GetString() : null;
                            // Size may be a JSON number or a numeric string; a missing or
                            // unparsable value becomes 0, which FormatBytes shows as "0 KB".
                            long partSize = part.TryGetProperty("size", out JsonElement sizeEl) ? sizeEl.ValueKind == JsonValueKind.Number ? sizeEl.GetInt64() : long.TryParse(sizeEl.GetString(), out long s) ? s : 0 : 0;
                            string? partMountPoint = part.TryGetProperty("mountpoint", out JsonElement mountEl) && mountEl.ValueKind == JsonValueKind.String ? mountEl.GetString() : null;
                            string? partFsType = part.TryGetProperty("fstype", out JsonElement fstypeEl) && fstypeEl.ValueKind == JsonValueKind.String ? fstypeEl.GetString() : null;

                            // Reconstruct device path from lsblk name (e.g. "sdb1" → "/dev/sdb1")
                            string devPath = $"/dev/{partName}";

                            // Check if this is the current storage location
                            bool isCurrent = !string.IsNullOrEmpty(partMountPoint) &&
                                _settings.Value.DownloadBasePath.StartsWith(partMountPoint, StringComparison.OrdinalIgnoreCase);

                            // A partition is current when the configured path begins with its
                            // mount point; unmounted partitions never are. The label falls back to
                            // the device name, e.g. "sdb1".
                            devices.Add(new StorageDeviceInfo(devPath, partLabel ?? partName, FormatBytes(partSize), partMountPoint, partFsType, isCurrent, true));
                        }
                    }
                    else {
                        // No partitions — show the whole disk
                        long diskSize = disk.TryGetProperty("size", out JsonElement diskSizeEl) ? diskSizeEl.ValueKind == JsonValueKind.Number ? diskSizeEl.GetInt64() : long.TryParse(diskSizeEl.GetString(), out long s) ? s : 0 : 0;
                        string? diskLabel = disk.TryGetProperty("label", out JsonElement diskLabelEl) && diskLabelEl.ValueKind == JsonValueKind.String ? diskLabelEl.GetString() : null;
                        string diskDevPath = $"/dev/{diskName}";

                        // A whole disk has no mount point or filesystem and is never current. Its
                        // label defaults to e.g. "sdb (unpartitioned)", and MigrateAsync
                        // partitions such a path before formatting.
                        devices.Add(new StorageDeviceInfo(diskDevPath, diskLabel ?? $"{diskName} (unpartitioned)", FormatBytes(diskSize), null, null, false, true));
                    }
                }
            }
        }
        catch (Exception ex) {
            // Any failure here, such as lsblk being absent or JSON without "blockdevices", is only
            // logged; entries gathered before the failure are still returned, the SD card at
            // least.
            _logger.LogWarning(ex, "Failed to list block devices via lsblk");
        }

        return devices;
    }

    private List<StorageDeviceInfo> ListDesktopDrives() {
        string currentBase = _settings.Value.DownloadBasePath;
        string defaultPath = AppSettings.DefaultDataPath;

        // The default entry uses DevicePath "default", which MigrateAsync maps back to
        // AppSettings.DefaultDataPath.
        var devices = new List<StorageDeviceInfo> {
            new("default", "Default location", string.Empty, defaultPath, null,
                string.Equals(currentBase, defaultPath, StringComparison.OrdinalIgnoreCase), false)
        };

        bool isWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

        try {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives) {
                // The inner try lets a drive whose properties throw be skipped without ending the
                // enumeration of the rest.
                try {
                    if (!drive.IsReady) { continue; }

                    string root = drive.RootDirectory.FullName;
                    // On Windows only removable drives qualify; on other systems only volumes
                    // mounted under /Volumes/ do.
                    bool candidate = isWindows
                        ? drive.DriveType == DriveType.Removable
                        : root.StartsWith("/Volumes/", StringComparison.Ordinal);

                    if (!candidate) { continue; }

                    // IsCurrent is tested against root plus "IxvoRia", the same folder
                    // MigrateAsync uses as the target for a desktop drive.
                    string diskPath = Path.Combine(root, "IxvoRia");
                    string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? root : drive.VolumeLabel;

                    devices.Add(new StorageDeviceInfo(
                        DevicePath: root,
                        Label: label,
                        Size: FormatBytes(drive.TotalSize),
                        MountPoint: root,
                        FileSystem: drive.DriveFormat,
                        IsCurrent: currentBase.StartsWith(diskPath, StringComparison.OrdinalIgnoreCase),
                        IsRemovable: true));
                }
                catch (Exception ex) {
                    _logger.LogDebug(ex, "Skipping drive during enumeration");
                }
            }
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to enumerate drives");
        }

        return devices;
    }

    /// <summary>
    /// Starts the storage migration to the specified device.
    /// </summary>
    public void StartMigration(string devicePath, bool copyData) {
        // This check and the set below happen under one lock, so only one of two calls at the same
        // moment can start a migration.
        lock (_startLock) {
            if (_running) {
                throw new InvalidOperationException("Migration is already in progress.");
            }

            _running = true;
        }
        // These resets run after the lock is released; once _running is true, any second
        // StartMigration throws before reaching them.
        _completed = false;
        _error = null;
        _stage = null;
        _detail = null;

        // Run in background
        _ = Task.Run(() => MigrateAsync(devicePath, copyData));
    }

    /// <summary>
    /// The try/catch covers the whole run, so a failure only reaches _error, the log and the hub,
    /// never the caller of Task.Run. The finally clears _running on both success and failure.
    /// </summary>
    private async Task MigrateAsync(string devicePath, bool copyData) {
        try {
            string targetBasePath;

            if (RuntimeEnvironment.IsDesktop) {
                // Example: "default" maps to DefaultDataPath, while a drive root "E:\" maps to
                // "E:\IxvoRia". The folder is created before any copying.
                targetBasePath = devicePath == "default" ?
                    AppSettings.DefaultDataPath :
                    Path.Combine(devicePath, "IxvoRia");

                Directory.CreateDirectory(targetBasePath);
            }
            else if (devicePath == "sd-card") {
                targetBasePath = AppSettings.DefaultDataPath;
            }
            else {
                // Only "/dev/" followed by letters, digits, underscores or hyphens is accepted;
                // "/dev/sdb1" passes, while "/dev/sdb 1" and "/dev/../sdb" throw. The path is
                // later concatenated into command arguments.
                if (!Regex.IsMatch(devicePath, @"^/dev/[A-Za-z0-9_-]+$")) {
                    throw new ArgumentException("Invalid device path.", nameof(devicePath));
                }

                // --- Pi: partition (if whole disk), format, mount, and prepare directory ---
                string partitionPath = devicePath;

                // Check if this is a whole disk (no partition number) — if so, partition it first
                if (IsWholeDisk(devicePath)) {
                    // sfdisk reads the script ",,L" from stdin: default start, default size, Linux
                    // type, giving one partition that spans the disk. --no-reread is followed by
                    // partprobe so the kernel loads the new table.
                    await SetStage("Creating partition table...");
                    await RunCommand("umount", devicePath, ignoreError: true);
                    await RunCommand("sfdisk", "--no-reread " + devicePath, stdinData: ",,L\n");
                    await RunCommand("partprobe", devicePath);
                    await Task.Delay(1000); // wait for kernel to create the partition
                    // Example: "/dev/sdb" becomes "/dev/sdb1", the single partition just created.
                    partitionPath = devicePath + "1";
                }

                // Unmount the target device's partition if currently mounted
                await SetStage("Preparing storage device...");
                // The unmount is tried three ways: a plain unmount, a lazy unmount, then fuser
                // -km, which kills processes using the mount. Errors are ignored because the
                // partition may not be mounted at all.
                await RunCommand("umount", partitionPath, ignoreError: true);
                await RunCommand("umount", "-l " + partitionPath, ignoreError: true);
                await RunCommand("fuser", "-km " + partitionPath, ignoreError: true);
                await Task.Delay(500);

                // Forcefully clear ALL filesystem signatures (ntfs, proxmox, exfat, etc.)
                await RunCommand("wipefs", "-a " + partitionPath, ignoreError: true);

                await SetStage("Formatting storage device...");
                // -F formats without prompting. A nonzero exit throws, ending the migration before
                // the mount or any settings change.
                await RunCommand("mkfs.ext4", "-F " + partitionPath);

                await SetStage("Mounting storage device...");
                Directory.CreateDirectory(MountBase);
                // A further unmount, with errors ignored, so the mount below finds the partition
                // free.
                await RunCommand("umount", partitionPath, ignoreError: true);
                // This mounts at the same directory as MountBase, which is created just above.
                await RunCommand("mount", partitionPath + " /mnt/ixvoria");
                // Data goes in a subfolder of the mount point, not its root, so the filesystem's
                // own entries stay apart from IxvoRia files.
                targetBasePath = Path.Combine(MountBase, "ixvoria");
                Directory.CreateDirectory(targetBasePath);
                // From here devicePath names the partition, so the fstab entry and the log refer
                // to it rather than to the whole disk.
                devicePath = partitionPath;
            }

            // Captured before DownloadBasePath is overwritten below; it is the source of every
            // copy.
            string oldBasePath = _settings.Value.DownloadBasePath;

            // Copy data
            if (copyData && oldBasePath != targetBasePath) {
                string oldTelescopes = Path.Combine(oldBasePath, "telescopes");
                if (Directory.Exists(oldTelescopes)) {
                    string destTelescopes = Path.Combine(targetBasePath, "telescopes");
                    Directory.CreateDirectory(destTelescopes);
                    // Each telescope folder is copied separately so the progress detail can name
                    // it.
                    foreach (string dir in Directory.GetDirectories(oldTelescopes)) {
                        string name = Path.GetFileName(dir);
                        await SetStage("Copying data...", "Copying " + name + " telescope data");
                        await CopyDirAsync(dir, Path.Combine(destTelescopes, name));
                    }
                }

                string oldStacks = Path.Combine(oldBasePath, "stacks");
                if (Directory.Exists(oldStacks)) {
                    await SetStage("Copying data...", "Copying stacks");
                    string destStacks = Path.Combine(targetBasePath, "stacks");
                    // destStacks is not created beforehand, so cp -a creates it as a copy of
                    // oldStacks.
                    await CopyDirAsync(oldStacks, destStacks);
                }

                // Copy thumbnails and previews
                foreach (var subDir in new[] { ".thumbnails", ".share-previews" }) {
                    string oldSub = Path.Combine(oldBasePath, subDir);
                    if (Directory.Exists(oldSub)) {
                        await SetStage("Copying data...", $"Copying {subDir}");
                        await CopyDirAsync(oldSub, Path.Combine(targetBasePath, subDir));
                    }
                }
            }

            // Migrate database records
            await SetStage("Updating configuration...");
            // The DbContext comes from a scope created for this run and is disposed when the block
            // ends.
            using (IServiceScope scope = _scopeFactory.CreateScope()) {
                IxvoRiaDbContext db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

                // Copy existing settings from DB or create new
                UserSettings? settings = await db.UserSettings.FindAsync(1);
                if (settings == null) {
                    settings = new UserSettings();
                    db.UserSettings.Add(settings);
                }

                settings.DownloadBasePath = targetBasePath;

                // Store in runtime config so app picks it up immediately
                _settings.Value.DownloadBasePath = targetBasePath;

                // Without copied files, photo/stack state is reset so images are re-downloaded
                if (!copyData) {
                    // Without copied files, standalone photos are reset to Pending with their
                    // paths cleared, photos that belong to stacks are deleted, every stack's
                    // processing state is cleared, and all metadata rows are removed.
                    await SetStage("Resetting photo state...");
                    // ExecuteUpdateAsync and ExecuteDeleteAsync run against the database
                    // immediately, apart from the SaveChangesAsync call below.
                    await db.Photos
                        .Where(p => p.StackId == null)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(p => p.DownloadStatus, DownloadStatus.Pending)
                            .SetProperty(p => p.LocalPath, (string?)null)
                            .SetProperty(p => p.ThumbnailPath, (string?)null)
                            .SetProperty(p => p.ThumbnailStatus, ThumbnailStatus.None)
                            .SetProperty(p => p.MetadataStatus, MetadataStatus.None)
                            .SetProperty(p => p.DownloadedAt, (System.DateTimeOffset?)null)
                            .SetProperty(p => p.ErrorMessage, (string?)null));
                    await db.Photos
                        .Where(p => p.StackId != null)
                        .ExecuteDeleteAsync();
                    await db.Stacks
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(st => st.ProcessingStatus, "None")
                            .SetProperty(st => st.ProcessingStartedAt, (System.DateTimeOffset?)null)
                            .SetProperty(st => st.ProcessingCompletedAt, (System.DateTimeOffset?)null)
                            .SetProperty(st => st.ProcessingLog, (string?)null)
                            .SetProperty(st => st.ProcessingError, (string?)null)
                            .SetProperty(st => st.ResultPath, (string?)null)
                            .SetProperty(st => st.RegistrationWarning, (string?)null));
                    await db.PhotoMetadata.ExecuteDeleteAsync();
                }

                // This writes only the tracked settings row; the bulk statements above have
                // already run.
                await db.SaveChangesAsync();

                // Configure fstab for auto-mount on boot (Pi only)
                if (!RuntimeEnvironment.IsDesktop && devicePath != "sd-card") {
                    await SetStage("Configuring auto-mount...");
                    // Writes the fstab entry for the partition that was formatted, using its
                    // filesystem UUID.
                    await PersistFstabEntry(devicePath);
                }

                // _completed is set before the final broadcast; _running is cleared afterwards in
                // the finally block.
                _completed = true;
                await _hubContext.Clients.Group("all").SendAsync("StorageMigrationProgress", new { stage = "Migration complete", detail = (string?)null, error = (string?)null, completed = true });
                _logger.LogInformation("Storage migration completed: {Device} → {Path} (copyData={Copy})", devicePath, targetBasePath, copyData);
            }
        }
        catch (Exception ex) {
            // Steps already done, such as formatting, are not undone; the message is kept for
            // GetStatus, and _completed stays false.
            _error = ex.Message;
            _logger.LogError(ex, "Storage migration failed");
            await _hubContext.Clients.Group("all").SendAsync("StorageMigrationProgress", new { stage = "Error", detail = ex.Message, error = ex.Message, completed = false });
        }
        finally {
            _running = false;
        }
    }

    /// <summary>
    /// Copies a directory recursively. Uses native 'cp -a' on the Pi for maximum
    /// throughput (avoids per-file async overhead on severely constrained hardware).
    /// Falls back to managed I/O on desktop where native 'cp' may not exist.
    /// </summary>
    private async Task CopyDirAsync(string src, string dest) {
        // On desktop the copy runs synchronously inside this async method.
        if (RuntimeEnvironment.IsDesktop) {
            // Desktop: use managed sync copy (no 'cp' on Windows)
            CopyDirectoryManaged(src, dest);
        } else {
            // Each path is wrapped in double quotes so a path containing spaces stays one
            // argument; no shell is involved because UseShellExecute is false.
            await RunCommand("cp", $"-a \"{src}\" \"{dest}\"");
        }
    }

    /// <summary>
    /// Synchronous managed copy for desktop environments (no 'cp' on Windows).
    /// </summary>
    private static void CopyDirectoryManaged(string src, string dest) {
        // Files are copied with overwrite enabled, then each subfolder is copied depending on how
        // deeply it is nested, recreating the tree under dest.
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(src)) {
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
        }

        foreach (string dir in Directory.GetDirectories(src)) {
            CopyDirectoryManaged(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// Status fields are updated first, then the log and the hub. Callers await it, so each stage
    /// message goes out before the next step begins.
    /// </summary>
    private async Task SetStage(string stage, string? detail = null) {
        _stage = stage;
        _detail = detail;
        _logger.LogInformation("Storage migration: {Stage} {Detail}", stage, detail ?? "");
        await _hubContext.Clients.Group("all").SendAsync("StorageMigrationProgress", new { stage, detail, error = (string?)null, completed = false });
    }

    /// <summary>
    /// Example: "/dev/sdb" ends in a letter and counts as a whole disk, while "/dev/sdb1" ends in a
    /// digit and counts as a partition.
    /// </summary>
    private static bool IsWholeDisk(string devicePath) {
        // Whole disk paths end without a partition digit/suffix
        // e.g., /dev/sdb -> true, /dev/sdb1 -> false
        return devicePath.Length > 0 && char.IsLetter(devicePath[^1]);
    }

    /// <summary>
    /// Output and error are redirected. stdinData is written and the stream closed, so the tool
    /// sees end of input; sfdisk reads its script that way.
    /// </summary>
    private static async Task RunCommand(string fileName, string arguments, bool ignoreError = false, string? stdinData = null) {
        var psi = new ProcessStartInfo(fileName, arguments) {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdinData is not null
        };
        using var proc = Process.Start(psi)!;
        if (stdinData is not null) {
            await proc.StandardInput.WriteAsync(stdinData);
            proc.StandardInput.Close();
        }
        await proc.WaitForExitAsync();

        // Standard error is read only after a failing exit. The exception message carries the
        // command, its exit code and the trimmed error text, and MigrateAsync's catch reports it.
        if (!ignoreError && proc.ExitCode != 0) {
            string err = await proc.StandardError.ReadToEndAsync();
            throw new InvalidOperationException($"{fileName} {arguments} failed (exit {proc.ExitCode}): {err.Trim()}");
        }
    }

    /// <summary>
    /// blkid with "-s UUID -o value" prints only the UUID. When that output is empty, fstab is left
    /// unchanged.
    /// </summary>
    private static async Task PersistFstabEntry(string devicePath) {
        // Get UUID of the device
        var psi = new ProcessStartInfo("blkid", $"-s UUID -o value {devicePath}") {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using var proc = Process.Start(psi)!;
        string uuid = (await proc.StandardOutput.ReadToEndAsync()).Trim();
        await proc.WaitForExitAsync();

        if (string.IsNullOrEmpty(uuid)) { return; }

        // Example: "UUID=<uuid> /mnt/ixvoria ext4 defaults,nofail 0 2"; the final 2 has fsck check
        // this filesystem after the root one.
        string fstabLine = $"UUID={uuid} {MountBase} ext4 defaults,nofail 0 2";

        // Read existing fstab, remove old IxvoRia entries, add new one
        string fstab = await File.ReadAllTextAsync("/etc/fstab");
        // Any line mentioning the mount base is dropped, so only one IxvoRia entry ever remains;
        // nofail lets the host boot without the drive.
        var lines = fstab.Split('\n').Where(l => !l.Contains(MountBase)).ToList();
        lines.Add(fstabLine);
        // The whole file is rewritten with a trailing newline.
        await File.WriteAllTextAsync("/etc/fstab", string.Join('\n', lines) + "\n");
    }

    /// <summary>
    /// Decimal units: 32,017,047,552 bytes gives "32.0 GB", 500,000,000 gives "500 MB" and 0 gives
    /// "0 KB". TB and GB keep one decimal, while MB and KB keep none.
    /// </summary>
    private static string FormatBytes(long bytes) {
        if (bytes >= 1_000_000_000_000) { return $"{bytes / 1e12:F1} TB"; }
        if (bytes >= 1_000_000_000) { return $"{bytes / 1e9:F1} GB"; }
        if (bytes >= 1_000_000) { return $"{bytes / 1e6:F0} MB"; }
        return $"{bytes / 1000.0:F0} KB";
    }
}
