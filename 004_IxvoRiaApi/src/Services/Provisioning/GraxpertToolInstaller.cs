using IxvoRia.Api.Configuration;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// The optional GraXpert tool: where it is (the GraxpertPath setting, the installed copy or PATH),
/// how it is installed, and the command line and output checks of its background extraction.
/// </summary>
public sealed class GraxpertToolInstaller : ArchiveToolInstaller
{
    private static readonly string[] ExecutableNames =
        ["GraXpert-linux", "GraXpert-macos", "GraXpert.exe", "GraXpert", "graxpert"];

    private readonly IOptions<AppSettings> _settings;

    public GraxpertToolInstaller(IHttpClientFactory httpFactory, OptionalToolEnvironment environment,
        IOptions<AppSettings> settings, ILogger<GraxpertToolInstaller> logger)
        : base(httpFactory, environment, logger)
    {
        _settings = settings;
    }

    public override string Id => "graxpert";
    protected override string Name => "GraXpert";
    protected override string Description => "AI background extraction for stacked images.";
    protected override long EstimatedDownloadBytes => 400L * 1024 * 1024;
    protected override string? DownloadUrl => _settings.Value.GraxpertDownloadUrl;

    protected override string? InstalledExecutable()
    {
        // A configured path is used as given and never falls back to another copy.
        var configured = _settings.Value.GraxpertPath;
        if (!string.IsNullOrWhiteSpace(configured)) return File.Exists(configured) ? configured : null;
        return FindInProgram(ExecutableNames) ?? FindOnPath();
    }

    /// <summary>The GraXpert executable; throws when it is not installed.</summary>
    public string ResolveCli() => InstalledExecutable()
        ?? throw new InvalidOperationException("GraXpert is not installed.");

    /// <summary>A home folder inside the tool folder in a container, so GraXpert can keep its models; else inherited.</summary>
    public IReadOnlyDictionary<string, string>? ProcessEnvironment
    {
        get
        {
            if (!Environment.IsContainer) return null;
            var home = Path.Combine(Environment.ToolDirectory(Id), "home");
            Directory.CreateDirectory(home);
            return new Dictionary<string, string> { ["HOME"] = home };
        }
    }

    /// <summary>GraXpert's command line for a background extraction of <paramref name="source"/>.</summary>
    public static IReadOnlyList<string> BackgroundArguments(string source, string outputBase) =>
        [source, "-cli", "-cmd", "background-extraction", "-output", outputBase];

    /// <summary>The file GraXpert wrote for <paramref name="outputBase"/> (it appends the image extension).</summary>
    public static string FindOutput(string outputBase)
    {
        foreach (var extension in new[] { ".fits", ".fit", ".fts", ".xisf", ".tif", ".tiff", "" })
            if (File.Exists(outputBase + extension)) return outputBase + extension;
        throw new InvalidOperationException("GraXpert finished without writing a corrected image.");
    }

    /// <summary>Refuses an empty result, and a FITS source whose result is not FITS.</summary>
    public static void ValidateOutput(string source, string produced)
    {
        var info = new FileInfo(produced);
        if (!info.Exists || info.Length == 0)
            throw new InvalidOperationException("GraXpert wrote an empty image.");
        if (!IsFits(source)) return;
        var header = new byte[6];
        using var fs = File.OpenRead(produced);
        if (fs.Read(header) < header.Length || System.Text.Encoding.ASCII.GetString(header) != "SIMPLE")
            throw new InvalidOperationException("GraXpert's result is not a FITS image.");
    }

    private static bool IsFits(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".fits" or ".fit" or ".fts";

    private static string? FindOnPath() =>
        (System.Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(dir => ExecutableNames.Select(name => Path.Combine(dir, name)))
            .FirstOrDefault(File.Exists);
}
