/*
 * Wraps SMBLibrary's blocking SMB2 client in Task.Run calls so that callers can reach controller
 * file shares asynchronously. ConnectAsync connects, logs in and tree-connects to one share, then
 * returns an SmbConnection that carries the client and its file store; the probe, listing,
 * download, prefix-read and delete methods all work on that file store. ListSharesAsync instead
 * opens and tears down its own short-lived session. The private ListDirectory helper does the
 * open-query-close sequence behind every listing, the recursive file enumeration and the empty
 * check before a directory delete. Most failures are logged and returned as null, false or an
 * empty list, but DownloadFileToStreamAsync throws IOException.
 */
using System.Net;
using IxvoRia.Api.Drivers;
using Microsoft.Extensions.Logging;
using SMBLibrary;
using SMBLibrary.Client;

namespace IxvoRia.Api.Services;

/// <summary>
/// Manages SMB/CIFS connections to observation controllers.
/// Handles connect, authenticate, list shares, and file operations on a share.
/// </summary>
public class SmbConnectionManager : ISmbConnectionManager
{
    private readonly ILogger<SmbConnectionManager> _logger;

    public SmbConnectionManager(ILogger<SmbConnectionManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Connects to a controller's SMB server and performs authentication.
    /// </summary>
    public async Task<SmbConnection?> ConnectAsync(
        string ipAddress, string shareName, SmbAuth auth, CancellationToken ct = default)
    {
        // The SMBLibrary calls block, so they run on the thread pool; the token only stops the
        // work from starting, because nothing inside this delegate checks it once it runs.
        return await Task.Run(() =>
        {
            try
            {
                SMB2Client client = new SMB2Client();

                // An unparsable address returns null before any network activity; the new client
                // was never connected, so there is nothing to release.
                if (!IPAddress.TryParse(ipAddress, out IPAddress? address))
                {
                    _logger.LogWarning("Invalid IP address: {IpAddress}", ipAddress);
                    return null;
                }

                // DirectTCPTransport speaks SMB straight over TCP rather than through a NetBIOS
                // session.
                bool connected = client.Connect(address, SMBTransportType.DirectTCPTransport);
                if (!connected)
                {
                    _logger.LogDebug("Could not connect to {IpAddress} via SMB", ipAddress);
                    return null;
                }

                // The first Login argument is the domain name; it is left empty, so only the user
                // name and password from auth are sent.
                NTStatus loginStatus = client.Login(string.Empty, auth.Username, auth.Password);
                if (loginStatus != NTStatus.STATUS_SUCCESS)
                {
                    _logger.LogWarning("SMB login failed for {IpAddress}: {Status}", ipAddress, loginStatus);
                    // Disconnect here so that a rejected login does not leave the TCP connection
                    // open.
                    client.Disconnect();
                    return null;
                }

                // Connect to the specific share
                ISMBFileStore? fileStore = client.TreeConnect(shareName, out NTStatus treeStatus);
                // A failed tree connect undoes the session in reverse order, logging off before
                // disconnecting.
                if (treeStatus != NTStatus.STATUS_SUCCESS)
                {
                    _logger.LogWarning("SMB TreeConnect failed for share {Share} on {IpAddress}: {Status}",
                        shareName, ipAddress, treeStatus);
                    client.Logoff();
                    client.Disconnect();
                    return null;
                }

                // The returned connection keeps the logged-in client open, and nothing in this
                // class logs it off, so releasing it falls to whoever holds the SmbConnection.
                return new SmbConnection(client, fileStore!);
            }
            catch (Exception ex)
            {
                // Every exception collapses to null, so a caller sees the same result for a
                // refused connection, bad credentials or a missing share and has only the log to
                // tell them apart.
                _logger.LogError(ex, "Exception connecting to SMB on {IpAddress}", ipAddress);
                return null;
            }
        }, ct);
    }

    /// <summary>
    /// Lists available SMB shares on a controller without logging into a specific share.
    /// </summary>
    public async Task<List<string>?> ListSharesAsync(
        string ipAddress, SmbAuth auth, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            // The client is created outside the try so that the finally block can always reach it.
            SMB2Client client = new SMB2Client();
            try
            {
                if (!IPAddress.TryParse(ipAddress, out IPAddress? address))
                    return null;

                if (!client.Connect(address, SMBTransportType.DirectTCPTransport))
                {
                    _logger.LogWarning("Could not connect to {IpAddress} to list shares", ipAddress);
                    return null;
                }

                NTStatus loginStatus = client.Login(string.Empty, auth.Username, auth.Password);
                if (loginStatus != NTStatus.STATUS_SUCCESS)
                {
                    _logger.LogWarning("SMB login failed listing shares for {IpAddress}: {Status}", ipAddress, loginStatus);
                    return null;
                }

                // Shares are listed over the logged-in session itself, with no tree connect to any
                // share.
                List<string> shares = client.ListShares(out NTStatus shareStatus);
                if (shareStatus != NTStatus.STATUS_SUCCESS)
                {
                    _logger.LogWarning("ListShares failed for {IpAddress}: {Status}", ipAddress, shareStatus);
                    return null;
                }

                return shares;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error listing shares for {IpAddress}", ipAddress);
                return null;
            }
            finally
            {
                // The finally block runs on every path, including early returns before login. Each
                // cleanup call has its own catch, so a failed Logoff still lets Disconnect run,
                // and no cleanup error replaces the result being returned.
                try { client.Logoff(); } catch { }
                try { client.Disconnect(); } catch { }
            }
        }, ct);
    }

    /// <summary>
    /// Probes a connection to verify it is still alive by opening the share root.
    /// </summary>
    public async Task<bool> ProbeAsync(SmbConnection connection, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Open a directory handle on the share root to verify connectivity
                NTStatus status = connection.FileStore.CreateFile(
                    out object handle, out FileStatus fileStatus,
                    string.Empty, AccessMask.GENERIC_READ,
                    SMBLibrary.FileAttributes.Directory, ShareAccess.Read | ShareAccess.Write,
                    CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null);

                // Any status other than success is treated as a dead connection.
                if (status != NTStatus.STATUS_SUCCESS)
                    return false;

                connection.FileStore.CloseFile(handle);
                return true;
            }
            catch
            {
                // Exceptions, such as those raised on a dropped socket, report false instead of
                // propagating.
                return false;
            }
        }, ct);
    }

    /// <summary>
    /// Lists the names of the subdirectories directly under a directory.
    /// Returns an empty list if the directory cannot be opened.
    /// </summary>
    public async Task<List<string>?> ListDirectoriesAsync(
        SmbConnection connection, string directory, CancellationToken ct = default)
    {
        var entries = await Task.Run(() => ListDirectory(connection, directory), ct);
        // A null result from ListDirectory (open or query failure) becomes an empty list, so this
        // method never actually returns null.
        if (entries == null) return new List<string>();
        return entries.Where(e => e.isDirectory).Select(e => e.name).ToList();
    }

    /// <summary>
    /// Lists all entries directly under a directory with their directory flag and size.
    /// </summary>
    public async Task<List<SmbEntry>> ListAllEntriesAsync(
        SmbConnection connection, string directory, CancellationToken ct = default)
    {
        var entries = await Task.Run(() => ListDirectory(connection, directory), ct);
        if (entries == null) return new List<SmbEntry>();
        // Maps the helper's tuples onto SmbEntry and drops the last-write time.
        return entries.Select(e => new SmbEntry(e.name, e.isDirectory, e.size)).ToList();
    }

    /// <summary>
    /// Lists files under <paramref name="directory"/> that match <paramref name="searchPattern"/>,
    /// descending into subdirectories when <paramref name="recursive"/> is set.
    /// Only regular-file entries are yielded.
    /// </summary>
    public async IAsyncEnumerable<(string RemotePath, long SizeBytes, DateTime ModifiedAt)> EnumerateFilesAsync(
        SmbConnection connection,
        string directory,
        string searchPattern,
        bool recursive,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Each directory level is listed in one call, and subdirectories are then walked
        // depth-first in listing order.
        List<(string name, bool isDirectory, long size, DateTime lastWrite)>? entries =
            await Task.Run(() => ListDirectory(connection, directory), ct);

        if (entries == null) yield break;

        foreach ((string name, bool isDirectory, long size, DateTime lastWrite) in entries)
        {
            // A cancellation seen between entries ends the sequence quietly. If the token is
            // already cancelled when a nested listing's Task.Run starts, that surfaces as a
            // cancellation exception instead.
            if (ct.IsCancellationRequested) yield break;

            // Paths are joined with a backslash, so directory "logs" and name "a.txt" give
            // "logs\a.txt", and an empty root gives just "a.txt".
            string fullPath = string.IsNullOrEmpty(directory) ? name : directory + "\\" + name;

            if (isDirectory)
            {
                // Directories are never tested against the pattern, so they are never yielded
                // themselves, even when recursion is off.
                if (!recursive) continue;

                // The child's full path is passed down, so nested results build up as in
                // "logs\run1\a.txt".
                await foreach ((string path, long childSize, DateTime childTime)
                               in EnumerateFilesAsync(connection, fullPath, searchPattern, recursive, ct))
                {
                    yield return (path, childSize, childTime);
                }
            }
            else if (MatchesPattern(name, searchPattern))
            {
                yield return (fullPath, size, lastWrite);
            }
        }
    }

    /// <summary>
    /// Lists entries (files and subdirectories) in a remote directory.
    /// Returns a list of name, isDirectory flag, file size in bytes, and last-write timestamp.
    /// </summary>
    private List<(string name, bool isDirectory, long size, DateTime lastWrite)>? ListDirectory(
        SmbConnection conn, string directory)
    {
        try
        {
            // A null or empty directory means the share root.
            string normalizedDir = string.IsNullOrEmpty(directory) ? string.Empty : directory;

            // FILE_DIRECTORY_FILE makes the open fail when the path names a file, so a file path
            // gives null instead of a listing.
            NTStatus status = conn.FileStore.CreateFile(
                out object handle, out FileStatus _,
                normalizedDir,
                AccessMask.GENERIC_READ,
                SMBLibrary.FileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE,
                null);

            if (status != NTStatus.STATUS_SUCCESS)
            {
                _logger.LogDebug("Could not open directory '{Dir}': {Status}", directory, status);
                return null;
            }

            // The query always asks for "*"; filtering by pattern happens later in MatchesPattern.
            status = conn.FileStore.QueryDirectory(
                out List<QueryDirectoryFileInformation> entries,
                handle, "*", FileInformationClass.FileDirectoryInformation);

            // The handle is closed before the status is checked, so both the success and failure
            // paths release it.
            conn.FileStore.CloseFile(handle);

            // STATUS_NO_MORE_FILES is accepted as a normal end of the listing, not as an error.
            if (status != NTStatus.STATUS_SUCCESS && status != NTStatus.STATUS_NO_MORE_FILES)
            {
                _logger.LogDebug("QueryDirectory failed for '{Dir}': {Status}", directory, status);
                return null;
            }

            var result = new List<(string name, bool isDirectory, long size, DateTime lastWrite)>();
            foreach (QueryDirectoryFileInformation entry in entries)
            {
                // Only FileDirectoryInformation entries are read; any other information class is
                // skipped.
                if (entry is FileDirectoryInformation info)
                {
                    string name = info.FileName;
                    // Dropping "." and ".." makes an empty directory return a count of 0, which
                    // DeleteDirectoryIfEmptyAsync relies on.
                    if (name == "." || name == "..") continue;

                    // The directory flag is a bit in the attribute mask, so it is tested with a
                    // bitwise AND.
                    bool isDir = (info.FileAttributes & global::SMBLibrary.FileAttributes.Directory) != 0;
                    // EndOfFile is the file's logical size in bytes.
                    result.Add((info.FileName, isDir, info.EndOfFile, info.LastWriteTime));
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing directory '{Dir}'", directory);
            return null;
        }
    }

    /// <summary>
    /// Downloads a single remote file to a local stream by reading chunks from the SMB store.
    /// </summary>
    public async Task DownloadFileToStreamAsync(
        SmbConnection connection,
        string remotePath,
        Stream destination,
        Action<long, long>? onProgress,
        CancellationToken ct)
    {
        await Task.Run(() =>
        {
            // FILE_NON_DIRECTORY_FILE rejects directory paths. ShareAccess.Read lets other clients
            // keep reading the file during the download, and SYNCHRONIZE goes with the synchronous
            // I/O option.
            NTStatus status = connection.FileStore.CreateFile(
                out object handle, out FileStatus _,
                remotePath,
                AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            // Unlike the other operations, a failed open throws. No handle exists yet, so there is
            // nothing to close.
            if (status != NTStatus.STATUS_SUCCESS)
                throw new IOException($"Cannot open remote file '{remotePath}': {status}");

            try
            {
                // Determine file size for progress reporting
                long fileSize = 0;
                // The size lookup is best effort; if it fails, fileSize stays 0 and progress
                // reports a total of 0.
                NTStatus infoStatus = connection.FileStore.GetFileInformation(
                    out FileInformation fileInfo, handle, FileInformationClass.FileStandardInformation);

                if (infoStatus == NTStatus.STATUS_SUCCESS && fileInfo is FileStandardInformation standardInfo)
                {
                    fileSize = standardInfo.EndOfFile;
                }

                // The file is read 64 KiB at a time.
                const int chunkSize = 65536;
                long offset = 0;

                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    status = connection.FileStore.ReadFile(out byte[] data, handle, offset, chunkSize);

                    // End of file or a null buffer is checked before the status, so reaching the
                    // end stops the loop instead of being raised as a read failure.
                    if (status == NTStatus.STATUS_END_OF_FILE || data == null)
                        break;

                    if (data.Length == 0)
                        break;

                    // Only a non-success status that arrives with actual data reaches this throw.
                    if (status != NTStatus.STATUS_SUCCESS)
                        throw new IOException($"ReadFile failed at offset {offset} for '{remotePath}': {status}");

                    // The bytes are written synchronously on the worker thread at the
                    // destination's current position; the stream is neither rewound nor flushed
                    // here.
                    destination.Write(data, 0, data.Length);
                    offset += data.Length;
                    // Progress reports running bytes against the total. A 150000-byte file reports
                    // 65536, 131072 and then 150000, each with a total of 150000.
                    onProgress?.Invoke(offset, fileSize);
                }
            }
            finally
            {
                // The handle is closed even when the read is cancelled or fails.
                connection.FileStore.CloseFile(handle);
            }
        }, ct);
    }

    /// <summary>
    /// Reads up to <paramref name="maxBytes"/> from the beginning of the remote file.
    /// Returns null if the file cannot be opened or nothing could be read.
    /// </summary>
    public async Task<byte[]?> ReadFilePrefixAsync(
        SmbConnection connection, string remotePath, int maxBytes, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            NTStatus status = connection.FileStore.CreateFile(
                out object handle, out FileStatus _,
                remotePath,
                AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
                SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read,
                CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            if (status != NTStatus.STATUS_SUCCESS)
            {
                _logger.LogDebug("Cannot open '{Path}' for prefix read: {Status}", remotePath, status);
                return null;
            }

            try
            {
                // maxBytes sets the initial capacity; a negative value makes the MemoryStream
                // constructor throw, while 0 skips the loop and returns null.
                using var buffer = new MemoryStream(maxBytes);
                long offset = 0;
                while (offset < maxBytes)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each request is capped at 64 KiB and at the bytes still wanted, so maxBytes
                    // 100000 asks for 65536 and then 34464.
                    int chunk = (int)Math.Min(65536L, maxBytes - offset);
                    status = connection.FileStore.ReadFile(out byte[] data, handle, offset, chunk);
                    // The offset advances by the bytes actually returned, so short reads simply
                    // lead to another request.
                    if (status == NTStatus.STATUS_END_OF_FILE || data == null || data.Length == 0) break;
                    // A mid-file failure keeps whatever was already read instead of discarding it.
                    if (status != NTStatus.STATUS_SUCCESS)
                    {
                        _logger.LogDebug("Prefix ReadFile failed at {Offset} for '{Path}': {Status}", offset, remotePath, status);
                        break;
                    }
                    buffer.Write(data, 0, data.Length);
                    offset += data.Length;
                }
                // Reading no bytes gives null, the same result as a failed open.
                return buffer.Length == 0 ? null : buffer.ToArray();
            }
            finally
            {
                connection.FileStore.CloseFile(handle);
            }
        }, ct);
    }

    /// <summary>
    /// Deletes a single remote file. Returns true when the file is gone afterwards.
    /// </summary>
    public async Task<bool> DeleteFileAsync(SmbConnection connection, string remotePath, CancellationToken ct)
    {
        // Reports true when the file is deleted or was already absent.
        return await Task.Run(() => Delete(connection, remotePath, isDirectory: false), ct);
    }

    /// <summary>
    /// Deletes a remote directory only when it is empty (re-verified at call time).
    /// A failed or skipped removal is not an error — the directory may be in use or
    /// not empty; callers treat this as a no-op.
    /// </summary>
    public async Task<bool> DeleteDirectoryIfEmptyAsync(SmbConnection connection, string remoteDir, CancellationToken ct)
    {
        // A blank path is rejected so that the share root itself is never targeted.
        if (string.IsNullOrWhiteSpace(remoteDir)) return false;

        List<(string name, bool isDirectory, long size, DateTime lastWrite)>? entries =
            await Task.Run(() => ListDirectory(connection, remoteDir), ct);
        // A listing failure or any remaining entry returns false without trying the delete.
        if (entries == null || entries.Count > 0) return false;

        return await Task.Run(() => Delete(connection, remoteDir, isDirectory: true), ct);
    }

    /// <summary>
    /// Deletes by opening the path with DELETE access and setting the delete-pending disposition;
    /// the object is removed once its handle is closed. Any failure returns false and is logged.
    /// </summary>
    private bool Delete(SmbConnection conn, string path, bool isDirectory)
    {
        try
        {
            NTStatus status = conn.FileStore.CreateFile(
                out object handle, out FileStatus _,
                path,
                AccessMask.DELETE | AccessMask.SYNCHRONIZE,
                isDirectory ? SMBLibrary.FileAttributes.Directory : SMBLibrary.FileAttributes.Normal,
                ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                CreateDisposition.FILE_OPEN,
                (isDirectory ? CreateOptions.FILE_DIRECTORY_FILE : CreateOptions.FILE_NON_DIRECTORY_FILE)
                    | CreateOptions.FILE_SYNCHRONOUS_IO_NONALERT,
                null);

            // A missing path counts as success for a file, which is already gone, but as false for
            // a directory, so callers never count a directory they did not remove.
            if (status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND || status == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
            {
                _logger.LogDebug("Remote delete: '{Path}' not present", path);
                return !isDirectory;
            }

            if (status != NTStatus.STATUS_SUCCESS)
            {
                _logger.LogWarning("Remote delete: cannot open '{Path}': {Status}", path, status);
                return false;
            }

            try
            {
                // DeletePending marks the open object for removal when its handles close, and the
                // server refuses this for a directory that is not empty.
                var disposition = new FileDispositionInformation { DeletePending = true };
                NTStatus deleteStatus = conn.FileStore.SetFileInformation(handle, disposition);
                if (deleteStatus != NTStatus.STATUS_SUCCESS)
                {
                    _logger.LogWarning("Remote delete: SetFileInformation failed for '{Path}': {Status}", path, deleteStatus);
                    return false;
                }
            }
            finally
            {
                // CloseFile always runs after the disposition call, and closing the handle is what
                // lets a pending delete take effect.
                conn.FileStore.CloseFile(handle);
            }

            // Only reached after SetFileInformation succeeded; the try/finally above returns false
            // on a failed disposition.
            _logger.LogInformation("Remote delete: removed {Kind} '{Path}' from the controller", isDirectory ? "folder" : "file", path);
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are logged as warnings and reported as false, not rethrown.
            _logger.LogWarning(ex, "Remote delete failed for '{Path}'", path);
            return false;
        }
    }

    /// <summary>
    /// Checks whether a filename matches a glob pattern (only supports * wildcard).
    /// </summary>
    private static bool MatchesPattern(string fileName, string pattern)
    {
        // "*" matches every name.
        if (pattern == "*") return true;
        if (pattern.StartsWith("*."))
        {
            // For "*.log" the slice is ".log", and a case-insensitive suffix test then accepts
            // "app.LOG". "*.tar.gz" keeps ".tar.gz" whole.
            string extension = pattern[1..];
            return fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        }
        // Any other pattern, including one with a * elsewhere, is compared literally and ignoring
        // case, so "data*" matches only a file named "data*".
        return fileName.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }
}
