namespace IxvoRia.Api.Services;

using IxvoRia.Api.Configuration;
using Microsoft.Extensions.Options;

/// <summary>
/// Resolves storage paths against the configured download base path.
/// </summary>
public class StoragePathResolver : IStoragePathResolver {
    private readonly IOptions<AppSettings> _settings;

    /// <summary>
    /// Initializes a new instance of the <see cref="StoragePathResolver"/> class.
    /// </summary>
    public StoragePathResolver(IOptions<AppSettings> settings) => _settings = settings;

    /// <summary>
    /// Gets the base path.
    /// </summary>
    public string BasePath => _settings.Value.DownloadBasePath;

    /// <summary>
    /// Converts a relative path to absolute.
    /// </summary>
    public string? ToAbsolute(string? relativePath) {
        // Null and empty both map to null, so callers never get the bare base path back for a
        // missing value.
        if (string.IsNullOrEmpty(relativePath)) { return null; }
        // Rooted paths pass through unchanged, so values stored as absolute paths keep working
        // after the base path moves.
        if (Path.IsPathRooted(relativePath)) { return relativePath; }
        return Path.Combine(BasePath, relativePath);
    }

    /// <summary>
    /// Converts an absolute path to relative (for database storage).
    /// </summary>
    public string? ToRelative(string absolutePath) {
        // Normalize to ensure proper relative path
        string normalizedBase = BasePath.TrimEnd(Path.DirectorySeparatorChar);
        // The trailing separator keeps a sibling folder from matching, e.g. base "/data" does not
        // claim "/data2/x".
        string prefix = normalizedBase + Path.DirectorySeparatorChar;

        if (absolutePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
            return absolutePath[prefix.Length..];
        }

        // Path is not under base path - this shouldn't happen normally
        return absolutePath;
    }
}
