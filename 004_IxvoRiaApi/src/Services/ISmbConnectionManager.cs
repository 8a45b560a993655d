using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Services;

/// <summary>
/// Connects to controllers' SMB servers and performs file operations on a share.
/// </summary>
public interface ISmbConnectionManager
{
    /// <summary>Connects, logs in and opens the share; null when any step fails.</summary>
    Task<SmbConnection?> ConnectAsync(string ipAddress, string shareName, SmbAuth auth, CancellationToken ct = default);

    /// <summary>Lists the shares of a server; null on failure.</summary>
    Task<List<string>?> ListSharesAsync(string ipAddress, SmbAuth auth, CancellationToken ct = default);

    /// <summary>Checks that a connection still answers.</summary>
    Task<bool> ProbeAsync(SmbConnection connection, CancellationToken ct = default);

    /// <summary>Lists the subdirectory names directly under a directory.</summary>
    Task<List<string>?> ListDirectoriesAsync(SmbConnection connection, string directory, CancellationToken ct = default);

    /// <summary>Lists all entries directly under a directory.</summary>
    Task<List<SmbEntry>> ListAllEntriesAsync(SmbConnection connection, string directory, CancellationToken ct = default);

    /// <summary>Lists files matching a pattern, optionally recursively.</summary>
    IAsyncEnumerable<(string RemotePath, long SizeBytes, DateTime ModifiedAt)> EnumerateFilesAsync(
        SmbConnection connection, string directory, string searchPattern, bool recursive, CancellationToken ct);

    /// <summary>Copies a remote file into a stream.</summary>
    Task DownloadFileToStreamAsync(SmbConnection connection, string remotePath, Stream destination,
        Action<long, long>? onProgress, CancellationToken ct);

    /// <summary>Reads up to <paramref name="maxBytes"/> from the start of a remote file.</summary>
    Task<byte[]?> ReadFilePrefixAsync(SmbConnection connection, string remotePath, int maxBytes, CancellationToken ct);

    /// <summary>Deletes a remote file.</summary>
    Task<bool> DeleteFileAsync(SmbConnection connection, string remotePath, CancellationToken ct);

    /// <summary>Deletes a remote directory when it is empty.</summary>
    Task<bool> DeleteDirectoryIfEmptyAsync(SmbConnection connection, string remoteDir, CancellationToken ct);
}
