using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using tusdotnet;
using tusdotnet.Models;
using tusdotnet.Models.Configuration;
using tusdotnet.Models.Expiration;
using tusdotnet.Stores;

namespace IxvoRia.Tests.Web;

public class TusTests
{
    [Fact]
    public async Task Upload_in_two_patches_reaches_the_completion_callback()
    {
        var dir = Directory.CreateTempSubdirectory("tus-test").FullName;
        var completed = new TaskCompletionSource<(string Name, string Content)>();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.MapTus("/files", _ => Task.FromResult(new DefaultTusConfiguration
        {
            Store = new TusDiskStore(dir),
            Expiration = new SlidingExpiration(TimeSpan.FromHours(1)),
            Events = new Events
            {
                OnBeforeCreateAsync = ctx =>
                {
                    if (!ctx.Metadata.ContainsKey("filename")) ctx.FailRequest("filename missing");
                    return Task.CompletedTask;
                },
                OnFileCompleteAsync = async ctx =>
                {
                    var file = await ctx.GetFileAsync();
                    var meta = await file.GetMetadataAsync(ctx.CancellationToken);
                    await using var content = await file.GetContentAsync(ctx.CancellationToken);
                    completed.SetResult((meta["filename"].GetString(Encoding.UTF8), await new StreamReader(content).ReadToEndAsync()));
                },
            },
        }));
        await app.StartAsync();
        var baseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        http.DefaultRequestHeaders.Add("Tus-Resumable", "1.0.0");

        HttpRequestMessage Create(string? metadata)
        {
            var post = new HttpRequestMessage(HttpMethod.Post, "/files") { Content = new ByteArrayContent([]) };
            post.Headers.Add("Upload-Length", "10");
            if (metadata is not null) post.Headers.Add("Upload-Metadata", metadata);
            return post;
        }
        async Task<HttpResponseMessage> Patch(Uri url, long offset, string data)
        {
            var content = new ByteArrayContent(Encoding.ASCII.GetBytes(data));
            content.Headers.ContentType = new("application/offset+octet-stream");
            var patch = new HttpRequestMessage(HttpMethod.Patch, url) { Content = content };
            patch.Headers.Add("Upload-Offset", offset.ToString());
            return await http.SendAsync(patch);
        }

        Assert.Equal(HttpStatusCode.BadRequest, (await http.SendAsync(Create(null))).StatusCode);
        var created = await http.SendAsync(Create("filename " + Convert.ToBase64String(Encoding.UTF8.GetBytes("m31.fits"))));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var location = new Uri(http.BaseAddress!, created.Headers.Location!);

        Assert.Equal(HttpStatusCode.NoContent, (await Patch(location, 0, "0123")).StatusCode);
        var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, location));
        Assert.Equal("4", head.Headers.GetValues("Upload-Offset").Single());
        Assert.Equal(HttpStatusCode.Conflict, (await Patch(location, 0, "0123")).StatusCode);
        Assert.False(completed.Task.IsCompleted);

        var last = await Patch(location, 4, "456789");
        Assert.Equal("10", last.Headers.GetValues("Upload-Offset").Single());
        Assert.Equal(("m31.fits", "0123456789"), await completed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await app.StopAsync();
        Directory.Delete(dir, true);
    }
}
