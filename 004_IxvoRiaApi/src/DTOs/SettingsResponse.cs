/*
 * Immutable record bundling application settings: download path, interval and tolerance numbers,
 * sync and SMB details, theme choices and onboarding state.
 */
namespace IxvoRia.Api.DTOs;

/// <summary>
/// SmbShareName, SmbUsername and SyncCutoffUtc may be null, and no password is carried; only
/// IsPasswordProtected signals whether one exists.
/// </summary>
public record SettingsResponse(
    string DownloadBasePath,
    int DiscoveryIntervalSeconds,
    int ScanIntervalSeconds,
    int SessionAutoGroupingHours,
    int CalibrationAutoGroupingHours,
    int AutoDownloadWithinHours,
    int TemperatureToleranceCelsius,
    int FocalLengthTolerancePercent,
    bool AutoSyncEnabled,
    string? SmbShareName,
    string? SmbUsername,
    bool IsPasswordProtected,
    string Platform,
    string Author,
    string ThemeFont,
    string ThemePalette,
    string ThemeMode,
    bool OnboardingCompleted,
    DateTime? SyncCutoffUtc,
    bool AutoDiscoveryEnabled
);
