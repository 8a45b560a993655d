/*
 * Runs StackProcessingTaskHandler directly, without the task runner, against a migrated SQLite
 * file and Siril's command-line tool. Services registers the stacking services over a temporary
 * directory. Seed stores a telescope, session, light bucket, photos and a stack, and can write
 * matching star-field FITS files. RunHandler serializes a stacking job for the stack into a
 * WorkTask and executes it in its own scope. The tests then read the stack row, the processing log
 * and the result file to check for success, for Siril's refusal before version 1.2, or for failure
 * when the light files are missing.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Services;

/// <summary>
/// The stacking job as the task runner runs it: StackProcessingTaskHandler → SirilProcessingService
/// → siril-cli, on synthetic star fields in a freshly migrated database.
/// </summary>
public sealed class CoreStackingTests : IDisposable
{
    /// <summary>
    /// Frame size in pixels for every synthetic light and for the expected result.
    /// </summary>
    private const int W = 200, H = 160;
    private readonly string _dir = Directory.CreateTempSubdirectory("ixvoria-stack-").FullName;

    // The scripts are written for Siril 1.2 and later (calibrate, register -2pass, seqapplyreg), as the
    // provisioner pins 1.4.4. Debian 12 serves siril 1.0.6, which knows no `calibrate`: there the real run
    // must end Failed with Siril's refusal in the stack's log; from 1.2 on it must stack.
    [Fact]
    public async Task A_stack_of_light_frames_is_stacked_by_siril_into_one_frame_sized_result()
    {
        var version = SirilVersion();
        // The test fails, rather than passing quietly, when siril-cli is missing.
        Assert.True(version is not null, "siril-cli is not on PATH: install Debian's siril package (apt-get install siril), as .ci/run does.");
        await using var sp = Services();
        var stackId = Seed(sp, frames: 4, writeFiles: true);

        // Exceptions are captured instead of thrown, because an old Siril is expected to make the
        // handler throw.
        var run = await Record.ExceptionAsync(() => RunHandler(sp, stackId));

        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var stack = await db.Stacks.SingleAsync(s => s.Id == stackId);
        // The log is read through the service's own loader, which is given the stack's stored log
        // and the data root.
        var log = SirilProcessingService.LoadProcessingLog(stackId, stack.ProcessingLog, Path.Combine(_dir, "data"));
        if (version < new Version(1, 2))
        {
            Assert.Equal("Failed", stack.ProcessingStatus);
            // On refusal, the handler's exception and the stored ProcessingError carry the same
            // message, and no stage is left set.
            Assert.Equal(stack.ProcessingError, run?.Message);
            Assert.Contains("Unknown command: 'calibrate'", log);
            Assert.Contains("Unknown command: 'calibrate'", stack.ProcessingError);
            Assert.Null(stack.ProcessingStage);
            return;
        }
        Assert.True(run is null, run?.Message + "\n" + log);
        Assert.Equal("Completed", stack.ProcessingStatus);
        var result = Path.Combine(_dir, "data", stack.ResultPath!);
        Assert.True(File.Exists(result), result);
        // The result must have the size of the frames, and exactly one Photo with filter L must be
        // recorded for the stack.
        Assert.Equal((W, H), FitsSize(result));
        Assert.Equal("L", (await db.Photos.SingleAsync(p => p.StackId == stackId)).Filter);
    }

    [Fact]
    public async Task A_stack_whose_light_files_are_missing_fails_the_task_and_the_stack()
    {
        await using var sp = Services();
        // No files are written, so the photos are marked Downloaded but are absent on disk.
        var stackId = Seed(sp, frames: 2, writeFiles: false);

        // The handler must throw InvalidOperationException, and the stack must be marked Failed
        // with the same message and no result path.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => RunHandler(sp, stackId));

        using var scope = sp.CreateScope();
        var stack = await scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>().Stacks.SingleAsync(s => s.Id == stackId);
        Assert.Equal("Failed", stack.ProcessingStatus);
        Assert.Equal(stack.ProcessingError, ex.Message);
        Assert.Null(stack.ResultPath);
    }

    /// <summary>The stacking services as HostBootstrap registers them, on a migrated SQLite file.</summary>
    private ServiceProvider Services()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSignalR();
        // Data lands under the temporary directory, and Siril runs get five minutes.
        services.Configure<AppSettings>(o => { o.DownloadBasePath = Path.Combine(_dir, "data"); o.SirilTimeoutMinutes = 5; });
        services.AddDbContext<IxvoRiaDbContext>(o => o
            .UseSqlite($"Data Source={Path.Combine(_dir, "ixvoria.db")};Pooling=False")
            .AddInterceptors(new SqliteWalInterceptor()));
        services.AddSingleton<ToolProvisioner>();
        services.AddSingleton<GaiaCatalogProvisioner>();
        services.AddSingleton<IStoragePathResolver, StoragePathResolver>();
        services.AddSingleton<MasterGenerationService>();
        services.AddSingleton<SirilProcessingService>();
        // Any attempt to enqueue a download throws, so a stack that needed files fetched would
        // fail loudly.
        services.AddSingleton<IFileDownloadService, NoDownloads>();
        services.AddScoped<StackProcessingTaskHandler>();
        var sp = services.BuildServiceProvider();
        using var scope = sp.CreateScope();
        // Migrate applies the migrations themselves instead of creating the schema from the model.
        scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>().Database.Migrate();
        return sp;
    }

    /// <summary>A telescope, session and light bucket with downloaded photos, and a stack of the bucket.</summary>
    private Guid Seed(ServiceProvider sp, int frames, bool writeFiles)
    {
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var session = new Session { Telescope = new Telescope { Name = "Redcat 51", Alias = "redcat" }, Status = SessionStatus.Completed };
        var bucket = new PhotoBucket { Session = session, PhotoType = PhotoType.Light, ExposureSeconds = 60, Filter = "L" };
        // The light directory and each stored LocalPath name the same place, redcat/Light under
        // the data root.
        var lightDir = Directory.CreateDirectory(Path.Combine(_dir, "data", "redcat", "Light")).FullName;
        for (int i = 0; i < frames; i++)
        {
            var name = $"Light_M31_60s_{i:D4}.fit";
            // Frame i is shifted by 1.5·i pixels in x and by -i in y, and each frame has its own
            // noise seed, so registration has real offsets to find. CapturedAt grows by a minute
            // per frame.
            if (writeFiles) File.WriteAllBytes(Path.Combine(lightDir, name), StarField(dx: i * 1.5, dy: -i, seed: i));
            db.Photos.Add(new Photo
            {
                PhotoBucket = bucket, FileName = name, SourcePath = "/Light/" + name, LocalPath = $"redcat/Light/{name}",
                DownloadStatus = DownloadStatus.Downloaded, CapturedAt = DateTimeOffset.UtcNow.AddMinutes(i),
            });
        }
        var stack = new Stack { Name = "M31" };
        stack.LightEntries.Add(new StackLightEntry { LightBucket = bucket });
        db.Stacks.Add(stack);
        db.SaveChanges();
        return stack.Id;
    }

    private static async Task RunHandler(ServiceProvider sp, Guid stackId)
    {
        using var scope = sp.CreateScope();
        var task = new WorkTask
        {
            Type = StackProcessingTaskHandler.TaskType, Title = "Stack — M31",
            PayloadJson = JsonSerializer.Serialize(new StackProcessingJob(stackId, new ProcessStackRequest("rej", 3, 3, "addscale"))),
        };
        // TaskContext gets the root scope factory and hub context, and the handler is resolved
        // from a scope because it is registered as scoped.
        var context = new TaskContext(sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<IHubContext<IxvoRiaHub>>(), task);
        await scope.ServiceProvider.GetRequiredService<StackProcessingTaskHandler>().ExecuteAsync(context, CancellationToken.None);
    }

    /// <summary>A 16-bit FITS frame of Gaussian stars on a noisy sky, shifted by (dx, dy).</summary>
    internal static byte[] StarField(double dx, double dy, int seed)
    {
        // Star positions and peaks come from a fixed seed, so every frame has the same stars; only
        // the noise seed varies per frame.
        var stars = new Random(42);
        var noise = new Random(seed);
        var px = new double[W * H];
        // Sky of 1000 plus up to 40 of uniform noise.
        for (int i = 0; i < px.Length; i++) px[i] = 1000 + noise.NextDouble() * 40;
        for (int s = 0; s < 40; s++)
        {
            // Unshifted centres stay at least 10 pixels from the edges. Each star is drawn over a
            // 13 by 13 box as a Gaussian with sigma 1.6 and a peak from 4000 to 24000, clipped at
            // the frame edge.
            double cx = 10 + stars.NextDouble() * (W - 20) + dx, cy = 10 + stars.NextDouble() * (H - 20) + dy;
            double peak = 4000 + stars.NextDouble() * 20000;
            for (int y = (int)cy - 6; y <= (int)cy + 6; y++)
                for (int x = (int)cx - 6; x <= (int)cx + 6; x++)
                    if (x >= 0 && y >= 0 && x < W && y < H)
                        px[y * W + x] += peak * Math.Exp(-((x - cx) * (x - cx) + (y - cy) * (y - cy)) / (2 * 1.6 * 1.6));
        }
        var header = new StringBuilder();
        // BITPIX 16 stores signed shorts, and BZERO 32768 maps them back to 0..65535. Each value
        // is therefore clamped at 65535 and shifted down by 32768 before it is written.
        foreach (var card in new[] { "SIMPLE  =                    T", "BITPIX  =                   16", "NAXIS   =                    2",
                     $"NAXIS1  = {W,20}", $"NAXIS2  = {H,20}", "BZERO   =                32768", "BSCALE  =                    1", "END" })
            header.Append(card.PadRight(80));
        var head = Encoding.ASCII.GetBytes(header.ToString().PadRight(2880));
        // 200 × 160 × 2 = 64000 bytes, rounded up to 23 blocks of 2880, giving 66240.
        var data = new byte[(px.Length * 2 + 2879) / 2880 * 2880];
        for (int i = 0; i < px.Length; i++)
            BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(i * 2), (short)(Math.Min(65535, px[i]) - 32768));
        return [.. head, .. data];
    }

    private static (int, int) FitsSize(string path)
    {
        // Reads only the first 2880-byte block as 36 cards of 80 characters. Card parses the
        // integer after the = sign and before any / comment.
        var text = Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 2880);
        int Card(string key) => int.Parse(Enumerable.Range(0, 36).Select(i => text.Substring(i * 80, 80))
            .First(c => c.StartsWith(key.PadRight(8) + "=")).Substring(10).Split('/')[0].Trim());
        return (Card("NAXIS1"), Card("NAXIS2"));
    }

    /// <summary>The version siril-cli reports ("siril 1.0.6"); null when it is not on PATH.</summary>
    private static Version? SirilVersion()
    {
        // Looks for siril-cli in each PATH directory before starting it, so a missing tool gives
        // null instead of a start failure.
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(d => File.Exists(Path.Combine(d, "siril-cli"))))
            return null;
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("siril-cli", "--version") { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Takes the first x.y.z in the output. Output with none gives 0.0, which counts as older
        // than 1.2.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"(\d+)\.(\d+)\.(\d+)");
        return m.Success ? new Version(m.Value) : new Version(0, 0);
    }

    /// <summary>The stack uses no calibration buckets, so nothing is queued for download.</summary>
    private sealed class NoDownloads : IFileDownloadService
    {
        public void Enqueue(Guid photoId) => throw new InvalidOperationException("No download expected.");
        public bool RelocatePhotoFile(Photo photo) => false;
    }

    public void Dispose()
    {
        // A deletion that fails with an IOException is ignored, so cleanup problems never fail a
        // test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
