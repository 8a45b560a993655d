/*
 * Runs PhotoProcessingService on one stacked frame. InitializeAsync writes a 40 by 30 float FITS
 * under a temporary base path and stores a stack whose result photo points at that file. Each test
 * starts a run and polls its ProcessedPhotoRun row until the status leaves Running. The tests then
 * check the stored size and images, the Siril scripts the run writes under processed/<run id>, and
 * the error recorded when a step cannot run. Each test gets its own base path and database, and
 * DisposeAsync removes them.
 */
using System.Buffers.Binary;
using System.Text;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace IxvoRia.Tests.Services;

/// <summary>The processing job on a stack's synthetic 40 × 30 result, run through Siril (siril-cli) as the server runs it.</summary>
public class CoreProcessingTests : IAsyncLifetime
{
    /// <summary>
    /// Sky level of the synthetic frame as a fraction of full scale; the stretch test expects the
    /// median to end above three times this.
    /// </summary>
    private const float Sky = 0.05f;
    private readonly string _base = Path.Combine(Path.GetTempPath(), $"ixv-proc-{Guid.NewGuid():N}");
    private CoreTestHost _host = null!;
    private Guid _stackId;

    public async Task InitializeAsync()
    {
        // DownloadBasePath is the root that the stored relative paths are resolved against and
        // under which the run's output lands.
        var settings = Options.Create(new AppSettings { DownloadBasePath = _base });
        _host = new CoreTestHost(s => s
            .AddSingleton(settings)
            .AddSingleton<IStoragePathResolver, StoragePathResolver>()
            .AddSingleton<ToolProvisioner>()
            .AddSingleton<PhotoProcessingService>());
        var results = Path.Combine(_base, "stacks", "results");
        Directory.CreateDirectory(results);
        WriteFits(Path.Combine(results, "L.fit"), 40, 30);

        var session = new Session { Telescope = new Telescope { Name = "Redcat 51", Alias = "redcat" }, SpaceObject = new SpaceObject { Name = "M31" } };
        var stack = new Stack { Name = "M31" };
        stack.LightEntries.Add(new StackLightEntry { LightBucket = new PhotoBucket { Session = session, PhotoType = PhotoType.Light } });
        // LocalPath is relative to the base path and matches where WriteFits put the file.
        stack.ResultPhotos.Add(new Photo { FileName = "L.fit", Filter = "L", LocalPath = Path.Combine("stacks", "results", "L.fit") });
        // _stackId is read before the stack is added, so it relies on Stack setting its Id when
        // constructed.
        _stackId = stack.Id;
        await _host.WithDbAsync(async db => { db.Stacks.Add(stack); return await db.SaveChangesAsync(); });
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        try { Directory.Delete(_base, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Crop_cuts_the_border_and_the_asinh_stretch_lifts_the_sky_and_no_image_is_enlarged()
    {
        // Cropping 4 pixels from each side turns 40 by 30 into 32 by 22. The HD PNG and the
        // thumbnail must also be 32 wide, so neither is scaled beyond the cropped size.
        var run = await ProcessAsync(new ProcessingOptions(Crop: new CropOptions("pixels", 4), Stretch: new StretchOptions("asinh")));
        Assert.True(run.Status == "Completed", run.Error);

        var photo = await _host.WithDbAsync(db => db.ProcessedPhotos.SingleAsync(p => p.Id == run.ProcessedPhotoId));
        Assert.Equal((32, 22), (photo.Width, photo.Height));
        Assert.All(new[] { photo.HdPngPath, photo.ThumbnailPath! }, p => Assert.Equal(32, Image.Identify(Path.Combine(_base, p)).Width));
        using var png = Image.Load<L16>(Path.Combine(_base, photo.FullResPngPath));
        var values = new List<ushort>();
        // Collects every 16-bit grey value, sorts them and takes the middle one as the median. The
        // sky sits near 0.05 × 65535 ≈ 3277, so a median above about 9830 shows that the stretch
        // lifted the background.
        png.ProcessPixelRows(rows => { for (var y = 0; y < rows.Height; y++) foreach (var p in rows.GetRowSpan(y)) values.Add(p.PackedValue); });
        values.Sort();
        Assert.True(values[values.Count / 2] > 3 * Sky * ushort.MaxValue, $"median {values[values.Count / 2]}");
    }

    [Fact]
    public async Task An_rc_astro_step_without_the_tools_fails_the_run_before_any_work()
    {
        // A BlurXTerminator step with no RC-Astro tools installed must fail with the install hint
        // and leave no processed photo.
        var run = await ProcessAsync(new ProcessingOptions(BlurXTerminator: new RcAstroToolOptions()));
        Assert.Equal("Failed", run.Status);
        Assert.Contains("Install the RC-Astro command-line tools", run.Error);
        Assert.Null(run.ProcessedPhotoId);
    }

    [Fact]
    public async Task Colour_calibration_and_highlight_protection_are_written_as_siril_commands_and_sirils_refusal_fails_the_run()
    {
        // The spcc command goes into finish.ssf with the chosen sensor and white reference quoted,
        // followed by the gaia catalogue.
        var spcc = await ProcessAsync(new ProcessingOptions(ColorCalibration: new ColorCalibrationOptions("Sony IMX571", WhiteRef: "Average Spiral Galaxy"), Stretch: new StretchOptions("asinh")));
        Assert.Contains("spcc \"-oscsensor=Sony IMX571\" \"-whiteref=Average Spiral Galaxy\" -catalog=gaia\n", Script(spcc, "finish"));
        // A highlight protection of 1 is combined with the ghs stretch, and the check reads the SP
        // and HP values from the written ght line.
        var ghs = await ProcessAsync(new ProcessingOptions(HighlightProtection: new HighlightProtectionOptions(1), Stretch: new StretchOptions("ghs")));
        // Full protection puts ght's highlight point on its symmetry point.
        var points = System.Text.RegularExpressions.Regex.Match(Script(ghs, "finish"), @"-SP=(\S+) -HP=(\S+)");
        Assert.Equal(points.Groups[1].Value, points.Groups[2].Value);
        // Debian's Siril 1.0.6 knows neither command: its refusal is the run's error.
        Assert.Contains("Unknown command: 'spcc'", spcc.Error);
        Assert.Contains("Unknown command: 'ght'", ghs.Error);
    }

    /// <summary>
    /// Reads the script that a run wrote as processed/&lt;run id&gt;/&lt;name&gt;.ssf under the
    /// base path.
    /// </summary>
    private string Script(ProcessedPhotoRun run, string name) => File.ReadAllText(Path.Combine(_base, "processed", run.Id.ToString(), name + ".ssf"));

    private async Task<ProcessedPhotoRun> ProcessAsync(ProcessingOptions options)
    {
        var service = _host.Services.GetRequiredService<PhotoProcessingService>();
        // The run proceeds in the background. Its row is polled every 100 ms up to 600 times,
        // about a minute, until the status is no longer Running.
        var id = service.StartProcessing(_stackId, new ProcessPhotoFromStackRequest(_stackId, "L", options));
        for (var waited = 0; waited < 600; waited++)
        {
            var run = await _host.WithDbAsync(db => db.ProcessedPhotoRuns.AsNoTracking().SingleAsync(r => r.Id == id));
            if (run.Status != "Running") return run;
            await Task.Delay(100);
        }
        throw new TimeoutException("The processing run did not finish.");
    }

    /// <summary>A 32-bit float FITS: flat sky with a little pattern and one bright star.</summary>
    private static void WriteFits(string path, int width, int height)
    {
        var header = new StringBuilder();
        // Each header card is padded to 80 characters, and the whole header to one 2880-byte
        // block. BITPIX -32 declares big-endian 32-bit floats.
        foreach (var card in new[] { "SIMPLE  =                    T", "BITPIX  =                  -32", "NAXIS   =                    2",
                     $"NAXIS1  = {width,20}", $"NAXIS2  = {height,20}", "END" })
            header.Append(card.PadRight(80));
        // Data is rounded up to whole 2880-byte blocks, so 40 × 30 × 4 = 4800 bytes becomes 5760.
        var data = new byte[(width * height * 4 + 2879) / 2880 * 2880];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // A Gaussian star centred at (20, 15) adds up to 0.8 on top of the sky. A small
                // repeating ripple of 0 to 0.008 comes from (7x + 13y) mod 5.
                var star = Math.Exp(-((x - 20) * (x - 20) + (y - 15) * (y - 15)) / 4.0);
                BinaryPrimitives.WriteSingleBigEndian(data.AsSpan((y * width + x) * 4), (float)(Sky + 0.002 * ((x * 7 + y * 13) % 5) + 0.8 * star));
            }
        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes(header.ToString().PadRight(2880)));
        file.Write(data);
    }
}
