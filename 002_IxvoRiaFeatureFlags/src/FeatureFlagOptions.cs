namespace IxvoRia.FeatureFlags;

/// <summary>
/// Options bound from the static <c>FeatureFlags</c> section in appsettings.json.
/// </summary>
public class FeatureFlagOptions
{
    /// <summary>
    /// Must match the appsettings section name that AddFeatureFlags binds.
    /// </summary>
    public const string SectionName = "FeatureFlags";

    /// <summary>
    /// Base URL of the licensing server, e.g. <c>http://localhost:5029/</c>.
    /// Bound from the <c>FeatureFlags</c> section. Empty disables network calls.
    /// </summary>
    public string LicensingServerUrl { get; set; } = string.Empty;

    /// <summary>
    /// Path to the JSON file used to persist evaluated flags.
    /// Empty leaves the cache memory-only.
    /// </summary>
    public string CacheFilePath { get; set; } = string.Empty;

    /// <summary>
    /// How long the background service waits between polls while the licensing
    /// client appears to be mid-activation.
    /// </summary>
    public int StartupPollIntervalSeconds { get; set; } = 5;

    /// <summary>HttpClient timeout for all outbound requests.</summary>
    public int RequestTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Static per-flag overrides. An entry here wins over every cached
    /// and server-evaluated value.
    /// </summary>
    public Dictionary<string, bool> Overrides { get; set; } = new();
}
