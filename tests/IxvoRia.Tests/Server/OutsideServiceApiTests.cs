using System.Net;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Services;
using IxvoRia.Stubs.ReleaseFeed;
using IxvoRia.Stubs.SkySurvey;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace IxvoRia.Tests.Server;

/// <summary>The sky survey and the release feed, each through the server with its stand-in.</summary>
[Collection("server")]
public class OutsideServiceApiTests(ServerFixture server)
{
    private HttpClient Http => server.Client;
    private AppSettings Settings => server.App.Services.GetRequiredService<IOptions<AppSettings>>().Value;

    [Fact]
    public async Task The_sky_survey_caches_the_sky_and_the_catalogues_objects_and_serves_them_as_images()
    {
        // Both survey services take their address once, when built: the stand-in answers at the
        // (refusing) address the server was given, and a restart retries now rather than in 30 minutes.
        await using var survey = await SkySurveyStub.StartAsync(new Uri(Settings.SkySurveyImageServiceUrl!).GetLeftPart(UriPartial.Authority));
        var images = server.App.Services.GetRequiredService<SkySurveyImageOptions>();
        var hips = server.App.Services.GetRequiredService<SkySurveyHipsOptions>();
        try
        {
            foreach (IHostedService service in new IHostedService[] { server.App.Services.GetRequiredService<SkySurveyImageService>(), server.App.Services.GetRequiredService<SkySurveyHipsService>() })
            {
                await service.StopAsync(default);
                await service.StartAsync(default);
            }
            JsonElement status = default;
            await ServerApi.UntilAsync(async () => (status = await (await Http.GetAsync("/api/sky-survey/status")).JsonAsync()).GetProperty("available").GetBoolean()
                && status.GetProperty("hipsAvailable").GetBoolean() && status.GetProperty("deepSkyAvailable").GetInt32() == 5, 50);

            Assert.Equal(5, status.GetProperty("deepSkyTotal").GetInt32());
            var objects = status.GetProperty("objects").EnumerateArray().ToList();
            Assert.Equal(["M101", "M31", "M42", "M45", "M51"], objects.Select(o => o.GetProperty("id").GetString()).Order());
            Assert.Equal((4096, 2048), await JpegSizeAsync(status.GetProperty("imageUrl").GetString()!));
            Assert.Equal((768, 768), await JpegSizeAsync(objects[0].GetProperty("imageUrl").GetString()!));
            Assert.Equal((512, 512), await JpegSizeAsync("/api/sky-survey/hips/Norder5/Dir0/Npix4321.jpg"));
        }
        finally
        {
            // Leave the disk as a new install has it: nothing cached.
            foreach (var cache in new[] { images.CacheDirectory, hips.CacheDirectory })
                if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);
        }
    }

    private async Task<(int, int)> JpegSizeAsync(string path)
    {
        using var response = await Http.GetAsync(path);
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType?.MediaType);
        using var image = SKBitmap.Decode(await response.Content.ReadAsByteArrayAsync());
        return (image.Width, image.Height);
    }

    [Fact]
    public async Task A_newer_release_in_the_feed_is_offered_and_a_container_refuses_to_apply_it()
    {
        var refused = Settings.ReleasesUrl;
        try
        {
            var status = await ReadFeedAsync("99.1.0");
            Assert.True(status.GetProperty("updateAvailable").GetBoolean());
            Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync("/api/updates/apply", null)).StatusCode);
        }
        finally
        {
            // Back to no newer version, as the refusing feed left it.
            await ReadFeedAsync(UpdateService.CurrentVersion);
            Settings.ReleasesUrl = refused;
        }
    }

    /// <summary>Points the update service at a feed naming <paramref name="version"/> and returns the status once it is read.</summary>
    private async Task<JsonElement> ReadFeedAsync(string version)
    {
        await using var feed = await ReleaseFeedStub.StartAsync("http://127.0.0.1:0", version);
        Settings.ReleasesUrl = feed.Urls.First() + "/releases";
        // The feed is read at start and then every six hours: a restart reads it now.
        var updates = server.App.Services.GetRequiredService<UpdateService>();
        await updates.StopAsync(default);
        await updates.StartAsync(default);
        JsonElement status = default;
        await ServerApi.UntilAsync(async () =>
            (status = await (await Http.GetAsync("/api/updates/status")).JsonAsync()).GetProperty("latestVersion").GetString() == version, 50);
        Assert.Equal(version, status.GetProperty("latestVersion").GetString());
        return status;
    }
}
