using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

/// <summary>Body of the onboarding completion request.</summary>
public record CompleteOnboardingRequest(
    [Required][StringLength(512)] string DownloadBasePath,
    [Required][StringLength(32)] string SyncMode,
    bool AutoScan);

/// <summary>Body of the settings update request. Every property optional; null entries are
/// "leave unchanged."</summary>
public record UpdateSettingsRequest(
    [StringLength(512)] string? DownloadBasePath,
    [Range(5, 24 * 60 * 60)] int? DiscoveryIntervalSeconds,
    [Range(5, 24 * 60 * 60)] int? ScanIntervalSeconds,
    [Range(0, 24 * 30)] int? SessionAutoGroupingHours,
    [Range(0, 24 * 365)] int? CalibrationAutoGroupingHours,
    [Range(0, 24 * 365)] int? AutoDownloadWithinHours,
    [Range(0, 50)] int? TemperatureToleranceCelsius,
    [Range(0, 50)] int? FocalLengthTolerancePercent,
    bool? AutoSyncEnabled,
    [StringLength(128)] string? SmbShareName,
    [StringLength(128)] string? SmbUsername,
    [StringLength(256)] string? SmbPassword,
    [StringLength(256)] string? Password,
    string? Author,
    string? ThemeFont,
    string? ThemePalette,
    string? ThemeMode);
