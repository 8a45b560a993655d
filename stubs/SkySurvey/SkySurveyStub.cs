// Stands in for the sky-survey image service (hips2fits: ?width=&height=&ra=&dec=&fov=…) and the
// HiPS tile service (properties, NorderK/Allsky.jpg, NorderK/DirD/NpixN.jpg) that IxvoRia's
// SkySurveyImageService and SkySurveyHipsService download from, under any base path. A plain
// renderer: every image is a blank JPEG of the size the request asks for.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace IxvoRia.Stubs.SkySurvey;

public static partial class SkySurveyStub
{
    private const int TileWidth = 512;
    // Allsky.jpg holds every tile of its order shrunk to 64 px, in rows of sqrt(tile count).
    private const int AllskyTileWidth = 64;

    private static readonly string Properties = $"""
        hips_frame = equatorial
        hips_order = 9
        hips_tile_width = {TileWidth}
        hips_tile_format = jpeg

        """;

    /// <summary>Serves the survey on <paramref name="url"/> (e.g. http://127.0.0.1:5031) until disposed.</summary>
    public static async Task<WebApplication> StartAsync(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);
        app.MapGet("/{**path}", (HttpRequest request) =>
        {
            var path = request.Path.Value ?? "";
            if (path.EndsWith("/properties")) return Results.Text(Properties);
            if (AllskyPath().Match(path) is { Success: true } allsky)
            {
                var tiles = 12 << (2 * int.Parse(allsky.Groups[1].Value));
                var columns = (int)Math.Sqrt(tiles);
                return Jpeg(columns * AllskyTileWidth, (tiles + columns - 1) / columns * AllskyTileWidth);
            }
            if (TilePath().IsMatch(path)) return Jpeg(TileWidth, TileWidth);
            return int.TryParse(request.Query["width"], out var width) && int.TryParse(request.Query["height"], out var height)
                && width > 0 && height > 0 ? Jpeg(width, height) : Results.NotFound();
        });
        await app.StartAsync();
        return app;
    }

    private static IResult Jpeg(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Black);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        return Results.Bytes(data.ToArray(), "image/jpeg");
    }

    [GeneratedRegex(@"/Norder(\d{1,2})/Allsky\.jpg$")]
    private static partial Regex AllskyPath();

    [GeneratedRegex(@"/Norder\d{1,2}/Dir\d+/Npix\d+\.jpg$")]
    private static partial Regex TilePath();

    /// <summary><c>dotnet run --project stubs/SkySurvey -- [port, 5031]</c></summary>
    public static async Task Main(string[] args)
    {
        var app = await StartAsync($"http://127.0.0.1:{args.FirstOrDefault() ?? "5031"}");
        Console.WriteLine($"Sky survey stand-in on {app.Urls.First()}");
        await app.WaitForShutdownAsync();
    }
}
