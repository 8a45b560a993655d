// Stands in for the release feed that IxvoRia's UpdateService reads (IxvoRia:ReleasesUrl): the
// JSON {"version": "…"} it parses, at any path, naming the version given.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Stubs.ReleaseFeed;

public static class ReleaseFeedStub
{
    /// <summary>Serves a feed naming <paramref name="version"/> on <paramref name="url"/> until disposed.</summary>
    public static async Task<WebApplication> StartAsync(string url, string version)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);
        app.MapGet("/{**path}", () => Results.Json(new { version }));
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// <c>dotnet run --project stubs/ReleaseFeed -- [port, 5030] [running version, 1.0.0]</c>: the feed
    /// names the next minor version after the running server's (UpdateService.CurrentVersion).
    /// </summary>
    public static async Task Main(string[] args)
    {
        var running = Version.Parse(args.ElementAtOrDefault(1) ?? "1.0.0");
        var app = await StartAsync($"http://127.0.0.1:{args.ElementAtOrDefault(0) ?? "5030"}", $"{running.Major}.{running.Minor + 1}.0");
        Console.WriteLine($"Release feed stand-in on {app.Urls.First()}");
        await app.WaitForShutdownAsync();
    }
}
