using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using IxvoRia.Api;
using Microsoft.AspNetCore.Builder;

namespace IxvoRia.Tests.Server;

/// <summary>Starts the real host that HostBootstrap builds, once, on a free loopback port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        // Under the test runner the entry assembly is the runner's, so the application is named
        // after the API assembly for its controllers to be found.
        // Every outside address points at a loopback port that nothing listens on.
        var refused = $"http://127.0.0.1:{FreePort()}/";
        string[] outside = ["LicensingServerUrl", "ReleasesUrl", "SkySurveyImageServiceUrl", "SkySurveyHipsUrl",
            "StarCatalogUrl", "SpccDatabaseUrl", "NetBirdManagementUrl", "TailscaleApiUrl", "TailscaleLoginServer",
            "NetBirdDownloadUrl", "TailscaleDownloadUrl", "GraxpertDownloadUrl", "RcAstroDownloadUrl"];
        App = HostBootstrap.Build(["--urls", url, "--applicationName", typeof(HostBootstrap).Assembly.GetName().Name!,
            $"--FeatureFlags:LicensingServerUrl={refused}", .. outside.Select(k => $"--IxvoRia:{k}={refused}")]);
        await App.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri(url) };
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

[Collection("server")]
public class ServerStartTests(ServerFixture server)
{
    [Theory]
    [InlineData("/api/telescopes", JsonValueKind.Array)]
    [InlineData("/api/sessions", JsonValueKind.Array)]
    [InlineData("/api/tasks", JsonValueKind.Array)]
    [InlineData("/api/license/status", JsonValueKind.Object)]
    public async Task A_new_install_answers_the_api_with_json_from_its_new_database(string path, JsonValueKind kind)
    {
        using var response = await server.Client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(kind, json.RootElement.ValueKind);
    }
}
