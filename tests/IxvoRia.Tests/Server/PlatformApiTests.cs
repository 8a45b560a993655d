/*
 * Drives the running server end to end over HTTP through the shared fixture's client, and in a few
 * places by building a controller directly on the fixture's services. Tests seed rows through
 * InDbAsync or SeedRigAsync, then poll with ServerApi.UntilAsync where work runs in the
 * background, such as frame analysis, ingest and reindexing. StarFieldFits builds the FITS frames
 * that analysis and ingest read. TusCreate builds the tus creation request for a reserved upload,
 * and MultipartUploadAsync calls the multipart upload action with a task queue the test chooses.
 * Some tests put back settings or delete files and rows they add, since the server and its
 * database outlive each test.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Controllers;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Stubs.LicensingServer;
using IxvoRia.Tests.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IxvoRia.Tests.Server;

/// <summary>Settings and auth, licence and updates, remote access, sky survey, workshop and collimation, uploads.</summary>
[Collection("server")]
public class PlatformApiTests(ServerFixture server)
{
    /// <summary>
    /// Every request goes through the fixture's client, so all tests in the "server" collection
    /// share one server, one database and its settings.
    /// </summary>
    private HttpClient Http => server.Client;

    [Fact]
    public async Task Settings_are_saved_and_read_back_and_a_new_install_has_no_password()
    {
        // A fresh install reports no password; auth status then shows auth disabled, with every
        // caller counted as authenticated.
        var before = await (await Http.GetAsync("/api/settings")).JsonAsync();
        Assert.False(before.GetProperty("isPasswordProtected").GetBoolean());
        var auth = await (await Http.GetAsync("/api/auth/status")).JsonAsync();
        Assert.False(auth.GetProperty("enabled").GetBoolean());
        Assert.True(auth.GetProperty("authenticated").GetBoolean());
        // Logging in is refused with 400 while no password is set.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/auth/login", new { password = "x" })).StatusCode);

        // A value unique to this run, so reading it back proves this write and not a leftover from
        // an earlier one.
        var mode = $"mode-{Guid.NewGuid():N}";
        Assert.Equal(HttpStatusCode.OK, (await Http.PutAsJsonAsync("/api/settings", new { themeMode = mode })).StatusCode);
        Assert.Equal(mode, (await (await Http.GetAsync("/api/settings")).JsonAsync()).GetProperty("themeMode").GetString());
        // An empty value clears the field again.
        await Http.PutAsJsonAsync("/api/settings", new { themeMode = before.GetProperty("themeMode").GetString() ?? "" });
    }

    [Fact]
    public async Task Without_a_licensing_server_no_licence_activates_and_no_update_applies()
    {
        // With no licensing server the status is invalid and allows zero telescopes.
        var status = await (await Http.GetAsync("/api/license/status")).JsonAsync();
        Assert.False(status.GetProperty("isValid").GetBoolean());
        Assert.Equal(0, status.GetProperty("telescopeLimit").GetInt32());

        // A key of only whitespace counts as missing and gets the required-key message.
        using var blank = await Http.PostAsJsonAsync("/api/license/activate", new { key = " " });
        Assert.Equal("License key is required.", (await blank.JsonAsync()).GetProperty("error").GetString());
        // A non-blank key is still refused with 400, and the status stays invalid afterwards.
        using var refused = await Http.PostAsJsonAsync("/api/license/activate", new { key = "ABCD-EFGH" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.False((await (await Http.GetAsync("/api/license/status")).JsonAsync()).GetProperty("isValid").GetBoolean());
        // A trial request answers 503 here.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Http.PostAsJsonAsync("/api/license/request-trial", new { email = "a@b.c" })).StatusCode);

        var update = await (await Http.GetAsync("/api/updates/status")).JsonAsync();
        Assert.False(update.GetProperty("updateAvailable").GetBoolean());
        // No update is found, so the latest version equals the current one, and applying answers
        // 400.
        Assert.Equal(update.GetProperty("currentVersion").GetString(), update.GetProperty("latestVersion").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync("/api/updates/apply", null)).StatusCode);
    }

    [Fact]
    public async Task Activation_refused_by_the_licensing_server_answers_its_reason()
    {
        // Port 0 lets the system choose a free port; stub.Urls gives the address actually bound.
        await using var stub = LicensingServerStandIn.Start("http://127.0.0.1:0");
        var settings = server.App.Services.GetRequiredService<IOptions<AppSettings>>().Value;
        var before = settings.LicensingServerUrl;
        settings.LicensingServerUrl = stub.Urls.First();
        try
        {
            using var refused = await Http.PostAsJsonAsync("/api/license/activate", new { key = "ABCD-EFGH" });
            Assert.Equal(LicensingServerStandIn.Reason, (await refused.JsonAsync()).GetProperty("error").GetString());
        }
        finally { settings.LicensingServerUrl = before; }
    }

    [Fact]
    public async Task Remote_access_reports_its_providers_and_sets_a_controllers_routing()
    {
        var config = await (await Http.GetAsync("/api/remote-access")).JsonAsync();
        // The provider list is checked in full and in order.
        Assert.Equal(["netbird", "tailscale"], config.GetProperty("providers").EnumerateArray().Select(p => p.GetString()));
        // Only the chosen provider's part is needed in the body.
        using var unsupported = await Http.PutAsJsonAsync("/api/remote-access", new { provider = "ZeroTier" });
        // The unsupported provider name comes back lower-cased in the error.
        Assert.Equal("Unsupported provider 'zerotier'.", (await unsupported.JsonAsync()).GetProperty("error").GetString());

        // A controller row is added so the per-controller routing switch has something to set.
        var controller = ServerApi.NewController();
        await server.InDbAsync(db => db.Add(controller));
        // An id with no controller answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PutAsJsonAsync($"/api/remote-access/telescopes/{Guid.NewGuid()}", new { enabled = false })).StatusCode);
        using var set = await Http.PutAsJsonAsync($"/api/remote-access/telescopes/{controller.Id}", new { enabled = false });
        Assert.False((await set.JsonAsync()).GetProperty("remoteAccessEnabled").GetBoolean());
        // Single both finds the controller in the list and proves it appears just once.
        var listed = (await (await Http.GetAsync("/api/remote-access/telescopes")).JsonAsync()).EnumerateArray()
            .Single(c => c.GetProperty("id").GetGuid() == controller.Id);
        Assert.False(listed.GetProperty("remoteAccessEnabled").GetBoolean());
        // The controller is deleted again so later tests that list controllers do not see it.
        await Http.DeleteAsync($"/api/telescope-controllers/{controller.Id}");
    }

    [Theory]
    [InlineData("/api/sky-survey/hips/Norder3/Allsky.jpg")]            // allowed, but the survey server refuses
    [InlineData("/api/sky-survey/hips/Norder3/Dir0/Npix1.fits")]       // not an asset the survey serves
    [InlineData("/api/sky-survey/hips-range/0/99/properties")]         // order range beyond the survey's
    [InlineData("/api/sky-survey/image")]
    [InlineData("/api/sky-survey/objects/M31")]
    public async Task Sky_survey_assets_it_cannot_serve_are_404(string path)
    {
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(path)).StatusCode);
    }

    [Fact]
    public async Task Sky_survey_status_has_nothing_cached_while_the_survey_server_refuses()
    {
        var status = await (await Http.GetAsync("/api/sky-survey/status")).JsonAsync();
        // While the survey server refuses, nothing is available and no image URL is given, but the
        // hips path is still reported.
        Assert.False(status.GetProperty("available").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("imageUrl").ValueKind);
        Assert.Equal("/api/sky-survey/hips", status.GetProperty("hipsUrl").GetString());
    }

    [Fact]
    public async Task Workshop_analyses_a_frame_and_refuses_a_rig_that_cannot_shoot_or_collimate()
    {
        var rig = await server.SeedRigAsync();
        // A unique name in the temp folder keeps runs from reading each other's frame.
        var file = Path.Combine(Path.GetTempPath(), $"ixvoria-workshop-{Guid.NewGuid():N}.fits");
        await File.WriteAllBytesAsync(file, StarFieldFits(200, 150));
        // The photo's source and local paths both point at the temp file, in the rig's light
        // bucket.
        var photo = new Photo { PhotoBucketId = rig.LightBucketId, FileName = "field.fits", SourcePath = file, LocalPath = file };
        await server.InDbAsync(db => db.Add(photo));

        using var started = await Http.PostAsJsonAsync("/api/workshop/analyze", new { photoId = photo.Id });
        var jobId = (await started.JsonAsync()).GetProperty("jobId").GetString();
        JsonElement job = default;
        // Analysis runs as a background job, polled until its status leaves "running".
        // UntilAsync's result is not checked here, because the "done" assertion below also fails
        // if polling gives up.
        await ServerApi.UntilAsync(async () =>
            (job = await (await Http.GetAsync($"/api/workshop/jobs/{jobId}")).JsonAsync()).GetProperty("status").GetString() != "running", 35);
        // The frame is removed once the job has stopped running.
        File.Delete(file);
        Assert.Equal("done", job.GetProperty("status").GetString());
        var result = job.GetProperty("result");
        // StarFieldFits(200, 150) places 5 rows of stars (y 20.3 to 120.3) by 7 columns (x 20.6 to
        // 170.6), so 35 are expected.
        Assert.Equal(35, result.GetProperty("starsDetected").GetInt32());
        // One chip of the result gives the frame size as width×height.
        Assert.Contains("200×150", result.GetProperty("frameChips").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("/api/workshop/jobs/none")).StatusCode);
        // The rig's seeded photo is refused with 404, as is the unknown job id above.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsJsonAsync("/api/workshop/analyze", new { photoId = rig.PhotoId })).StatusCode);

        // A telescope with no controller: no live shot, no tilt check, no collimation.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsJsonAsync("/api/workshop/shoot", new { telescopeId = Guid.NewGuid() })).StatusCode);
        // A known telescope without a controller is a bad request, unlike an unknown telescope,
        // which is not found.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/workshop/shoot", new { telescopeId = rig.TelescopeId })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync($"/api/workshop/tilt-check/{rig.TelescopeId}/start", null)).StatusCode);
        var collimation = $"/api/telescopes/{rig.TelescopeId}/collimation";
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync($"/api/telescopes/{Guid.NewGuid()}/collimation/start", null)).StatusCode);
        using var unsupported = await Http.PostAsync($"{collimation}/start", null);
        Assert.Equal("This telescope's controller does not support collimation.", (await unsupported.JsonAsync()).GetProperty("message").GetString());
        // With no collimation session, reading it gives 204 and a recheck answers 409.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.GetAsync(collimation)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Http.PostAsync($"{collimation}/recheck", null)).StatusCode);
    }

    /// <summary>A 16-bit FITS frame: round Gaussian stars every 25 px on a noisy sky of 1000.</summary>
    private static byte[] StarFieldFits(int w, int h, params string[] cards)
    {
        // The header is a run of 80-character cards ending with END, as FITS requires; the
        // caller's extra cards go before END.
        var header = new StringBuilder();
        // {w,20} right-aligns the size in a 20-character field, so like the other values it ends
        // in column 30 of its card.
        foreach (var card in new[] { "SIMPLE  =                    T", "BITPIX  =                   16", "NAXIS   =                    2",
                     $"NAXIS1  = {w,20}", $"NAXIS2  = {h,20}", "EXPTIME =                   60" }.Concat(cards).Append("END"))
            header.Append(card.PadRight(80));
        // Header and data are each padded to whole 2880-byte FITS blocks: seven cards take 560
        // bytes and pad to 2880, and a 200×150 frame's 60000 data bytes pad to 21 blocks, 60480
        // bytes.
        var head = Encoding.ASCII.GetBytes(header.ToString().PadRight((header.Length + 2879) / 2880 * 2880));
        var data = new byte[(w * h * 2 + 2879) / 2880 * 2880];
        // A fixed seed gives the same noise, and so the same analysis result, on every run.
        var rnd = new Random(1);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // A sky of 1000 plus Box–Muller Gaussian noise with a standard deviation of 5; 1 -
                // NextDouble lies in (0, 1], so the logarithm never sees zero.
                double v = 1000 + 5 * Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
                // Stars sit on a 25-pixel grid set off by a fraction of a pixel and kept at least
                // 20 pixels from each edge; for a 20×20 frame the loops never run and the frame
                // holds noise only.
                for (double cy = 20.3; cy < h - 20; cy += 25)
                    for (double cx = 20.6; cx < w - 20; cx += 25)
                        v += 3000 * Math.Exp(-((x - cx) * (x - cx) + (y - cy) * (y - cy)) / 8);
                // Pixels are written row by row as big-endian 16-bit integers, as BITPIX 16 means;
                // values stay near 1000 to 4000, inside the short range.
                BinaryPrimitives.WriteInt16BigEndian(data.AsSpan((y * w + x) * 2), (short)v);
            }
        return [.. head, .. data];
    }

    [Fact]
    public async Task An_upload_is_reserved_created_over_tus_and_aborted()
    {
        // The tus discovery request: OPTIONS answers 204 with the protocol version and the
        // extensions the server supports.
        using var options = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/api/uploads/tus"));
        Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
        Assert.Equal("1.0.0", options.Headers.GetValues("Tus-Version").Single());
        Assert.Equal("creation,expiration", options.Headers.GetValues("Tus-Extension").Single());

        // An unknown telescope is refused with 400 before any file is reserved.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/sessions/manual-upload/init",
            new { telescopeId = Guid.NewGuid(), files = new[] { new { name = "a.fits", size = 10 } } })).StatusCode);
        var rig = await server.SeedRigAsync();
        // A file name starting with a dot is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync("/api/sessions/manual-upload/init",
            new { telescopeId = rig.TelescopeId, files = new[] { new { name = ".hidden", size = 10 } } })).StatusCode);
        // Init reserves the files and returns a batch id and, per file, the upload file id and
        // name that the tus creation must quote.
        using var init = await Http.PostAsJsonAsync("/api/sessions/manual-upload/init",
            new { telescopeId = rig.TelescopeId, files = new[] { new { name = "m31.fits", size = 10 } } });
        var reserved = await init.JsonAsync();
        var batchId = reserved.GetProperty("batchId").GetGuid();

        // Without the Tus-Resumable header the creation is refused with 412.
        Assert.Equal(HttpStatusCode.PreconditionFailed, (await Http.SendAsync(TusCreate(reserved, 10, tus: false))).StatusCode);
        using var created = await Http.SendAsync(TusCreate(reserved, 10));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        // HEAD on the new upload's location reports offset 0, as no bytes have been sent yet.
        var head = new HttpRequestMessage(HttpMethod.Head, created.Headers.Location);
        head.Headers.Add("Tus-Resumable", "1.0.0");
        Assert.Equal("0", (await Http.SendAsync(head)).Headers.GetValues("Upload-Offset").Single());

        var status = await (await Http.GetAsync($"/api/sessions/manual-upload/{batchId}/status")).JsonAsync();
        // A batch whose upload is created but unfinished reports "Uploading".
        Assert.Equal("Uploading", status.GetProperty("status").GetString());
        // Deleting the batch aborts it, after which its status is not found.
        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"/api/sessions/manual-upload/{batchId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync($"/api/sessions/manual-upload/{batchId}/status")).StatusCode);
    }

    [Fact]
    public async Task An_application_only_collaboration_refuses_an_upload_under_an_approved_name_without_its_return_token()
    {
        var project = new CollaborationProject { ProjectName = "M 42", AccessMode = CollaborationAccessMode.ApplicationRequired };
        // The collaborator is approved, but the request below sends only its display name and not
        // its return token.
        var approved = new Collaborator { CollaborationProject = project, DisplayName = $"Ann {Guid.NewGuid():N}", ReturnToken = Guid.NewGuid().ToString("N"),
            Kind = CollaboratorKind.Anonymous, ApplicationStatus = ApplicationStatus.Approved };
        await server.InDbAsync(db => db.Add(approved));
        using var scope = server.App.Services.CreateScope();
        // Called on the controller itself: the collaboration routes stay gated while the licence-fed flag is off.
        var collab = ActivatorUtilities.CreateInstance<PublicCollaborationController>(scope.ServiceProvider);
        // The controller gets a context whose request services are the scope's, so what it
        // resolves per request comes from that scope.
        collab.ControllerContext = new() { HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider } };

        // Uploading under the approved name without the token is forbidden with 403.
        var result = await collab.UploadInit(project.AstroKey, new CollabUploadInitRequest(approved.DisplayName, "Redcat", [new("m42.fits", 10)]), default);
        Assert.Equal(StatusCodes.Status403Forbidden, Assert.IsAssignableFrom<ObjectResult>(result).StatusCode);
    }

    /// <summary>Posts the frames to the multipart manual-upload action, as its form's "files".</summary>
    private static Task MultipartUploadAsync(IServiceProvider services, Guid telescopeId, ITaskQueue queue, params (string Name, byte[] Fits)[] frames)
    {
        // Builds the request by hand: each frame becomes a form file under the field "files", and
        // the form is set on the request directly.
        var http = new DefaultHttpContext { RequestServices = services };
        var files = new FormFileCollection();
        files.AddRange(frames.Select(f => new FormFile(new MemoryStream(f.Fits), 0, f.Fits.Length, "files", f.Name)));
        http.Request.Form = new FormCollection(null, files);
        var sessions = ActivatorUtilities.CreateInstance<SessionsController>(services);
        sessions.ControllerContext = new() { HttpContext = http };
        // The caller passes the task queue, so a test can give one that records the job instead of
        // running it.
        return sessions.ManualUpload(telescopeId, null, null, queue, default);
    }

    /// <summary>The tus request that creates the first reserved file of an upload batch.</summary>
    private static HttpRequestMessage TusCreate(JsonElement reserved, long length, bool tus = true)
    {
        var file = reserved.GetProperty("files")[0];
        // Creation sends an empty body; the size goes in Upload-Length.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/uploads/tus") { Content = new ByteArrayContent([]) };
        if (tus) request.Headers.Add("Tus-Resumable", "1.0.0");
        request.Headers.Add("Upload-Length", length.ToString());
        // tus metadata is comma-separated pairs of a key and a base64 value; batchId, uploadFileId
        // and filename tie the upload to the reservation made by init.
        string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        request.Headers.Add("Upload-Metadata", $"batchId {B64(reserved.GetProperty("batchId").ToString())}," +
            $"uploadFileId {B64(file.GetProperty("uploadFileId").ToString())},filename {B64(file.GetProperty("fileName").ToString())}");
        return request;
    }

    [Fact]
    public async Task An_uploaded_frame_gets_its_metadata_and_thumbnail_and_a_reindex_of_its_session_ends()
    {
        var rig = await server.SeedRigAsync();
        var name = $"m31-{Guid.NewGuid():N}.fits";
        // The extra cards mark a light frame with gain 120; EXPTIME 60 comes from StarFieldFits.
        var fits = StarFieldFits(200, 150, "IMAGETYP= 'Light'", "GAIN    =                  120");
        using var init = await Http.PostAsJsonAsync("/api/sessions/manual-upload/init",
            new { telescopeId = rig.TelescopeId, spaceObjectName = "M 31", files = new[] { new { name, size = fits.Length } } });
        using var created = await Http.SendAsync(TusCreate(await init.JsonAsync(), fits.Length));
        // One PATCH from offset 0 sends the whole file with the tus content type, which completes
        // the upload.
        using var patch = new HttpRequestMessage(HttpMethod.Patch, created.Headers.Location) { Content = new ByteArrayContent(fits) };
        patch.Headers.Add("Tus-Resumable", "1.0.0");
        patch.Headers.Add("Upload-Offset", "0");
        patch.Content.Headers.ContentType = new("application/offset+octet-stream");
        Assert.Equal(HttpStatusCode.NoContent, (await Http.SendAsync(patch)).StatusCode);

        Photo? photo = null;
        // Ingest runs in the background, so the test polls until a photo with this unique name
        // appears, loading its bucket for the session id.
        Assert.True(await ServerApi.UntilAsync(async () =>
            (photo = await server.InDbAsync(db => db.Photos.Include(p => p.PhotoBucket).FirstOrDefault(p => p.FileName == name))) is not null));
        // The thumbnail is made later too, so it is polled until it answers 200.
        Assert.True(await ServerApi.UntilAsync(async () => (await Http.GetAsync($"/api/photos/{photo!.Id}/thumbnail")).StatusCode == HttpStatusCode.OK));
        var metadata = (await (await Http.GetAsync($"/api/photos/{photo!.Id}")).JsonAsync()).GetProperty("metadata");
        Assert.Equal(120, metadata.GetProperty("gain").GetInt32());
        // The header's 60-second exposure becomes the minimum exposure.
        Assert.Equal(60, metadata.GetProperty("minExposureSeconds").GetDouble());

        var session = $"/api/sessions/{photo.PhotoBucket!.SessionId}";
        // Reindex answers at once with isReindexing true; the next poll waits until the session
        // reports it has finished.
        Assert.True((await (await Http.PostAsync($"{session}/reindex", null)).JsonAsync()).GetProperty("isReindexing").GetBoolean());
        Assert.True(await ServerApi.UntilAsync(async () => !(await (await Http.GetAsync(session)).JsonAsync()).GetProperty("isReindexing").GetBoolean()));
    }

    [Fact]
    public async Task A_multipart_upload_whose_unpack_never_ran_is_recovered_from_its_manifest_and_ingested()
    {
        var rig = await server.SeedRigAsync();
        var name = $"m31-{Guid.NewGuid():N}.fits";
        var fits = StarFieldFits(200, 150, "IMAGETYP= 'Light'", "OBJECT  = 'M 31'");
        using var scope = server.App.Services.CreateScope();
        // A queue that never runs the unpack stands for a server stopped right after the upload was spooled.
        var lost = new TusUploadServiceTests.Queue();
        // The upload is spooled and its job handed to the lost queue, which keeps it without
        // unpacking.
        await MultipartUploadAsync(scope.ServiceProvider, rig.TelescopeId, lost, (name, fits));

        // Recovery is run as a restarted server would run it; afterwards exactly one work task
        // carries the upload id as its correlation id, which Single below checks.
        await scope.ServiceProvider.GetServices<ITaskHandler>().OfType<UnpackArchiveTaskHandler>().Single().RecoverAsync(scope.ServiceProvider, default);
        // The upload id comes from the job payload the lost queue captured.
        var uploadId = ((ManualUploadJob)lost.Queued.Single().Payload!).UploadId.ToString();
        // Put on the real queue, the recovered task unpacks and ingests the frame.
        server.App.Services.GetRequiredService<ITaskQueue>().Enqueue(await server.InDbAsync(db => db.WorkTasks.Single(t => t.CorrelationId == uploadId).Id));
        Assert.True(await ServerApi.UntilAsync(() => server.InDbAsync(db =>
            db.Photos.Any(p => p.FileName == name && p.PhotoBucket!.Session.TelescopeId == rig.TelescopeId))));
    }

    [Fact]
    public async Task Frames_of_one_target_a_week_apart_go_into_two_sessions()
    {
        var rig = await server.SeedRigAsync();
        var names = new[] { $"m31-{Guid.NewGuid():N}.fits", $"m31-{Guid.NewGuid():N}.fits" };
        using var scope = server.App.Services.CreateScope();
        // The real queue runs the unpack here; the two small frames share a target and differ only
        // in observation date, seven days apart.
        await MultipartUploadAsync(scope.ServiceProvider, rig.TelescopeId, scope.ServiceProvider.GetRequiredService<ITaskQueue>(),
            [.. names.Zip(new[] { "2026-01-01T22:00:00", "2026-01-08T22:00:00" }, (name, night) =>
                (name, StarFieldFits(20, 20, "IMAGETYP= 'Light'", "OBJECT  = 'M 31'", $"DATE-OBS= '{night}'")))]);

        Assert.True(await ServerApi.UntilAsync(() => server.InDbAsync(db => db.Photos.Count(p => names.Contains(p.FileName)) == 2)));
        // Both frames are ingested first, then they must fall in two distinct sessions.
        Assert.Equal(2, await server.InDbAsync(db => db.Photos.Where(p => names.Contains(p.FileName)).Select(p => p.PhotoBucket!.SessionId).Distinct().Count()));
    }

    [Fact]
    public async Task A_multipart_upload_whose_unpack_failed_is_not_queued_again_at_startup()
    {
        var rig = await server.SeedRigAsync();
        var uploadId = Guid.NewGuid();
        using var scope = server.App.Services.CreateScope();
        // The manifest goes where spooled uploads live: under the storage base path, in uploads
        // and then the upload id.
        var dir = Path.Combine(scope.ServiceProvider.GetRequiredService<IStoragePathResolver>().BasePath, "uploads", uploadId.ToString());
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "manifest.json"),
            JsonSerializer.Serialize(new UploadManifest(uploadId, rig.TelescopeId, null, null, DateTimeOffset.UtcNow)));
        // A failed unpack task with the same correlation id marks this upload as already tried.
        await server.InDbAsync(db => db.WorkTasks.Add(new WorkTask { Type = UnpackArchiveTaskHandler.TaskType, Title = "u",
            Status = WorkTaskStatus.Failed, CorrelationId = uploadId.ToString() }));
        try
        {
            await scope.ServiceProvider.GetServices<ITaskHandler>().OfType<UnpackArchiveTaskHandler>().Single().RecoverAsync(scope.ServiceProvider, default);
            // Recovery adds no task for this upload, so the count stays 1.
            Assert.Equal(1, await server.InDbAsync(db => db.WorkTasks.Count(t => t.CorrelationId == uploadId.ToString())));
        }
        finally
        {
            // The spool folder is removed even when an assertion fails, so later recovery runs do
            // not find it.
            Directory.Delete(dir, recursive: true);
        }
    }
}
