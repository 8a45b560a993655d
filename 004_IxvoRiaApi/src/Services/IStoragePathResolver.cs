namespace IxvoRia.Api.Services;

/// <summary>
/// Maps stored (relative) paths to absolute paths under the download base path and back.
/// </summary>
public interface IStoragePathResolver {
    /// <summary>
    /// Gets the base path.
    /// </summary>
    string BasePath { get; }

    /// <summary>
    /// Converts a relative path to absolute; null or empty gives null, rooted paths pass through.
    /// </summary>
    string? ToAbsolute(string? relativePath);

    /// <summary>
    /// Converts an absolute path to relative (for database storage).
    /// </summary>
    string? ToRelative(string absolutePath);
}
