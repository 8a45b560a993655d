/*
 * Defines versioned step lists for Project cleanup and telescope preparation, each with a factory
 * that stamps the current version and snapshots the given steps.
 */
namespace IxvoRia.Api.Services.Projects.Sequencing;

/// <summary>
/// Versioned cleanup configuration for terminal Projects.
/// </summary>
public sealed record ProjectSafeIdleSettings(
    int Version,
    IReadOnlyList<string> Steps,
    bool WarmAfterwards = false)
{
    public const int CurrentVersion = 4;

    /// <summary>
    /// The spread enumerates steps once into a new list, so later edits to the source sequence do
    /// not change these settings; WarmAfterwards stays false unless requested.
    /// </summary>
    public static ProjectSafeIdleSettings For(
        IEnumerable<string> steps,
        bool warmAfterwards = false) => new(
            CurrentVersion,
            [.. steps],
            warmAfterwards);
}

public sealed record TelescopeGetReadySettings(
    int Version,
    IReadOnlyList<string> Steps)
{
    public const int CurrentVersion = 1;

    public static TelescopeGetReadySettings For(IEnumerable<string> steps) => new(
        CurrentVersion,
        [.. steps]);
}
