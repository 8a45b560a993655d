using System.Net;
using System.Text;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using tusdotnet;

namespace IxvoRia.Tests.Web;

public class TusUploadServiceTests
{
    internal sealed class Queue : ITaskQueue
    {
        public List<(string Type, object? Payload)> Queued { get; } = [];
        public void Enqueue(Guid taskId) { }
        public Task<Guid> EnqueueAsync(string type, string title, object? payload = null, string? correlationId = null, string? lane = null, CancellationToken ct = default)
        {
            Queued.Add((type, payload));
            return Task.FromResult(Guid.NewGuid());
        }
        public Task EnqueuePersistedAsync(Guid taskId, CancellationToken ct = default) => Task.CompletedTask;
        public IReadOnlyList<ActiveTaskSnapshot> SnapshotActive() => [];
    }

    [Fact]
    public async Task Manual_upload_over_tus_lands_in_the_batch_folder_and_queues_the_unpack()
    {
        var root = Directory.CreateTempSubdirectory("tus-upload").FullName;
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var queue = new Queue();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.Configure<AppSettings>(s => s.DownloadBasePath = root);
        builder.Services.AddDbContext<IxvoRiaDbContext>(o => o.UseSqlite(connection));
        builder.Services.AddSingleton<IStoragePathResolver, StoragePathResolver>();
        builder.Services.AddSingleton<ITaskQueue>(queue);
        builder.Services.AddSingleton<TusUploadService>();
        await using var app = builder.Build();
        var batch = new UploadBatch { Status = UploadBatchStatus.Uploading, TotalFiles = 1, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };
        var file = new UploadFile { UploadBatchId = batch.Id, FileName = "m31.fits", DeclaredSizeBytes = 10, Status = UploadFileStatus.Pending };
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            await db.Database.EnsureCreatedAsync();
            db.UploadBatches.Add(batch);
            db.UploadFiles.Add(file);
            await db.SaveChangesAsync();
        }
        app.MapTus(TusUploadService.UrlPath, ctx => ctx.RequestServices.GetRequiredService<TusUploadService>().CreateConfigurationAsync(ctx));
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()) };
        http.DefaultRequestHeaders.Add("Tus-Resumable", "1.0.0");

        static string B64(object v) => Convert.ToBase64String(Encoding.UTF8.GetBytes(v.ToString()!));
        async Task<HttpResponseMessage> Create(Guid batchId)
        {
            var post = new HttpRequestMessage(HttpMethod.Post, TusUploadService.UrlPath) { Content = new ByteArrayContent([]) };
            post.Headers.Add("Upload-Length", "10");
            post.Headers.Add("Upload-Metadata", $"batchId {B64(batchId)},uploadFileId {B64(file.Id)},filename {B64(file.FileName)}");
            return await http.SendAsync(post);
        }
        async Task<HttpResponseMessage> Patch(Uri url, long offset, string data)
        {
            var content = new ByteArrayContent(Encoding.ASCII.GetBytes(data));
            content.Headers.ContentType = new("application/offset+octet-stream");
            var patch = new HttpRequestMessage(HttpMethod.Patch, url) { Content = content };
            patch.Headers.Add("Upload-Offset", offset.ToString());
            return await http.SendAsync(patch);
        }

        // A file id named under another batch is refused before anything is stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await Create(Guid.NewGuid())).StatusCode);
        var created = await Create(batch.Id);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var location = new Uri(http.BaseAddress!, created.Headers.Location!);

        Assert.Equal(HttpStatusCode.NoContent, (await Patch(location, 0, "SIMPLE")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Patch(location, 6, "=  T")).StatusCode);

        var landed = Path.Combine(root, "uploads", batch.Id.ToString(), "m31.fits");
        Assert.Equal("SIMPLE=  T", await File.ReadAllTextAsync(landed));
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            Assert.Equal(UploadFileStatus.Moved, (await db.UploadFiles.SingleAsync()).Status);
            Assert.Equal(UploadBatchStatus.ReadyToIngest, (await db.UploadBatches.SingleAsync()).Status);
        }
        Assert.Equal("UnpackArchive", Assert.Single(queue.Queued).Type);
        // The store keeps nothing of a finished upload.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(root, TusUploadService.TusStoreFolderName)));
        await app.StopAsync();
        Directory.Delete(root, true);
    }
}
