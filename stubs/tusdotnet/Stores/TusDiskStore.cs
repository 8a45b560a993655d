// Stands in for tusdotnet.Stores.TusDiskStore of the tusdotnet package: uploads as files in one
// folder. The content is "<fileId>", side files are "<fileId>.uploadlength", ".metadata" and
// ".expiration".
using System.Globalization;
using tusdotnet.Interfaces;
using tusdotnet.Models;

namespace tusdotnet.Stores;

public class TusDiskStore(string directoryPath) : ITusStore, ITusTerminationStore, ITusExpirationStore
{
    private string PathOf(string fileId, string suffix = "")
    {
        // Ids are made here as hex strings; anything else (a path, "..") is not a file of this store.
        if (fileId.Length == 0 || !fileId.All(Uri.IsHexDigit))
            throw new ArgumentException("Invalid tus file id.", nameof(fileId));
        return Path.Combine(directoryPath, fileId + suffix);
    }

    private static async Task<string?> ReadSideAsync(string path, CancellationToken ct) =>
        File.Exists(path) ? await File.ReadAllTextAsync(path, ct) : null;

    public async Task<string> CreateFileAsync(long uploadLength, string? metadata, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directoryPath);
        var fileId = Guid.NewGuid().ToString("N");
        await File.Create(PathOf(fileId)).DisposeAsync();
        await File.WriteAllTextAsync(PathOf(fileId, ".uploadlength"), uploadLength.ToString(CultureInfo.InvariantCulture), cancellationToken);
        await File.WriteAllTextAsync(PathOf(fileId, ".metadata"), metadata ?? "", cancellationToken);
        return fileId;
    }

    public Task<bool> FileExistAsync(string fileId, CancellationToken cancellationToken) =>
        Task.FromResult(fileId.Length > 0 && fileId.All(Uri.IsHexDigit) && File.Exists(PathOf(fileId)));

    public async Task<long?> GetUploadLengthAsync(string fileId, CancellationToken cancellationToken) =>
        await ReadSideAsync(PathOf(fileId, ".uploadlength"), cancellationToken) is { } text
            ? long.Parse(text, CultureInfo.InvariantCulture)
            : null;

    public Task<long> GetUploadOffsetAsync(string fileId, CancellationToken cancellationToken) =>
        Task.FromResult(new FileInfo(PathOf(fileId)).Length);

    public Task<string?> GetUploadMetadataAsync(string fileId, CancellationToken cancellationToken) =>
        ReadSideAsync(PathOf(fileId, ".metadata"), cancellationToken);

    public async Task<long> AppendDataAsync(string fileId, Stream stream, CancellationToken cancellationToken)
    {
        // FileShare.None: a second PATCH on the same upload at the same time fails instead of
        // interleaving bytes.
        await using var file = new FileStream(PathOf(fileId), FileMode.Append, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var before = file.Position;
        // The stream is copied whole, with no check against the stored upload length; tusdotnet's
        // TusDiskStore fails the write when the data would run past that length.
        await stream.CopyToAsync(file, cancellationToken);
        return file.Position - before;
    }

    public Task<ITusFile?> GetFileAsync(string fileId, CancellationToken cancellationToken) =>
        Task.FromResult<ITusFile?>(File.Exists(PathOf(fileId)) ? new DiskFile(this, fileId) : null);

    public Task DeleteFileAsync(string fileId, CancellationToken cancellationToken)
    {
        foreach (var suffix in new[] { "", ".uploadlength", ".metadata", ".expiration" })
            File.Delete(PathOf(fileId, suffix));
        return Task.CompletedTask;
    }

    public Task SetExpirationAsync(string fileId, DateTimeOffset expires, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(PathOf(fileId, ".expiration"), expires.ToString("O", CultureInfo.InvariantCulture), cancellationToken);

    public async Task<DateTimeOffset?> GetExpirationAsync(string fileId, CancellationToken cancellationToken) =>
        await ReadSideAsync(PathOf(fileId, ".expiration"), cancellationToken) is { } text
            ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : null;

    public async Task<int> RemoveExpiredFilesAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directoryPath)) return 0;
        var removed = 0;
        foreach (var side in Directory.EnumerateFiles(directoryPath, "*.expiration"))
        {
            var fileId = Path.GetFileNameWithoutExtension(side);
            // An upload past its expiry is deleted here whether or not it is finished; tusdotnet's
            // store removes only expired uploads that are still incomplete.
            if (await GetExpirationAsync(fileId, cancellationToken) is not { } expires || expires > DateTimeOffset.UtcNow)
                continue;
            await DeleteFileAsync(fileId, cancellationToken);
            removed++;
        }
        return removed;
    }

    private sealed class DiskFile(TusDiskStore store, string fileId) : ITusFile
    {
        public string Id => fileId;

        public Task<Stream> GetContentAsync(CancellationToken cancellationToken) =>
            Task.FromResult<Stream>(new FileStream(store.PathOf(fileId), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true));

        public async Task<Dictionary<string, Metadata>> GetMetadataAsync(CancellationToken cancellationToken) =>
            Metadata.Parse(await store.GetUploadMetadataAsync(fileId, cancellationToken)) ?? new();
    }
}
