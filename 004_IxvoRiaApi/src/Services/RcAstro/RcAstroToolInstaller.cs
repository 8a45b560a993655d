using IxvoRia.Api.Configuration;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// The RC-Astro command-line tools as an optional tool: installed when <see cref="IRcAstroCli"/>
/// locates them; installed into the bundled "program" folder that RcAstroCli searches first.
/// </summary>
public sealed class RcAstroToolInstaller : ArchiveToolInstaller
{
    private readonly IRcAstroCli _cli;
    private readonly IOptions<AppSettings> _settings;

    public RcAstroToolInstaller(IHttpClientFactory httpFactory, OptionalToolEnvironment environment,
        IRcAstroCli cli, IOptions<AppSettings> settings, ILogger<RcAstroToolInstaller> logger)
        : base(httpFactory, environment, logger)
    {
        _cli = cli;
        _settings = settings;
    }

    public override string Id => "rc-astro";
    protected override string Name => "RC-Astro tools";
    protected override string Description => "BlurXTerminator, NoiseXTerminator and StarXTerminator from the command line.";
    protected override string? DownloadUrl => _settings.Value.RcAstroDownloadUrl;

    protected override string? InstalledExecutable() => _cli.Locate();

    /// <summary>A new install changes what the status reports, so the cached reading is dropped.</summary>
    protected override void OnInstalled() => _cli.ForgetStatus();
}
