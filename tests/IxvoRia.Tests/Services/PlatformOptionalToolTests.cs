/*
 * Tests of the optional GraXpert and RC-Astro tools, wired as the host wires them, with shell
 * scripts and a local HTTP server standing in for the real tools and downloads. The first test
 * runs background extraction three times with a fake GraXpert. Only a run that writes a FITS
 * result may replace the destination, and no run may leave a work folder behind. The second test
 * installs GraXpert from a served zip through the tool registry. It also checks that RC-Astro,
 * which has no download, reports that it cannot be installed and refuses an install.
 */
using System.IO.Compression;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Provisioning;
using IxvoRia.Api.Services.RcAstro;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using static IxvoRia.Tests.Services.PlatformTestSupport;

namespace IxvoRia.Tests.Services;

public class PlatformOptionalToolTests
{
    /// <summary>
    /// Builds the container for both tests. Each installer is registered once as its concrete type
    /// and once as IOptionalToolInstaller, so the registry and the tool services share one
    /// instance.
    /// </summary>
    private static ServiceCollection ToolServices(Action<IxvoRia.Api.Configuration.AppSettings> settings, string toolsRoot)
    {
        // Registered as HostBootstrap registers them.
        var services = Container(settings);
        // The tool environment is fixed to linux-x64 and rooted at the given folder, so installs
        // land in the test's temp directory.
        services.AddSingleton(new OptionalToolEnvironment("linux-x64", toolsRoot, false));
        services.AddSingleton<IOptionalToolProcessRunner, OptionalToolProcessRunner>();
        services.AddSingleton<GraxpertToolInstaller>();
        services.AddSingleton<IOptionalToolInstaller>(sp => sp.GetRequiredService<GraxpertToolInstaller>());
        services.AddSingleton<IGraxpertBackgroundExtractor, GraxpertBackgroundExtractor>();
        services.AddSingleton<IRcAstroProcess, RcAstroProcess>();
        services.AddSingleton<IRcAstroCli, RcAstroCli>();
        services.AddSingleton<RcAstroToolInstaller>();
        services.AddSingleton<IOptionalToolInstaller>(sp => sp.GetRequiredService<RcAstroToolInstaller>());
        services.AddSingleton<OptionalToolRegistry>();
        return services;
    }

    /// <summary>
    /// GraXpert's result replaces the destination only when the tool wrote a FITS image; a failed
    /// run or a non-FITS result leaves the destination untouched and no work folder behind.
    /// </summary>
    [Theory]
    [InlineData("printf 'SIMPLE  =                    T' > \"$6.fits\"", true)]
    [InlineData("echo 'not an image' > \"$6.fits\"", false)]
    [InlineData("echo failing >&2; exit 3", false)]
    public async Task Background_extraction_replaces_the_image_only_with_a_valid_result(string tool, bool replaced)
    {
        // A fresh folder per case, so the file listing at the end only sees this run's files.
        var dir = Directory.CreateTempSubdirectory("graxpert").FullName;
        var source = Path.Combine(dir, "stack.fits");
        var destination = Path.Combine(dir, "corrected.fits");
        // The source starts like a FITS header. The destination holds "old", so a replacement
        // shows up as a change of content.
        await File.WriteAllTextAsync(source, "SIMPLE  = source");
        await File.WriteAllTextAsync(destination, "old");
        // The script exits 9 unless its 2nd argument is -cli and its 4th is background-extraction.
        // A wrong command line therefore fails every case. The 6th argument is the output path
        // without its extension.
        var script = Script("[ \"$2\" = -cli ] && [ \"$4\" = background-extraction ] || exit 9\n" + tool);
        await using var sp = ToolServices(s => s.GraxpertPath = script, dir).BuildServiceProvider();
        var graxpert = sp.GetRequiredService<IGraxpertBackgroundExtractor>();
        var lines = new List<string>();

        Assert.True(graxpert.IsReady);
        // The task is started but not awaited, so each case can either await it or expect it to
        // throw.
        var run = graxpert.ExtractToAsync(source, destination, l => { lines.Add(l); return Task.CompletedTask; }, CancellationToken.None);
        if (replaced) await run;
        else await Assert.ThrowsAsync<InvalidOperationException>(() => run);

        // A run that fails or writes a non-FITS file throws InvalidOperationException and leaves
        // "old" in place.
        Assert.Equal(replaced, (await File.ReadAllTextAsync(destination)).StartsWith("SIMPLE"));
        // Only the two original files remain in every case. The sorted listing proves that no work
        // folder or stray output is left.
        Assert.Equal(["corrected.fits", "stack.fits"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task An_optional_tool_installs_from_its_configured_download()
    {
        // Builds the download in memory: one entry at GraXpert/GraXpert-linux holding a shell
        // shebang.
        var zip = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. That disposal writes
        // the zip's central directory, which ToArray needs to return a complete archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            await using var entry = archive.CreateEntry("GraXpert/GraXpert-linux").Open();
            await entry.WriteAsync("#!/bin/sh\n"u8.ToArray());
        }
        var (server, url) = await ServeAsync(app => app.MapGet("/graxpert.zip", () => Results.Bytes(zip.ToArray(), "application/zip")));
        await using var _ = server;
        var root = Directory.CreateTempSubdirectory("tools").FullName;
        // RC-Astro points at a path that does not exist, so it starts out as not installed.
        await using var sp = ToolServices(s => { s.GraxpertDownloadUrl = url + "/graxpert.zip"; s.RcAstroPath = "/nonexistent/rc-astro"; }, root).BuildServiceProvider();
        var registry = sp.GetRequiredService<OptionalToolRegistry>();
        var graxpert = registry.Find("GRAXPERT")!;
        var progress = new List<int>();

        var before = graxpert.GetState();
        await graxpert.InstallAsync((p, _) => { progress.Add(p); return Task.CompletedTask; }, CancellationToken.None);

        // Before the install, GraXpert is NotInstalled but can be installed, since a download URL
        // is configured.
        Assert.Equal(("NotInstalled", true), (before.Status, before.CanInstall));
        Assert.Equal("Ready", graxpert.GetState().Status);
        // The last progress report is 100, which marks the install as finished.
        Assert.Equal(100, progress[^1]);
        // The extractor sees the tool the installer just put in place, because both share the
        // registered environment.
        Assert.True(sp.GetRequiredService<IGraxpertBackgroundExtractor>().IsReady);
        // Without a download to install from, RC-Astro can only be installed by hand.
        var rc = registry.Find("rc-astro")!.GetState();
        Assert.Equal(("NotInstalled", false), (rc.Status, rc.CanInstall));
        // Asking to install RC-Astro anyway throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => registry.Find("rc-astro")!.InstallAsync((_, _) => Task.CompletedTask, CancellationToken.None));
    }
}
