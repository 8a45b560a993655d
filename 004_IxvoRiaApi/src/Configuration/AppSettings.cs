using IxvoRia.Api.Services;

namespace IxvoRia.Api.Configuration;

/// <summary>
/// Application-wide config slice bound from the <c>IxvoRia</c> section of
/// the app configuration.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Configuration section key, also used as the folder name in the default data and system
    /// paths.
    /// </summary>
    public const string SectionName = "IxvoRia";

    /// <summary>Default <see cref="DownloadBasePath"/> per platform when nothing is configured.</summary>
    public static string DefaultDataPath => RuntimeEnvironment.Platform switch
    {
        PlatformKind.Container => "/data",
        PlatformKind.Windows or PlatformKind.MacOS => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            SectionName),
        _ => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            SectionName,
            "Data")
    };

    /// <summary>Default system path per platform when nothing is configured.</summary>
    public static string DefaultSystemPath => RuntimeEnvironment.Platform switch
    {
        PlatformKind.Container => "/db",
        PlatformKind.MacOS     => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", SectionName),
        PlatformKind.Windows   => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SectionName),
        _                      => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), SectionName)
    };

    public string? GraxpertPath { get; set; }
    public string? RcAstroPath { get; set; }
    public int? HttpPort { get; set; }
    public DateTime? SyncCutoffUtc { get; set; }
    public double? SiteLatitude { get; set; }
    public double? SiteLongitude { get; set; }
    public string? FfmpegPath { get; set; }
    public string? FfprobePath { get; set; }

    /// <summary>
    /// Starts at the platform default, so binding only replaces it when the section supplies a
    /// value.
    /// </summary>
    public string DownloadBasePath { get; set; } = DefaultDataPath;

    /// <summary>
    /// Bind address for the embedded HTTP API: all interfaces when <c>true</c>
    /// (the default), loopback only when <c>false</c>.
    /// </summary>
    public bool BindAllInterfaces { get; set; } = true;

    /// <summary>
    /// Both intervals are in seconds; the defaults poll discovery every 30 s and scan every 15 s.
    /// </summary>
    public int DiscoveryIntervalSeconds { get; set; } = 30;
    public int ScanIntervalSeconds { get; set; } = 15;

    /// <summary>
    /// Hours between consecutive exposures that keep them in the same session; 12 hours keeps
    /// one night's exposures together and each night apart.
    /// </summary>
    public int SessionAutoGroupingHours { get; set; } = 12;
    /// <summary>
    /// 48 hours, so calibration frames up to two days apart stay grouped together.
    /// </summary>
    public int CalibrationAutoGroupingHours { get; set; } = 48;
    public int InitialIndexingWindowMinutes { get; set; } = 10;
    public int OfflineAfterConsecutiveFailures { get; set; } = 3;
    /// <summary>
    /// 336 hours is 14 days.
    /// </summary>
    public int AutoDownloadWithinHours { get; set; } = 336;
    public int TemperatureToleranceCelsius { get; set; } = 2;
    /// <summary>
    /// 5 percent of a 250 mm focal length allows 237.5 to 262.5 mm.
    /// </summary>
    public int FocalLengthTolerancePercent { get; set; } = 5;
    public bool AutoSyncEnabled { get; set; } = true;

    public SmbSettings SmbSettings { get; set; } = new SmbSettings();

    /// <summary>
    /// Path of the external image processing tool.
    /// Defaults to PATH lookup; override with absolute path if the binary is not on PATH.
    /// </summary>
    public string SirilPath { get; set; } = "siril-cli";
    /// <summary>
    /// 120 minutes gives each external tool run up to two hours.
    /// </summary>
    public int SirilTimeoutMinutes { get; set; } = 120;

    public string Author { get; set; } = string.Empty;

    public string LicensingServerUrl { get; set; } = string.Empty;

    public string ReleasesUrl { get; set; } = "https://updates.example/releases";

    /// <summary>
    /// Outside addresses that default to the public services named in the code when empty; set
    /// them to point a run or a test at another host (e.g. http://127.0.0.1:port).
    /// </summary>
    public string? SkySurveyImageServiceUrl { get; set; }
    public string? SkySurveyHipsUrl { get; set; }
    public string? StarCatalogUrl { get; set; }
    public string? NetBirdManagementUrl { get; set; }
    public string? TailscaleApiUrl { get; set; }
    public string? TailscaleLoginServer { get; set; }

    /// <summary>Command-line clients of the mesh providers; empty searches the usual install paths.</summary>
    public string? NetBirdCliPath { get; set; }
    public string? TailscaleCliPath { get; set; }
    public string? TailscaledPath { get; set; }

    /// <summary>Where the desktop downloads the NetBird and Tailscale clients from (release folders).</summary>
    public string? NetBirdDownloadUrl { get; set; }
    public string? TailscaleDownloadUrl { get; set; }

    /// <summary>Archives the optional tools are installed from; empty means install by hand.</summary>
    public string? GraxpertDownloadUrl { get; set; }
    public string? RcAstroDownloadUrl { get; set; }
}

public class SmbSettings
{
    /// <summary>
    /// Default share name and search folders apply unless configuration overrides them.
    /// </summary>
    public string ShareName { get; set; } = "EMMC Images";

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string[] SearchFolders { get; set; } = new[] { "Plan", "Autorun" };
}
