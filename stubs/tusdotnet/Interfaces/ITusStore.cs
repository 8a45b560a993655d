// Stands in for tusdotnet.Interfaces.ITusStore, ITusTerminationStore, ITusExpirationStore and
// ITusFile of the tusdotnet package: only what the protocol handler and IxvoRia call.
namespace tusdotnet.Interfaces;

/// <summary>Storage for tus uploads: create, read state, append.</summary>
public interface ITusStore
{
    Task<string> CreateFileAsync(long uploadLength, string? metadata, CancellationToken cancellationToken);
    Task<bool> FileExistAsync(string fileId, CancellationToken cancellationToken);
    Task<long?> GetUploadLengthAsync(string fileId, CancellationToken cancellationToken);
    Task<long> GetUploadOffsetAsync(string fileId, CancellationToken cancellationToken);
    Task<string?> GetUploadMetadataAsync(string fileId, CancellationToken cancellationToken);
    /// <summary>Appends the stream at the end of the file and returns the number of bytes written.</summary>
    Task<long> AppendDataAsync(string fileId, Stream stream, CancellationToken cancellationToken);
    Task<ITusFile?> GetFileAsync(string fileId, CancellationToken cancellationToken);
}

/// <summary>A store that can delete uploads.</summary>
public interface ITusTerminationStore
{
    Task DeleteFileAsync(string fileId, CancellationToken cancellationToken);
}

/// <summary>A store that keeps an expiry per upload.</summary>
public interface ITusExpirationStore
{
    Task SetExpirationAsync(string fileId, DateTimeOffset expires, CancellationToken cancellationToken);
    Task<DateTimeOffset?> GetExpirationAsync(string fileId, CancellationToken cancellationToken);
    /// <summary>Deletes every upload past its expiry; returns how many.</summary>
    Task<int> RemoveExpiredFilesAsync(CancellationToken cancellationToken);
}

/// <summary>One stored upload.</summary>
public interface ITusFile
{
    string Id { get; }
    Task<Stream> GetContentAsync(CancellationToken cancellationToken);
    Task<Dictionary<string, Models.Metadata>> GetMetadataAsync(CancellationToken cancellationToken);
}
