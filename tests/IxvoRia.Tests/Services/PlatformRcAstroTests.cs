/*
 * Tests of the RC-Astro command-line wrapper and of the check that gates processing on RC-Astro
 * products. A fake tool script answers a status query, a parameter-schema query and a processing
 * run that reports progress and then a licence error. The first test checks how that output
 * becomes a product status, a log and a RcAstroNotLicensedException. The second test builds status
 * records by hand and checks which selected tool, if any, is refused.
 */
using IxvoRia.Api.Services.RcAstro;
using Microsoft.Extensions.DependencyInjection;
using static IxvoRia.Tests.Services.PlatformTestSupport;

namespace IxvoRia.Tests.Services;

public class PlatformRcAstroTests
{
    [Fact]
    public async Task RcAstro_status_comes_from_the_tools_json_and_a_refused_licence_stops_a_run()
    {
        // The script answers three call shapes. "--json" as the first argument returns the product
        // list. "--json" as the second argument returns that product's parameters. Anything else
        // is a run that reports progress 35, prints an error line and exits with code 77.
        var script = Script("""
            if [ "$1" = "--json" ]; then
              echo '{"schemaVersion":4,"cliVersion":"1.2","products":[{"key":"noisex","displayName":"NoiseXTerminator","license":{"valid":true}},{"key":"blurx","license":{"valid":false,"message":"Trial ended"}}]}'
            elif [ "$2" = "--json" ]; then
              echo '{"key":"'$1'","name":"'$1'","schemaVersion":4,"parameters":[{"name":"strength","flag":"--strength","type":"float","min":0,"max":1,"default":0.5}]}'
            else
              echo '{"type":"progress","done":35}'
              echo '{"type":"error","message":"A license is required for this product"}'
              exit 77
            fi
            """);
        var services = Container(s => s.RcAstroPath = script);
        services.AddSingleton<IRcAstroProcess, RcAstroProcess>();
        services.AddSingleton<IRcAstroCli, RcAstroCli>();
        await using var sp = services.BuildServiceProvider();
        var rc = sp.GetRequiredService<IRcAstroCli>();
        var log = new List<string>();

        var status = await rc.GetStatusAsync(false, CancellationToken.None);
        // The run fails on the tool's licence error rather than on its exit code alone, and
        // surfaces it as RcAstroNotLicensedException.
        var run = await Assert.ThrowsAsync<RcAstroNotLicensedException>(() => rc.RunAsync("noisex", "in.fits", Path.Combine(Path.GetTempPath(), "out.fits"),
            "32", new IxvoRia.Api.DTOs.RcAstroToolOptions(), l => { log.Add(l); return Task.CompletedTask; }, CancellationToken.None));

        Assert.Equal(("Ready", "1.2"), (status.State, status.CliVersion));
        // A valid licence maps to usable with status "activated". An invalid one maps to not
        // usable with status "required".
        Assert.Equal(["noisex:True:activated", "blurx:False:required"], status.Products.Select(p => $"{p.Key}:{p.Usable}:{p.Status}"));
        // Looking up "BLURX" finds the product whose key is "blurx".
        Assert.Equal("Trial ended", status.Product("BLURX").Message);
        Assert.Contains("A license is required", run.Message);
        // The tool reported done 35, and the log shows it as "noisex: 30%".
        Assert.Contains("noisex: 30%", log);
        // The schema's default strength of 0.5 is passed as "--strength 0.50" in the logged
        // command line.
        Assert.Contains(log, l => l.Contains("--strength 0.50"));
    }

    /// <summary>Processing with a selected RC-Astro product is refused upfront unless the installed tools can run it.</summary>
    [Theory]
    [InlineData(true, false, "ready", null)]
    [InlineData(true, false, null, "rc-astro")]
    [InlineData(true, true, "ready", "blurx")]
    [InlineData(false, false, null, null)]
    public void Selected_linear_tools_need_usable_products(bool noise, bool blur, string? state, string? refusedTool)
    {
        // Empty option objects are enough to mark a tool as selected.
        var options = new IxvoRia.Api.DTOs.ProcessingOptions(
            NoiseXTerminator: noise ? new() : null, BlurXTerminator: blur ? new() : null);
        // In the status, noisex is usable and blurx is not.
        var status = state is null ? null : new RcAstroStatus("Ready", null!, "/opt/rc-astro/rc-astro", "1.0", 6, null!, null!,
            [new RcAstroProductStatus("noisex", "NoiseXTerminator", "activated", true, null!, false),
             new RcAstroProductStatus("blurx", "BlurXTerminator", "required", false, "Trial ended", true)], null!, true);

        // NoiseX alone with a status gives no problem. With no status, the refused tool is
        // "rc-astro". Adding BlurX refuses "blurx". With nothing selected there is nothing to
        // refuse, even without a status.
        Assert.Equal(refusedTool, RcAstroLinearTools.Problem(options, status)?.Tool);
        // For returns one entry per selected tool, whatever the status.
        Assert.Equal((noise ? 1 : 0) + (blur ? 1 : 0), RcAstroLinearTools.For(options).Count);
    }
}
