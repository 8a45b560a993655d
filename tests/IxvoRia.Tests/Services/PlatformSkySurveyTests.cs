/*
 * Tests of the sky survey services against a local image server. SkySurveyImageService is started
 * once, and the test checks that it caches an all-sky image and one cutout per catalogue object
 * that has an id, using the expected query parameters. SkySurveyHipsService is checked in two
 * ways: which HiPS asset paths it accepts, and that it fetches each asset once and serves repeats
 * from its cache. It is also checked on rewriting the survey properties for a narrower range of
 * orders.
 */
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using static IxvoRia.Tests.Services.PlatformTestSupport;

namespace IxvoRia.Tests.Services;

public class PlatformSkySurveyTests
{
    [Fact]
    public async Task The_survey_image_and_object_cutouts_are_cached_from_the_configured_service()
    {
        // The server may handle requests on several threads, so the list is locked while queries
        // are added.
        var queries = new List<string>();
        var (server, url) = await ServeAsync(app => app.MapGet("/hips2fits", (HttpRequest r) =>
        {
            lock (queries) queries.Add(r.QueryString.Value!);
            // Four bytes served as image/jpeg. Every request, all-sky or cutout, gets the same
            // tiny image.
            return Results.Bytes([0xFF, 0xD8, 0xFF, 0xD9], "image/jpeg");
        }));
        await using var _ = server;
        var cache = Directory.CreateTempSubdirectory("sky").FullName;
        var catalogue = Path.Combine(cache, "dso.json");
        // The second catalogue entry has no id. A total of 1 below shows that it is skipped.
        await File.WriteAllTextAsync(catalogue, """[{"id":"M31","name":"Andromeda","ra":10.68,"dec":41.27,"fov":3}, {"name":"no id"}]""");
        var services = Container(s => s.SkySurveyImageServiceUrl = url + "/hips2fits");
        services.AddSingleton(new SkySurveyImageOptions { CacheDirectory = cache, CataloguePath = catalogue });
        services.AddSingleton<SkySurveyImageService>();
        await using var sp = services.BuildServiceProvider();
        var survey = sp.GetRequiredService<SkySurveyImageService>();

        await survey.StartAsync(CancellationToken.None);
        // Object cutouts are downloaded in the background after start, so the test polls until one
        // is available.
        Assert.True(await EventuallyAsync(() => survey.GetObjectCacheStatus().Available == 1));
        await survey.StopAsync(CancellationToken.None);

        Assert.True(survey.GetStatus().Available);
        // The cached all-sky file is exactly the four served bytes.
        Assert.Equal(4, new FileInfo(survey.ImagePath).Length);
        Assert.Equal(1, survey.GetObjectCacheStatus().Total);
        // The lookup by "m31" finds the catalogue id "M31".
        Assert.True(survey.TryGetObjectImage("m31", out var m31));
        Assert.True(File.Exists(m31!.FilePath));
        // The all-sky request covers 360° in the CAR projection.
        Assert.Contains(queries, q => q.Contains("fov=360") && q.Contains("projection=CAR"));
        // The cutout uses the catalogue's coordinates and field of view, at a width of 768.
        Assert.Contains(queries, q => q.Contains("ra=10.68") && q.Contains("dec=41.27") && q.Contains("fov=3") && q.Contains("width=768"));
    }

    [Theory]
    [InlineData("properties", true)]
    [InlineData("Norder3/Allsky.jpg", true)]
    [InlineData("Norder4/Allsky.jpg", false)]
    [InlineData("Norder3/Dir0/Npix767.jpg", true)]
    [InlineData("Norder3/Dir0/Npix768.jpg", false)]
    [InlineData("Norder5/Dir10000/Npix12287.jpg", true)]
    [InlineData("Norder5/Dir0/Npix12287.jpg", false)]
    [InlineData("Norder10/Dir0/Npix1.jpg", false)]
    [InlineData("../properties", false)]
    [InlineData("Norder3/Dir0/../../secret.jpg", false)]
    public void Only_survey_assets_within_its_orders_are_served(string path, bool allowed)
    {
        // Built by hand: only the path check is tested, so the first constructor argument is null
        // and nothing is fetched.
        var hips = new SkySurveyHipsService(null!, new SkySurveyHipsOptions { CacheDirectory = Path.GetTempPath() },
            Microsoft.Extensions.Options.Options.Create(new IxvoRia.Api.Configuration.AppSettings()),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<SkySurveyHipsService>.Instance);
        // Each order n has 12·4^n tiles, and tiles are grouped into DirN folders with N = (Npix /
        // 10000) · 10000. Order 3 thus has Npix0 to Npix767, and Npix12287 at order 5 belongs in
        // Dir10000. Allsky is accepted at order 3 but not at order 4. Order 10 is refused, and so
        // are paths containing "..".
        Assert.Equal(allowed, hips.IsAllowedAsset(path));
    }

    [Fact]
    public async Task Hips_assets_are_fetched_once_and_served_from_the_cache()
    {
        var hits = 0;
        var (server, url) = await ServeAsync(app =>
        {
            // The upstream properties declare orders 0 to 9.
            app.MapGet("/survey/properties", () => { Interlocked.Increment(ref hits); return "hips_order = 9\nhips_order_min = 0\nhips_tile_format = jpeg\n"; });
            app.MapGet("/survey/Norder3/Dir0/Npix5.jpg", () => { Interlocked.Increment(ref hits); return Results.Bytes([1, 2, 3], "image/jpeg"); });
        });
        await using var _ = server;
        var services = Container(s => s.SkySurveyHipsUrl = url + "/survey/");
        services.AddSingleton(new SkySurveyHipsOptions { CacheDirectory = Directory.CreateTempSubdirectory("hips").FullName });
        services.AddSingleton<SkySurveyHipsService>();
        await using var sp = services.BuildServiceProvider();
        var hips = sp.GetRequiredService<SkySurveyHipsService>();

        // The first request downloads the tile into the cache and returns its file path. The
        // second returns the same path without a new fetch.
        var tile = await hips.GetOrCacheAssetAsync("Norder3/Dir0/Npix5.jpg", CancellationToken.None);
        var again = await hips.GetOrCacheAssetAsync("Norder3/Dir0/Npix5.jpg", CancellationToken.None);
        // The server has no handler for this tile, so the result is null. That unhandled request
        // does not raise the hit count.
        var missing = await hips.GetOrCacheAssetAsync("Norder3/Dir0/Npix6.jpg", CancellationToken.None);
        // Asked for orders 2 to 5, the service rewrites the order lines and keeps the tile format.
        var properties = await hips.GetPropertiesForOrderRangeAsync(2, 5, CancellationToken.None);

        Assert.Equal(tile, again);
        Assert.Equal(new byte[] { 1, 2, 3 }, await File.ReadAllBytesAsync(tile!));
        Assert.Null(missing);
        Assert.Equal("hips_tile_format = jpeg\nhips_order_min = 2\nhips_order = 5\n", properties);
        // A range whose minimum is above its maximum gives null.
        Assert.Null(await hips.GetPropertiesForOrderRangeAsync(5, 2, CancellationToken.None));
        // Two hits, one for the tile and one for the properties. Both the repeated tile request
        // and the second properties call were served without reaching the server.
        Assert.Equal(2, hits);
        Assert.True(hips.GetStatus().Available);
    }
}
