using System.Formats.Tar;
using System.IO.Compression;

namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// Shared install logic of the optional tools: download a zip or .tar.gz archive from the
/// configured URL into the tool's "program" folder. With no URL configured the tool can only be
/// installed by hand (and pointed to with its path setting).
/// </summary>
public abstract class ArchiveToolInstaller : IOptionalToolInstaller
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// The install writes this and GetState reads it from other callers. It is null whenever no
    /// install is running.
    /// </summary>
    private volatile OptionalToolState? _progress;

    protected ArchiveToolInstaller(IHttpClientFactory httpFactory, OptionalToolEnvironment environment, ILogger logger)
    {
        _httpFactory = httpFactory;
        Environment = environment;
        _logger = logger;
    }

    protected OptionalToolEnvironment Environment { get; }

    public abstract string Id { get; }
    protected abstract string Name { get; }
    protected abstract string Description { get; }
    protected virtual long EstimatedDownloadBytes => 0;

    /// <summary>The archive to download for this platform, or null when none is configured.</summary>
    protected abstract string? DownloadUrl { get; }

    /// <summary>The installed executable, or null when the tool is not installed.</summary>
    protected abstract string? InstalledExecutable();

    /// <summary>Called once a new install is in place.</summary>
    protected virtual void OnInstalled() { }

    /// <summary>Where the archive is unpacked.</summary>
    protected string ProgramDirectory => Path.Combine(Environment.ToolDirectory(Id), "program");

    public OptionalToolState GetState()
    {
        // An installed executable takes precedence over install progress, so a present tool always
        // reads Ready.
        if (InstalledExecutable() is not null)
            return new OptionalToolState(Id, Name, Description, "", "Ready", 100, EstimatedDownloadBytes, false, null);
        if (_progress is { } busy) return busy;
        var url = DownloadUrl;
        return new OptionalToolState(Id, Name, Description, "", "NotInstalled", 0, EstimatedDownloadBytes,
            !string.IsNullOrWhiteSpace(url),
            string.IsNullOrWhiteSpace(url) ? $"No download of {Name} is configured for this computer; install it and set its path in the settings." : null);
    }

    public async Task InstallAsync(Func<int, string, Task> progress, CancellationToken ct)
    {
        var url = DownloadUrl;
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException(GetState().Message);

        var directory = Environment.ToolDirectory(Id);
        Directory.CreateDirectory(directory);
        // Fixed file names mean leftovers from an interrupted run are overwritten or deleted here
        // and in the finally block.
        var archive = Path.Combine(directory, "download.partial");
        var scratch = ProgramDirectory + ".partial";
        try
        {
            await Report(progress, "Downloading", 0, $"Downloading {Name}…");
            using (var client = _httpFactory.CreateClient("optional-tools"))
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Without Content-Length the estimate is used. If that is also 0, percent stays at
                // 0 for the whole download.
                var total = response.Content.Headers.ContentLength ?? EstimatedDownloadBytes;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(archive);
                var buffer = new byte[81920];
                long done = 0;
                var lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Capped at 99 so that 100 is reported only after install. For example, 50 of
                    // 200 MB gives 25.
                    var percent = total > 0 ? (int)Math.Min(99, done * 100 / total) : 0;
                    // Progress is reported only when the percent changes, which gives at most
                    // about 100 callbacks instead of one per buffer.
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        await Report(progress, "Downloading", percent, $"Downloading {Name}… {percent}%");
                    }
                }
            }

            await Report(progress, "Installing", 99, $"Installing {Name}…");
            // A scratch folder left by an earlier failed run is removed before extraction.
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
            Directory.CreateDirectory(scratch);
            if (IsZip(archive))
                await Task.Run(() => ZipFile.ExtractToDirectory(archive, scratch, overwriteFiles: true), ct);
            else
            {
                await using var fs = File.OpenRead(archive);
                await using var gz = new GZipStream(fs, CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gz, scratch, overwriteFiles: true, ct);
            }

            // The archive is unpacked into scratch first. The old program folder is only replaced
            // once extraction has succeeded.
            if (Directory.Exists(ProgramDirectory)) Directory.Delete(ProgramDirectory, true);
            Directory.Move(scratch, ProgramDirectory);
            // Files without an extension are treated as programs and gain user and group execute
            // bits. Other files keep their mode.
            if (!OperatingSystem.IsWindows())
                foreach (var file in Directory.EnumerateFiles(ProgramDirectory, "*", SearchOption.AllDirectories))
                    if (Path.GetExtension(file).Length == 0)
                        File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute);

            // This check runs after the move, so when it throws, the extracted folder stays in
            // place.
            if (InstalledExecutable() is null)
                throw new InvalidOperationException($"The downloaded archive holds no {Name} program.");
            OnInstalled();
            _logger.LogInformation("{Tool} installed in {Path}", Name, ProgramDirectory);
            // The final report bypasses Report, so _progress never holds a 100 percent state. The
            // finally block clears it.
            await progress(100, $"{Name} is installed.");
        }
        finally
        {
            // Cleared on success, failure or cancellation alike, so GetState falls back to Ready
            // or NotInstalled.
            _progress = null;
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        }
    }

    private async Task Report(Func<int, string, Task> progress, string status, int percent, string message)
    {
        _progress = new OptionalToolState(Id, Name, Description, "", status, percent, EstimatedDownloadBytes, false, message);
        await progress(percent, message);
    }

    /// <summary>
    /// Zip archives start with the "PK" signature. Anything else, including an empty file, takes
    /// the gzip tar path.
    /// </summary>
    private static bool IsZip(string path)
    {
        using var fs = File.OpenRead(path);
        return fs.ReadByte() == 'P' && fs.ReadByte() == 'K';
    }

    /// <summary>The first file under the program folder whose name is one of <paramref name="names"/>.</summary>
    protected string? FindInProgram(params string[] names)
    {
        // Null means nothing is installed yet.
        if (!Directory.Exists(ProgramDirectory)) return null;
        return Directory.EnumerateFiles(ProgramDirectory, "*", SearchOption.AllDirectories)
            .FirstOrDefault(f => names.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase));
    }
}
