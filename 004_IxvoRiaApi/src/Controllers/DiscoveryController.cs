/*
 * Serves network-discovery status and control, plus the application settings. Settings are kept in
 * two places that this code keeps in step by hand: a single database row with Id 1, and the
 * in-memory AppSettings object from IOptions, which GetSettings reads for most fields. Writes go
 * to the row first and are saved, then copied to AppSettings and the discovery service. Some
 * changes are broadcast over SignalR to clients in the "all" group.
 */
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BCrypt.Net;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api")]
public class DiscoveryController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly INetworkDiscoveryService _discoveryService;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    /// <summary>
    /// IOptions&lt;T&gt;.Value returns the same instance on every read, so assigning its properties
    /// changes what later requests see without reading the database again.
    /// </summary>
    private readonly AppSettings _settings;

    public DiscoveryController(IxvoRiaDbContext db, INetworkDiscoveryService discoveryService,
        IHubContext<IxvoRiaHub> hubContext, IOptions<AppSettings> settingsOptions)
    {
        _db = db;
        _discoveryService = discoveryService;
        _hubContext = hubContext;
        _settings = settingsOptions.Value;
    }

    [HttpGet("discovery/status")]
    public async Task<IActionResult> GetStatus()
    {
        // Every controller row is loaded and projected in memory; an empty table gives an empty
        // list.
        var controllers = await _db.TelescopeControllers.ToListAsync();
        return Ok(new DiscoveryStatusResponse(
            _discoveryService.IsRunning,
            _discoveryService.LastScanAt,
            controllers.Select(c => new TelescopeDiscoveryStatus(
                c.Id, c.Name, c.Hostname, c.IsOnline, c.IpAddress, c.LastSeenAt)).ToList(),
            _discoveryService.AutoScan));
    }

    [HttpPost("discovery/scan")]
    public async Task<IActionResult> TriggerScan()
    {
        // The scan is started on the thread pool and not awaited, so the response returns at once
        // and the scan's outcome never reaches this caller.
        _ = Task.Run(() => _discoveryService.TriggerScanAsync());
        return Ok(new MessageResponse("Scan triggered"));
    }

    [HttpPost("discovery/auto-scan")]
    public async Task<IActionResult> SetAutoScan([FromBody] SetAutoScanRequest request)
    {
        // The service flag changes first so it takes effect at once, the row stores the choice,
        // and the reply echoes the service's value.
        _discoveryService.AutoScan = request.Enabled;
        var row = await GetOrCreateSettingsRowAsync();
        row.AutoDiscoveryEnabled = request.Enabled;
        await _db.SaveChangesAsync();
        return Ok(new { autoScan = _discoveryService.AutoScan });
    }

    [HttpPost("settings/complete-onboarding")]
    public async Task<IActionResult> CompleteOnboarding([FromBody] CompleteOnboardingRequest request)
    {
        var row = await GetOrCreateSettingsRowAsync();

        // A blank or whitespace-only path leaves the current download folder unchanged; otherwise
        // the trimmed path is used, so "  /data/astro " becomes "/data/astro".
        if (!string.IsNullOrWhiteSpace(request.DownloadBasePath))
        {
            var path = request.DownloadBasePath.Trim();
            try
            {
                // CreateDirectory creates any missing folders and does nothing if the folder
                // already exists, so it also checks that the path is usable; if it throws, the
                // request ends with 400 before anything is saved.
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                return BadRequest(new MessageResponse($"Can't use that folder: {ex.Message}"));
            }
            row.DownloadBasePath = path;
            _settings.DownloadBasePath = path;
        }

        // The match is exact and case-sensitive: "all" gives the earliest representable UTC
        // instant, "manual" the latest, and anything else, including "Recent" or null, gives the
        // current time.
        var cutoff = request.SyncMode switch
        {
            "all" => DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc),
            "manual" => DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc),
            _ => DateTime.UtcNow, // "recent" (default) and anything unrecognised
        };
        row.SyncCutoffUtc = cutoff;
        _settings.SyncCutoffUtc = cutoff;

        // Unlike the folder, the auto-scan choice is applied unconditionally.
        row.AutoDiscoveryEnabled = request.AutoScan;
        _discoveryService.AutoScan = request.AutoScan;

        row.OnboardingCompleted = true;
        // All the changes above go out in one save, so clients are notified only after setup is
        // stored.
        await _db.SaveChangesAsync();

        await _hubContext.Clients.Group("all").SendAsync("OnboardingCompleted");
        return Ok(new MessageResponse("Setup complete."));
    }

    /// <summary>
    /// Settings are kept as a single row with key 1. FindAsync checks entities this context already
    /// tracks before it queries. A new row is only added to the context, so it is written by the
    /// caller's next SaveChangesAsync.
    /// </summary>
    private async Task<UserSettings> GetOrCreateSettingsRowAsync()
    {
        var row = await _db.UserSettings.FindAsync(1);
        if (row == null)
        {
            row = new UserSettings { Id = 1 };
            _db.UserSettings.Add(row);
        }
        return row;
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings()
    {
        // The row may not exist yet; the null-conditional reads then report no password, null
        // theme values and onboarding not completed.
        var settingsRow = await _db.UserSettings.FindAsync(1);
        return Ok(new SettingsResponse(
            _settings.DownloadBasePath,
            _settings.DiscoveryIntervalSeconds,
            _settings.ScanIntervalSeconds,
            _settings.SessionAutoGroupingHours,
            _settings.CalibrationAutoGroupingHours,
            _settings.AutoDownloadWithinHours,
            _settings.TemperatureToleranceCelsius,
            _settings.FocalLengthTolerancePercent,
            _settings.AutoSyncEnabled,
            _settings.SmbSettings.ShareName,
            _settings.SmbSettings.Username,
            !string.IsNullOrEmpty(settingsRow?.PasswordHash),
            RuntimeEnvironment.Platform.ToString(),
            _settings.Author,
            settingsRow?.ThemeFont,
            settingsRow?.ThemePalette,
            settingsRow?.ThemeMode,
            settingsRow?.OnboardingCompleted ?? false,
            _settings.SyncCutoffUtc,
            _discoveryService.AutoScan
        ));
    }

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] UpdateSettingsRequest request)
    {
        var settingsRow = await _db.UserSettings.FindAsync(1);
        if (settingsRow == null)
        {
            settingsRow = new UserSettings { Id = 1 };
            _db.UserSettings.Add(settingsRow);
        }

        // Persist to database
        if (request.DownloadBasePath != null) settingsRow.DownloadBasePath = request.DownloadBasePath;
        // A null field means leave that setting unchanged; each value that is present overwrites
        // the stored one.
        if (request.DiscoveryIntervalSeconds.HasValue) settingsRow.DiscoveryIntervalSeconds = request.DiscoveryIntervalSeconds.Value;
        if (request.ScanIntervalSeconds.HasValue) settingsRow.ScanIntervalSeconds = request.ScanIntervalSeconds.Value;
        if (request.SessionAutoGroupingHours.HasValue) settingsRow.SessionAutoGroupingHours = request.SessionAutoGroupingHours.Value;
        if (request.CalibrationAutoGroupingHours.HasValue) settingsRow.CalibrationAutoGroupingHours = request.CalibrationAutoGroupingHours.Value;
        if (request.AutoDownloadWithinHours.HasValue) settingsRow.AutoDownloadWithinHours = request.AutoDownloadWithinHours.Value;
        if (request.TemperatureToleranceCelsius.HasValue) settingsRow.TemperatureToleranceCelsius = request.TemperatureToleranceCelsius.Value;
        if (request.FocalLengthTolerancePercent.HasValue) settingsRow.FocalLengthTolerancePercent = request.FocalLengthTolerancePercent.Value;
        if (request.AutoSyncEnabled.HasValue) settingsRow.AutoSyncEnabled = request.AutoSyncEnabled.Value;
        if (request.SmbShareName != null) settingsRow.SmbShareName = request.SmbShareName;
        if (request.SmbUsername != null) settingsRow.SmbUsername = request.SmbUsername;
        if (request.SmbPassword != null) settingsRow.SmbPassword = request.SmbPassword;
        if (request.Author != null) settingsRow.Author = request.Author;
        // For theme fields an empty string clears the stored value to null, while null leaves it
        // as it is, so ThemeFont "" stores null and ThemeFont "serif" stores "serif".
        if (request.ThemeFont != null) settingsRow.ThemeFont = request.ThemeFont.Length > 0 ? request.ThemeFont : null;
        if (request.ThemePalette != null) settingsRow.ThemePalette = request.ThemePalette.Length > 0 ? request.ThemePalette : null;
        if (request.ThemeMode != null) settingsRow.ThemeMode = request.ThemeMode.Length > 0 ? request.ThemeMode : null;
        // A non-empty password is stored only as a salted BCrypt hash; an empty string removes it,
        // after which GetSettings reports no password.
        if (request.Password != null)
            settingsRow.PasswordHash = request.Password.Length > 0 ? BCrypt.Net.BCrypt.HashPassword(request.Password) : null;

        // The save happens before AppSettings is touched, so a failed save throws before the
        // in-memory copy can drift from the row.
        await _db.SaveChangesAsync();

        // Update in-memory settings
        if (request.DownloadBasePath != null) _settings.DownloadBasePath = request.DownloadBasePath;
        // Theme and password fields are not copied here because GetSettings reads them from the
        // row.
        if (request.DiscoveryIntervalSeconds.HasValue) _settings.DiscoveryIntervalSeconds = request.DiscoveryIntervalSeconds.Value;
        if (request.ScanIntervalSeconds.HasValue) _settings.ScanIntervalSeconds = request.ScanIntervalSeconds.Value;
        if (request.SessionAutoGroupingHours.HasValue) _settings.SessionAutoGroupingHours = request.SessionAutoGroupingHours.Value;
        if (request.CalibrationAutoGroupingHours.HasValue) _settings.CalibrationAutoGroupingHours = request.CalibrationAutoGroupingHours.Value;
        if (request.AutoDownloadWithinHours.HasValue) _settings.AutoDownloadWithinHours = request.AutoDownloadWithinHours.Value;
        if (request.TemperatureToleranceCelsius.HasValue) _settings.TemperatureToleranceCelsius = request.TemperatureToleranceCelsius.Value;
        if (request.FocalLengthTolerancePercent.HasValue) _settings.FocalLengthTolerancePercent = request.FocalLengthTolerancePercent.Value;
        if (request.AutoSyncEnabled.HasValue) _settings.AutoSyncEnabled = request.AutoSyncEnabled.Value;
        if (request.SmbShareName != null) _settings.SmbSettings.ShareName = request.SmbShareName;
        if (request.SmbUsername != null) _settings.SmbSettings.Username = request.SmbUsername;
        if (request.SmbPassword != null) _settings.SmbSettings.Password = request.SmbPassword;
        if (request.Author != null) _settings.Author = request.Author;

        // Clients are notified only when the request set AutoSyncEnabled, and they receive the
        // value now held in AppSettings.
        if (request.AutoSyncEnabled.HasValue)
            await _hubContext.Clients.Group("all").SendAsync("AutoSyncChanged", _settings.AutoSyncEnabled);

        return Ok(new MessageResponse("Settings saved. Some changes may require a restart to take full effect."));
    }
}
