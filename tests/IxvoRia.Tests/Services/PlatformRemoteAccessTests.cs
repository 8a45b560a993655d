/*
 * Tests that NetBirdClientService follows the remote-access provider stored in the database. A
 * fake netbird script logs every call, marks "up" with a state file and rejects any setup key but
 * good-key. The test walks through a failing key, a good key and a switch to no provider, each
 * change triggered by RequestReconcile. It then checks the call log for the join arguments, for no
 * retries and for a final "down".
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Provisioning;
using Microsoft.Extensions.DependencyInjection;
using static IxvoRia.Tests.Services.PlatformTestSupport;

namespace IxvoRia.Tests.Services;

public class PlatformRemoteAccessTests
{
    /// <summary>
    /// With NetBird selected the client joins with the saved setup key and the configured management
    /// URL; a failed join is not retried until asked; choosing another provider takes it down.
    /// </summary>
    [Fact]
    public async Task The_NetBird_client_follows_the_selected_provider()
    {
        // Every call to the fake CLI appends its arguments here, so the order and count of calls
        // can be checked afterwards.
        var calls = Path.Combine(Directory.CreateTempSubdirectory("netbird").FullName, "calls.txt");
        // The file exists only while the fake client is up. "status" reads it to report Connected
        // or Disconnected.
        var state = calls + ".up";
        // A raw interpolated string with $$ so that only the double-brace holes are filled in and
        // the shell's own $ signs stay literal.
        var netbird = Script($$"""
            echo "$*" >> {{calls}}
            case "$1" in
              status) [ -f {{state}} ] && echo "Management: Connected" || echo "Management: Disconnected";;
              up) [ "$3" = good-key ] || { echo "invalid setup key" >&2; exit 1; }; touch {{state}};;
              down) rm -f {{state}};;
            esac
            """);
        // Sets the management URL that the client must pass on to "up".
        var services = Container(s => { s.NetBirdCliPath = netbird; s.NetBirdManagementUrl = "http://127.0.0.1:1"; });
        services.AddSingleton<ToolProvisioner>(_ => null!);
        services.AddSingleton<NetBirdClientService>();
        // Seeds NetBird as the selected provider with a key the script rejects.
        await using var sp = await services.BuildWithDatabaseAsync(db => db.UserSettings.Add(new UserSettings
        {
            Id = 1, RemoteAccessProvider = "netbird", NetBirdSetupKey = "bad-key",
        }));
        var client = sp.GetRequiredService<NetBirdClientService>();
        // Changes the stored provider and key in a scope of its own, the way the settings would be
        // saved elsewhere.
        async Task Select(string provider, string key)
        {
            using var scope = sp.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRia.Api.Data.IxvoRiaDbContext>();
            var row = await db.UserSettings.FindAsync(1);
            (row!.RemoteAccessProvider, row.NetBirdSetupKey) = (provider, key);
            await db.SaveChangesAsync();
        }

        await client.StartAsync(CancellationToken.None);
        // A rejected join puts the service into Error, with the CLI's stderr text as the message.
        Assert.True(await EventuallyAsync(() => client.GetStatus().State == NetBirdState.Error));
        Assert.Contains("invalid setup key", client.GetStatus().Message);

        await Select("netbird", "good-key");
        // The settings change alone does not trigger anything here. RequestReconcile makes the
        // client read them again.
        client.RequestReconcile();
        Assert.True(await EventuallyAsync(() => client.GetStatus().State == NetBirdState.Running));
        Assert.Equal("http://127.0.0.1:1", client.GetStatus().ManagementUrl);

        // Switching the provider to "none" must take the client down even though the key is still
        // valid.
        await Select("none", "good-key");
        client.RequestReconcile();
        Assert.True(await EventuallyAsync(() => client.GetStatus().State == NetBirdState.Disabled));
        await client.StopAsync(CancellationToken.None);

        var lines = await File.ReadAllLinesAsync(calls);
        // The rejected key was sent only once, so the Error state is not retried between
        // reconciles.
        Assert.Equal(1, lines.Count(l => l.StartsWith("up --setup-key bad-key --management-url http://127.0.0.1:1")));
        Assert.Contains(lines, l => l.StartsWith("up --setup-key good-key"));
        // The last call to the CLI was "down".
        Assert.Equal("down", lines[^1]);
    }
}
