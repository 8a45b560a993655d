using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using IxvoRia.Api.Drivers;
using IxvoRia.Stubs.TelescopeHost;

namespace IxvoRia.Tests.Server;

/// <summary>"Test connection" (POST /api/telescope-controllers/test) against the telescope-host stand-in of each type.</summary>
[Collection("server")]
public class TelescopeHostTests(ServerFixture server)
{
    [Theory]
    [InlineData(TelescopeType.AsiAir, 4400)]
    [InlineData(TelescopeType.StellaVita, 7624)]
    [InlineData(TelescopeType.Nina, 1888)]
    [InlineData(TelescopeType.Indigo, 7624)]
    public async Task Test_connection_finds_the_host_type_stated_and_by_detection(TelescopeType type, int defaultPort)
    {
        // StellaVitaDetector takes no port (it probes 7624 whatever is stated) and detection with no type probes
        // the default ports only: those checks run only where this machine leaves the default port free.
        var stated = type == TelescopeType.StellaVita ? defaultPort : ServerFixture.FreePort();
        foreach (var (port, asked) in new (int, TelescopeType?)[] { (stated, type), (defaultPort, null) })
        {
            await using var host = Listen(type, port);
            if (host is null) continue;
            var found = await TestAsync(asked, asked is null ? null : port);
            Assert.True(found.GetProperty("reachable").GetBoolean(), found.ToString());
            Assert.Equal(type.ToString(), found.GetProperty("detectedType").GetString());
        }

        var idle = ServerFixture.FreePort();
        var none = await TestAsync(type, idle);
        Assert.False(none.GetProperty("reachable").GetBoolean());
        Assert.StartsWith($"Nothing is listening on 127.0.0.1:{idle}", none.GetProperty("error").GetString());
    }

    private static IAsyncDisposable? Listen(TelescopeType type, int port)
    {
        try { return TelescopeHost.Start(type.ToString(), port); }
        catch (SocketException) { return null; }
    }

    private async Task<JsonElement> TestAsync(TelescopeType? type, int? port) =>
        await (await server.Client.PostAsJsonAsync("/api/telescope-controllers/test",
            new { hostname = "127.0.0.1", type = type?.ToString(), port })).JsonAsync();
}
