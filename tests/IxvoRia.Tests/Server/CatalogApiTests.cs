/*
 * Drives the running server over HTTP through the shared ServerFixture. Tests seed rows straight
 * into its database, then check the API's answers for telescopes, controllers, sessions, photos,
 * shares, stacks, calibration and tasks. ServerApi holds the helpers: InDbAsync runs a delegate on
 * a scoped DbContext and saves, SeedRigAsync builds a small rig with unique names, and UntilAsync
 * and FinishedTaskAsync poll until background work is done. Tests in the server collection share
 * one fixture and one database, so each adds rows under fresh ids instead of clearing anything.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Tests.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Server;

/// <summary>A telescope with one session holding a light bucket (one frame, not downloaded) and an empty dark bucket.</summary>
public sealed record SeededRig(Guid TelescopeId, Guid SessionId, Guid LightBucketId, Guid DarkBucketId, Guid PhotoId);

internal static class ServerApi
{
    /// <summary>Works on the server's own database in a scope of its own, and saves.</summary>
    public static async Task<T> InDbAsync<T>(this ServerFixture server, Func<IxvoRiaDbContext, T> work)
    {
        // The scope comes from the app's own provider, so the context works on the same database
        // the server uses.
        using var scope = server.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // The delegate runs synchronously and its tracked changes are saved after it returns.
        // ExecuteUpdate calls inside it write at once, before that save.
        var result = work(db);
        await db.SaveChangesAsync();
        return result;
    }

    /// <summary>Rows with fresh names, so tests neither depend on nor disturb what the shared database holds.</summary>
    public static Task<SeededRig> SeedRigAsync(this ServerFixture server, TelescopeController? controller = null) =>
        server.InDbAsync(db =>
        {
            // Ten hex characters from a new GUID keep the name and alias unique within the shared
            // database.
            var tag = Guid.NewGuid().ToString("N")[..10];
            var telescope = new Telescope { Name = $"Test {tag}", Alias = $"test-{tag}", TelescopeController = controller };
            var session = new Session { Telescope = telescope, Status = SessionStatus.Shooting };
            var light = new PhotoBucket { Session = session, PhotoType = PhotoType.Light, ExposureSeconds = 120 };
            var dark = new PhotoBucket { Session = session, PhotoType = PhotoType.Dark, ExposureSeconds = 120 };
            var photo = new Photo { PhotoBucket = light, FileName = $"Light_{tag}.fit", SourcePath = $"/Autorun/Light/Light_{tag}.fit" };
            db.AddRange(telescope, session, light, dark, photo);
            // The ids are read before SaveChangesAsync runs, so they must already be set once the
            // rows are constructed and added.
            return new SeededRig(telescope.Id, session.Id, light.Id, dark.Id, photo.Id);
        });

    /// <summary>A controller at a loopback address of its own, where nothing answers.</summary>
    public static TelescopeController NewController() =>
        new() { Name = $"Box {Guid.NewGuid():N}", Hostname = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}" };

    public static async Task<JsonElement> JsonAsync(this HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>Asks every 200 ms, up to <paramref name="seconds"/>, until the server's background work answers true.</summary>
    public static async Task<bool> UntilAsync(Func<Task<bool>> done, int seconds = 60)
    {
        // Makes seconds × 5 tries at 200 ms each; for example, 60 seconds gives 300 tries. It
        // returns false if done never answers true.
        for (var i = 0; i < seconds * 5; i++)
        {
            if (await done()) return true;
            await Task.Delay(200);
        }
        return false;
    }

    /// <summary>The task once the task runner has finished it.</summary>
    public static async Task<JsonElement> FinishedTaskAsync(this ServerFixture server, Guid taskId)
    {
        JsonElement task = default;
        // Each poll stores the fetched task in the outer variable. If time runs out, the method
        // returns the last response even though it has not finished.
        await UntilAsync(async () => (task = await (await server.Client.GetAsync($"/api/tasks/{taskId}")).JsonAsync())
            .GetProperty("status").GetString() is "Failed" or "Succeeded");
        return task;
    }

    /// <summary>A star-field FITS for the rig's light frame in the server's library; returns its relative path.</summary>
    public static string WriteLightFile(this ServerFixture server, SeededRig rig)
    {
        // Named after the photo id, so each rig has its own file under test-lights.
        var relative = Path.Combine("test-lights", $"{rig.PhotoId}.fit");
        // ToAbsolute maps the relative path into the server's storage, where the stacking code
        // will look for it.
        var absolute = server.App.Services.GetRequiredService<IStoragePathResolver>().ToAbsolute(relative)!;
        Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
        // The FITS bytes come from CoreStackingTests.StarField.
        File.WriteAllBytes(absolute, CoreStackingTests.StarField(0, 0, 1));
        return relative;
    }
}

/// <summary>Telescopes and their controllers, sessions, photos and buckets, stacks, calibration masters and tasks.</summary>
[Collection("server")]
public class CatalogApiTests(ServerFixture server)
{
    private HttpClient Http => server.Client;

    /// <summary>
    /// Each route is formatted with a fresh random id that matches no row.
    /// </summary>
    [Theory]
    [InlineData("/api/telescopes/{0}")]
    [InlineData("/api/telescope-controllers/{0}")]
    [InlineData("/api/sessions/{0}")]
    [InlineData("/api/sessions/{0}/photo-buckets")]
    [InlineData("/api/photos/{0}")]
    [InlineData("/api/photo-buckets/{0}/photos")]
    [InlineData("/api/photo-buckets/{0}/master/thumbnail")]
    [InlineData("/api/stacks/{0}")]
    [InlineData("/api/tasks/{0}")]
    [InlineData("/api/sessions/manual-upload/{0}/status")]
    public async Task An_unknown_id_is_404(string path)
    {
        using var response = await Http.GetAsync(string.Format(path, Guid.NewGuid()));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task A_telescope_controller_is_listed_read_and_deleted_and_without_a_licence_none_is_added()
    {
        // Inserted directly into the database, because creating a controller through the API is
        // refused without a licence, as checked further down.
        var controller = ServerApi.NewController();
        await server.InDbAsync(db => db.Add(controller));

        var list = await (await Http.GetAsync("/api/telescope-controllers")).JsonAsync();
        Assert.Contains(list.EnumerateArray(), c => c.GetProperty("id").GetGuid() == controller.Id);
        var one = await (await Http.GetAsync($"/api/telescope-controllers/{controller.Id}")).JsonAsync();
        Assert.Equal(controller.Hostname, one.GetProperty("hostname").GetString());

        // Delete answers 204, and a read of the same id afterwards answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"/api/telescope-controllers/{controller.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/telescope-controllers/{controller.Id}")).StatusCode);

        // The licensing server refuses, so the telescope limit is 0: adding answers 402 before anything is stored.
        using var create = await Http.PostAsJsonAsync("/api/telescope-controllers",
            new { name = "Never", hostname = "127.0.0.9", type = "Nina" });
        Assert.Equal(HttpStatusCode.PaymentRequired, create.StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await Http.PostAsJsonAsync("/api/telescopes", new { name = "Never" })).StatusCode);
        // A body that is not JSON is refused by model binding.
        using var bad = await Http.PostAsync("/api/telescope-controllers", new StringContent("{", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task A_session_shows_its_buckets_and_frames_and_completes_once()
    {
        var rig = await server.SeedRigAsync();

        var session = await (await Http.GetAsync($"/api/sessions/{rig.SessionId}")).JsonAsync();
        // The session detail and the bucket list both show the light and dark buckets.
        Assert.Equal(2, session.GetProperty("buckets").GetArrayLength());
        Assert.Equal(2, (await (await Http.GetAsync($"/api/sessions/{rig.SessionId}/photo-buckets")).JsonAsync()).GetArrayLength());
        var photos = await (await Http.GetAsync($"/api/photo-buckets/{rig.LightBucketId}/photos")).JsonAsync();
        Assert.Equal(rig.PhotoId, Assert.Single(photos.EnumerateArray()).GetProperty("id").GetGuid());
        // Filtering by photoType=Light includes this rig's light bucket and leaves out its dark
        // one.
        var lights = await (await Http.GetAsync("/api/photo-buckets?photoType=Light")).JsonAsync();
        Assert.Contains(lights.EnumerateArray(), b => b.GetProperty("id").GetGuid() == rig.LightBucketId);
        Assert.DoesNotContain(lights.EnumerateArray(), b => b.GetProperty("id").GetGuid() == rig.DarkBucketId);

        // A frame not yet downloaded has no file to hand out.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync($"/api/photos/{rig.PhotoId}/download")).StatusCode);

        // The first complete returns the session with status Completed. A second complete answers
        // 400, and resume then answers 200.
        using var completed = await Http.PostAsJsonAsync($"/api/sessions/{rig.SessionId}/complete", new { notes = "clouds" });
        Assert.Equal("Completed", (await completed.JsonAsync()).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync($"/api/sessions/{rig.SessionId}/complete", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync($"/api/sessions/{rig.SessionId}/resume", null)).StatusCode);
    }

    [Fact]
    public async Task A_default_dark_bucket_emptied_by_a_new_frame_temperature_gives_way_to_the_frames_new_bucket()
    {
        var rig = await server.SeedRigAsync();
        // A dark frame in the dark bucket, which the light bucket is then made to use as its
        // default dark.
        var dark = new Photo { PhotoBucketId = rig.DarkBucketId, FileName = $"Dark_{rig.PhotoId}.fit", SourcePath = $"/Autorun/Dark/Dark_{rig.PhotoId}.fit" };
        await server.InDbAsync(db =>
        {
            db.Add(dark);
            // ExecuteUpdate writes straight to the database, outside the change tracker, before
            // InDbAsync saves the new photo.
            return db.PhotoBuckets.Where(b => b.Id == rig.LightBucketId).ExecuteUpdate(u => u.SetProperty(b => b.DefaultDarkBucketId, rig.DarkBucketId));
        });

        // Setting the frame's temperature moves it out of the dark bucket, leaving that bucket
        // empty.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.PutAsJsonAsync($"/api/photos/{dark.Id}/temperature", new { temperature = -10 })).StatusCode);
        var (darkBucketId, defaultDarkId) = await server.InDbAsync(db =>
            (db.Photos.Find(dark.Id)!.PhotoBucketId, db.PhotoBuckets.Find(rig.LightBucketId)!.DefaultDarkBucketId));
        // The frame now sits in a different bucket, and the light bucket's default dark has moved
        // to that new bucket.
        Assert.NotEqual(rig.DarkBucketId, darkBucketId);
        Assert.Equal(darkBucketId, defaultDarkId);
    }

    [Fact]
    public async Task A_photo_is_shared_by_a_public_link_until_the_share_is_removed()
    {
        var rig = await server.SeedRigAsync();
        var share = $"/api/photos/{rig.PhotoId}/share";

        // A share with a three-day duration answers 201 with a token. Sharing the same photo again
        // answers 409.
        using var created = await Http.PostAsJsonAsync(share, new { durationDays = 3 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var token = (await created.JsonAsync()).GetProperty("token").GetString();
        Assert.Equal(HttpStatusCode.Conflict, (await Http.PostAsJsonAsync(share, new { })).StatusCode);
        var info = await (await Http.GetAsync($"/api/shares/{token}/info")).JsonAsync();
        // No password was given, so the share does not ask for one.
        Assert.False(info.GetProperty("requiresPassword").GetBoolean());

        // Once the share is removed, its token is no longer known.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync(share)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/shares/{token}/info")).StatusCode);
    }

    [Fact]
    public async Task The_share_page_carries_the_shared_photos_title()
    {
        var rig = await server.SeedRigAsync();
        using var created = await Http.PostAsJsonAsync($"/api/photos/{rig.PhotoId}/share", new { });
        // /share/ is the page route rather than the API, and its HTML must carry the photo's file
        // name as the og:title meta tag.
        var page = await Http.GetStringAsync($"/share/{(await created.JsonAsync()).GetProperty("token").GetString()}");
        var name = await server.InDbAsync(db => db.Photos.Find(rig.PhotoId)!.FileName);
        Assert.Contains($"<meta property=\"og:title\" content=\"{name}\">", page);
    }

    [Fact]
    public async Task A_stack_share_downloads_all_its_results_in_one_zip()
    {
        // A result file in the temp folder, used as both SourcePath and LocalPath of the stack's
        // photo.
        var file = Path.Combine(Path.GetTempPath(), $"ixvoria-result-{Guid.NewGuid():N}.fits");
        await File.WriteAllTextAsync(file, "stacked");
        var stack = new Stack { Name = $"Stack {Guid.NewGuid():N}" };
        // Adding the photo also adds the new stack through its navigation property.
        await server.InDbAsync(db => db.Add(new Photo { Stack = stack, FileName = "result_L.fits", SourcePath = file, LocalPath = file, DownloadStatus = DownloadStatus.Downloaded }));

        using var created = await Http.PostAsJsonAsync($"/api/stacks/{stack.Id}/share", new { });
        var zip = await Http.GetByteArrayAsync($"/api/stack-shares/{(await created.JsonAsync()).GetProperty("token").GetString()}/download-all");
        // The file can be deleted here because the zip bytes are already in memory.
        File.Delete(file);
        // The archive holds exactly one entry, named after the photo, with the file's text.
        var entry = Assert.Single(new ZipArchive(new MemoryStream(zip)).Entries);
        Assert.Equal("result_L.fits", entry.FullName);
        Assert.Equal("stacked", new StreamReader(entry.Open()).ReadToEnd());
    }

    [Fact]
    public async Task The_calibration_listing_shows_a_bias_session_under_bias_only()
    {
        // A bias bucket in a session of its own with nothing else in it.
        var bias = new PhotoBucket { Session = new Session(), PhotoType = PhotoType.Bias };
        await server.InDbAsync(db => db.Add(bias));

        var listing = await (await Http.GetAsync("/api/calibration")).JsonAsync();
        // The session is listed once under bias with its one bucket, and does not appear under
        // dark.
        var listed = Assert.Single(listing.GetProperty("bias").EnumerateArray(), s => s.GetProperty("id").GetGuid() == bias.SessionId);
        Assert.Equal(bias.Id, Assert.Single(listed.GetProperty("buckets").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.DoesNotContain(listing.GetProperty("dark").EnumerateArray(), s => s.GetProperty("id").GetGuid() == bias.SessionId);
    }

    [Fact]
    public async Task A_stack_is_made_of_light_buckets_only_and_can_be_deleted()
    {
        var rig = await server.SeedRigAsync();

        // An empty bucket list and a list holding only a dark bucket are both refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/stacks", new { name = "x", lightBucketIds = Array.Empty<Guid>() })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/stacks", new { name = "x", lightBucketIds = new[] { rig.DarkBucketId } })).StatusCode);

        var name = $"Stack {Guid.NewGuid():N}";
        // A stack with one light bucket answers 201, and its id reads back by id and in the list.
        using var created = await Http.PostAsJsonAsync("/api/stacks", new { name, lightBucketIds = new[] { rig.LightBucketId } });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.JsonAsync()).GetProperty("id").GetGuid();

        var stack = await (await Http.GetAsync($"/api/stacks/{id}")).JsonAsync();
        Assert.Equal(name, stack.GetProperty("name").GetString());
        Assert.Contains((await (await Http.GetAsync("/api/stacks")).JsonAsync()).EnumerateArray(), s => s.GetProperty("id").GetGuid() == id);

        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"/api/stacks/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/stacks/{id}")).StatusCode);
    }

    [Fact]
    public async Task Calibration_downloads_and_master_generation_run_as_tasks_that_report_their_failure()
    {
        var rig = await server.SeedRigAsync();
        // The photo type is appended per request, so each value can be tried on the same session.
        var calibration = $"/api/calibration/sessions/{rig.SessionId}/queue-download?photoType=";

        // For this session, Light answers 400, flat answers 404, and dark answers with zero queued
        // because the dark bucket holds no frame.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync(calibration + "Light", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync(calibration + "flat", null)).StatusCode);
        Assert.Equal(0, (await (await Http.PostAsync(calibration + "dark", null)).JsonAsync()).GetProperty("queued").GetInt32());

        // Generating a master from the light bucket answers 400. The dark bucket is accepted with
        // 202 and a task id, and the work runs in the background.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync($"/api/photo-buckets/{rig.LightBucketId}/generate-master", null)).StatusCode);
        using var started = await Http.PostAsync($"/api/photo-buckets/{rig.DarkBucketId}/generate-master", null);
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var taskId = (await started.JsonAsync()).GetProperty("taskId").GetGuid();

        // The dark bucket holds no downloaded frame: the task runner runs the task and it fails, saying why.
        var task = await server.FinishedTaskAsync(taskId);
        Assert.Equal("Failed", task.GetProperty("status").GetString());
        Assert.Contains("no approved, downloaded frames", task.GetProperty("errorMessage").GetString());
        Assert.Contains((await (await Http.GetAsync("/api/tasks?status=recent")).JsonAsync()).EnumerateArray(),
            t => t.GetProperty("id").GetGuid() == taskId);

        // The finished task cannot be cancelled and answers 409, but it can be deleted, after
        // which it reads as 404.
        Assert.Equal(HttpStatusCode.Conflict, (await Http.PostAsync($"/api/tasks/{taskId}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"/api/tasks/{taskId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/tasks/{taskId}")).StatusCode);
    }

    [Fact]
    public async Task After_a_stack_run_its_log_and_its_combined_script_are_served()
    {
        var rig = await server.SeedRigAsync();
        // Writes a FITS file for the light frame and marks the photo downloaded, so the stack has
        // one frame to process.
        var light = server.WriteLightFile(rig);
        await server.InDbAsync(db => db.Photos.Where(p => p.Id == rig.PhotoId)
            .ExecuteUpdate(u => u.SetProperty(p => p.LocalPath, light).SetProperty(p => p.DownloadStatus, DownloadStatus.Downloaded)));
        using var created = await Http.PostAsJsonAsync("/api/stacks", new { name = $"Stack {Guid.NewGuid():N}", lightBucketIds = new[] { rig.LightBucketId } });
        var id = (await created.JsonAsync()).GetProperty("id").GetGuid();
        using var started = await Http.PostAsJsonAsync($"/api/stacks/{id}/process", new ProcessStackRequest("rej", 3, 3, "addscale"));
        // Waits until the processing task ends, whatever its outcome, before reading the log and
        // the script.
        await server.FinishedTaskAsync((await started.JsonAsync()).GetProperty("taskId").GetGuid());

        var log = await (await Http.GetAsync($"/api/stacks/{id}/log")).JsonAsync();
        Assert.Contains(log.GetProperty("entries").EnumerateArray(), e => e.GetProperty("line").GetString()!.Contains("calibrate"));
        var script = await Http.GetStringAsync($"/api/stacks/{id}/download-script");
        Assert.Contains("combined phase 1 (calibration) + phase 2 (stack)", script);
        Assert.Contains("calibrate light_", script);
    }

    [Fact]
    public async Task A_downloaded_light_frame_queues_one_live_stack_of_its_bucket()
    {
        var rig = await server.SeedRigAsync();
        var light = server.WriteLightFile(rig);
        // Before any live stack has run for this telescope, the endpoint answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.GetAsync($"/api/telescopes/{rig.TelescopeId}/live-stack")).StatusCode);
        // Finds live-stack tasks by their type and by a correlation id built from the light
        // bucket's id.
        Task<List<Guid>> LiveStackTasks() => server.InDbAsync(db => db.WorkTasks
            .Where(t => t.Type == LiveStackTaskHandler.TaskType && t.CorrelationId == $"livestack:{rig.LightBucketId}").Select(t => t.Id).ToList());

        using (var scope = server.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            var photo = await db.Photos.Include(p => p.PhotoBucket).SingleAsync(p => p.Id == rig.PhotoId);
            var absolute = server.App.Services.GetRequiredService<IStoragePathResolver>().ToAbsolute(light)!;
            // Marks the frame downloaded through FileDownloadService, after which the test expects
            // exactly one live-stack task for the bucket.
            await server.App.Services.GetRequiredService<FileDownloadService>().MarkDownloadedAsync(db, photo, absolute, light, new FileInfo(absolute).Length, default);
        }
        var task = await server.FinishedTaskAsync(Assert.Single(await LiveStackTasks()));

        var status = await (await Http.GetAsync($"/api/telescopes/{rig.TelescopeId}/live-stack")).JsonAsync();
        // Whatever the task's outcome, the live-stack status now names the light bucket.
        Assert.Equal(rig.LightBucketId, status.GetProperty("bucketId").GetGuid());
        // Debian's Siril 1.0.6 has no autostretch; from 1.2 on the pass renders the bucket's preview.
        if (task.GetProperty("status").GetString() == "Failed")
            Assert.Contains("Unknown command: 'autostretch'", task.GetProperty("errorMessage").GetString());
        else
            Assert.Equal((1, true), (status.GetProperty("photoCount").GetInt32(), status.GetProperty("previewAvailable").GetBoolean()));

        // Two frames at once once that pass has ended: one more task, none for the frame that finds it queued.
        var notifier = server.App.Services.GetRequiredService<ILiveStackNotifier>();
        // Two notifications at once: one adds a task and the other finds it already queued, so the
        // count goes from one to exactly two.
        await Task.WhenAll(notifier.LightFrameDownloadedAsync(rig.LightBucketId), notifier.LightFrameDownloadedAsync(rig.LightBucketId));
        Assert.Equal(2, (await LiveStackTasks()).Count);
    }
}
