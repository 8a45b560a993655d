/*
 * Tests of LicenseService against a local licensing server that refuses every request and counts
 * how many it receives. The first test activates a key that the server refuses, then checks two
 * things. The licence must stay invalid with no key and a telescope limit of zero. The
 * feature-flag hosted service must not finish its startup or unlock a flag. The second test seeds
 * a stored licence and starts the service, then checks that the licence ends either when the
 * server refuses it or when its expiry date has already passed.
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static IxvoRia.Tests.Services.PlatformTestSupport;

namespace IxvoRia.Tests.Services;

public class PlatformLicenseTests
{
    /// <summary>A licensing server on 127.0.0.1 that refuses every licence request, counting them.</summary>
    private static Task<(WebApplication App, string Url)> RefusingServerAsync(int[] hits) =>
        ServeAsync(app => app.MapPost("/api/{**rest}", () =>
        {
            // Requests may be handled on server threads, so the count is raised atomically.
            Interlocked.Increment(ref hits[0]);
            // The refusal carries a reason, and the test expects ActivateAsync to pass that text
            // through as its error.
            return Results.Json(new { isValid = false, reason = "This licence key is not known." }, statusCode: 403);
        }));

    [Fact]
    public async Task A_refused_activation_keeps_the_licence_invalid_and_the_feature_flags_gated()
    {
        // A one-element array lets the handler lambda increment a shared count by reference.
        var hits = new int[1];
        var (server, url) = await RefusingServerAsync(hits);
        await using var _ = server;
        // A unique cache file for each run, so no flag state from an earlier run is read back.
        var cache = Path.Combine(Path.GetTempPath(), $"ff-{Guid.NewGuid():N}.json");
        var services = Container(s => s.LicensingServerUrl = url);
        // Registered as HostBootstrap registers them.
        services.AddSingleton<LicenseService>();
        // The same LicenseService instance is also resolved as the key provider, so the licence
        // service and the feature flags share one licence state.
        services.AddSingleton<ILicenseKeyProvider>(sp => sp.GetRequiredService<LicenseService>());
        // The feature flags poll the same refusing server every second.
        services.AddFeatureFlags(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FeatureFlags:LicensingServerUrl"] = url,
            ["FeatureFlags:CacheFilePath"] = cache,
            ["FeatureFlags:StartupPollIntervalSeconds"] = "1",
        }).Build());
        await using var sp = await services.BuildWithDatabaseAsync();
        var license = sp.GetRequiredService<LicenseService>();

        // The key is well-formed, so the refusal comes from the server rather than from a local
        // format check.
        var (ok, error) = await license.ActivateAsync("ABCD-EFGH-IJKL-MNOP", CancellationToken.None);

        Assert.False(ok);
        Assert.Equal("This licence key is not known.", error);
        // Exactly one request was made, so a refused activation is not retried.
        Assert.Equal(1, hits[0]);
        Assert.False(license.IsLicenseValid);
        Assert.Equal("", license.CurrentLicenseKey);
        // A refused licence allows zero telescopes. A status asked for one telescope is therefore
        // over the limit.
        Assert.Equal(0, license.GetTelescopeLimit());
        var status = license.GetCurrentStatus(1);
        Assert.False(status.IsActivated || status.IsValid);
        Assert.True(status.IsOverTelescopeLimit);

        var flags = sp.GetRequiredService<IFeatureFlagService>();
        // Single fails the test unless exactly one hosted service is registered in the container.
        var hosted = sp.GetServices<IHostedService>().Single();
        await hosted.StartAsync(CancellationToken.None);
        // Waits past the one-second poll interval, so at least one poll could have happened.
        await Task.Delay(1500);
        // Startup has not completed. A flag is still evaluated below and comes back off.
        Assert.False(flags.StartupCompleted.IsCompleted);
        Assert.False(await flags.EvaluateFeatureFlagAsync(KnownFeatureFlags.Projects));
        // The count is unchanged, so no further request reached the server during the wait.
        Assert.Equal(1, hits[0]);
        await hosted.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// A stored licence on start: the server refusing ends it; a passed expiry date ends it whatever
    /// the server does.
    /// </summary>
    [Theory]
    [InlineData(true, 0, 30, false, false, 0)]
    [InlineData(false, 0, -1, false, false, 0)]
    public async Task A_stored_licence_is_revalidated_on_start(bool serverRefuses, int validatedDaysAgo, int expiresInDays,
        bool valid, bool locked, int limit)
    {
        var hits = new int[1];
        var (server, url) = await RefusingServerAsync(hits);
        await using var _ = server;
        // With serverRefuses false, the service is pointed at the support helper's RefusingUrl
        // instead of the counting server. Such a run can never register a hit on the counting
        // server.
        var services = Container(s => s.LicensingServerUrl = serverRefuses ? url : RefusingUrl());
        services.AddSingleton<LicenseService>();
        // Seeds a valid stored licence with a limit of 5, so any loss of validity comes from the
        // revalidation on start.
        await using var sp = await services.BuildWithDatabaseAsync(db => db.LicenseInfos.Add(new LicenseInfo
        {
            Id = 1, LicenseKey = "ABCD-EFGH-IJKL-MNOP", InstallationId = "install-1", IsValid = true, TelescopeLimit = 5,
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(expiresInDays).ToString("O"),
            LastValidatedAt = DateTimeOffset.UtcNow.AddDays(-validatedDaysAgo),
        }));
        var license = sp.GetRequiredService<LicenseService>();

        // StartAsync is expected to load the stored key and then revalidate it in the background,
        // so the checks below poll.
        await license.StartAsync(CancellationToken.None);
        // Activated only means the stored key was loaded. It says nothing about validity.
        Assert.True(await EventuallyAsync(() => license.GetCurrentStatus(0).IsActivated));
        if (serverRefuses)
            Assert.True(await EventuallyAsync(() => hits[0] == 1 && !license.IsLicenseValid));
        else
            await Task.Delay(300);
        await license.StopAsync(CancellationToken.None);

        // In both cases the licence ends up invalid and not offline-locked, with a telescope limit
        // of zero. The key is kept, though.
        Assert.Equal(valid, license.IsLicenseValid);
        Assert.Equal(locked, license.IsOfflineLocked);
        Assert.Equal(limit, license.GetTelescopeLimit());
        Assert.Equal("ABCD-EFGH-IJKL-MNOP", license.CurrentLicenseKey);
    }
}
