namespace IxvoRia.Api.Models;

/// <summary>
/// Holds application-wide settings; nullable fields mean the setting was never set.
/// </summary>
public class UserSettings
{
    // Singleton row.
    public int Id { get; set; } = 1;

    public string? DownloadBasePath { get; set; }

    public int? DiscoveryIntervalSeconds { get; set; }

    public int? ScanIntervalSeconds { get; set; }

    public int? SessionAutoGroupingHours { get; set; }
    public int? CalibrationAutoGroupingHours { get; set; }

    public int? AutoDownloadWithinHours { get; set; }

    public int? TemperatureToleranceCelsius { get; set; }
    public int? FocalLengthTolerancePercent { get; set; }

    public bool? AutoSyncEnabled { get; set; }

    public string? SmbShareName { get; set; }
    public string? SmbUsername { get; set; }
    public string? SmbPassword { get; set; }

    public string? PasswordHash { get; set; }
    public string? SessionToken { get; set; }
    public string? Author { get; set; }

    public string? ThemeFont { get; set; }
    public string? ThemePalette { get; set; }
    public string? ThemeMode { get; set; }

    /// <summary>
    /// One-time maintenance flags; once true the matching step is skipped.
    /// </summary>
    public bool PhotoFolderMigrationCompleted { get; set; }
    public bool MasterFileWipeCompleted { get; set; }

    /// <summary>
    /// Compared against the current thumbnail generator so outdated thumbnails get rebuilt.
    /// </summary>
    public int ThumbnailVersion { get; set; }

    // Metadata parser version. Bump when a new field is added to the metadata extraction
    // so existing rows re-derive their values on next run.
    public int MetadataVersion { get; set; }

    public bool OnboardingCompleted { get; set; }

    // Cutoff for pulling new photos from telescopes. Photos with a capture time before
    // this moment are not auto-downloaded. Null = no cutoff.
    public DateTime? SyncCutoffUtc { get; set; }

    // Whether new sources are discovered automatically. Null = treat as enabled.
    public bool? AutoDiscoveryEnabled { get; set; }

    /// <summary>
    /// Plain strings, defaulting to "none" and "lightweight"; values outside the set the code knows
    /// are not rejected here.
    /// </summary>
    public string RemoteAccessProvider { get; set; } = "none";
    public string RemoteAccessConnectionLevel { get; set; } = "lightweight";
    public string? NetBirdManagementUrl { get; set; }
    public string? NetBirdSetupKey { get; set; }
    public string? NetBirdApiToken { get; set; }
    public string? TailscaleLoginServer { get; set; }
    public string? TailscaleTailnet { get; set; }
    public string? TailscaleAuthKey { get; set; }
    public string? TailscaleApiToken { get; set; }
}
