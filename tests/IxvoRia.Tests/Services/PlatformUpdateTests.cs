using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static IxvoRia.Tests.Services.PlatformTestSupport;

namespace IxvoRia.Tests.Services;

public class PlatformUpdateTests
{
    /// <summary>
    /// The release feed on 127.0.0.1 names a version: only a newer one is offered, and this
    /// (non-Pi) machine refuses to install it itself. An unreachable feed leaves nothing checked.
    /// </summary>
    [Theory]
    [InlineData("99.1.0", true)]
    [InlineData("v0.0.1+abc", false)]
    [InlineData(null, false)]
    public async Task The_release_feed_decides_whether_an_update_is_offered(string? feedVersion, bool available)
    {
        var (server, url) = await ServeAsync(app => app.MapGet("/releases", () => Results.Json(new
        {
            version = feedVersion,
            downloads = new Dictionary<string, string> { ["linux-x64"] = "http://127.0.0.1:1/ixvoria.deb" },
        })));
        await using var _ = server;
        var services = Container(s => s.ReleasesUrl = feedVersion is null ? RefusingUrl() : url + "/releases");
        services.AddSingleton<IHostApplicationLifetime, ApplicationLifetimeStub>();
        services.AddSingleton<UpdateService>();
        await using var sp = services.BuildServiceProvider();
        var updates = sp.GetRequiredService<UpdateService>();

        await updates.StartAsync(CancellationToken.None);
        var checkedFeed = await EventuallyAsync(() => updates.GetStatus().LastCheckedAt is not null, feedVersion is null ? 1 : 10);
        await updates.StopAsync(CancellationToken.None);

        var status = updates.GetStatus();
        Assert.Equal(feedVersion is not null, checkedFeed);
        Assert.Equal(available, status.UpdateAvailable);
        if (available) Assert.Equal("99.1.0", status.LatestVersion);
        Assert.False(updates.StartApply().Success);
    }

    private sealed class ApplicationLifetimeStub : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() { }
    }
}
