using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Services.Provisioning;
using IxvoRia.Api.Services.RcAstro;
using IxvoRia.Stubs.NetBirdManagement;
using IxvoRia.Stubs.TailscaleApi;
using IxvoRia.Stubs.ToolDownloads;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IxvoRia.Tests.Server;

/// <summary>Remote access over the NetBird and Tailscale stand-ins; optional tools from the download stand-in.</summary>
[Collection("server")]
public class RemoteAccessAndToolApiTests(ServerFixture server)
{
    private HttpClient Http => server.Client;
    private AppSettings Settings => server.App.Services.GetRequiredService<IOptions<AppSettings>>().Value;

    /// <summary>The stand-in command-line clients in stubs/.</summary>
    private static string Stub(string path)
    {
        // Walks up from the test binaries' folder to the first folder holding the solution file.
        // The trailing slash is trimmed so each step goes up a level: "/repo/tests/bin/Debug/"
        // trims to "/repo/tests/bin/Debug" and steps to "/repo/tests/bin".
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "IxvoRia.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return Path.Combine(dir, "stubs", path);
    }

    /// <summary>Turns <paramref name="provider"/> on with <paramref name="part"/>, waits until its client runs and its route sync
    /// finds this machine through the management API, then turns it off.</summary>
    private async Task ConnectAndLeaveAsync(string provider, object part)
    {
        // Reads only the section of the remote-access response named by the provider key, such as
        // "netBird" or "tailscale".
        async Task<JsonElement> Status() => (await (await Http.GetAsync("/api/remote-access")).JsonAsync()).GetProperty(provider);
        // Polls the status through ServerApi.UntilAsync until holds is true, and returns that
        // helper's result for the assertions.
        Task<bool> Eventually(Func<JsonElement, bool> holds) => ServerApi.UntilAsync(async () => holds(await Status()), 40);
        // The settings part is keyed by the provider name, so the same helper sends either
        // provider's shape, for example { provider: "netBird", netBird: {...} }.
        var body = new Dictionary<string, object> { ["provider"] = provider, [provider] = part };
        try
        {
            await Http.PutAsJsonAsync("/api/remote-access", body);
            // The failure message carries the last status JSON, so a timeout shows which state the
            // client was stuck in.
            Assert.True(await Eventually(s => s.GetProperty("status").GetProperty("state").GetString() == "running"), (await Status()).ToString());
            // Saved again, as a "Reconfigure" does: the client stays up and the route sync looks for this machine once more.
            await Http.PutAsJsonAsync("/api/remote-access", body);
            // Either finished route-sync state passes.
            Assert.True(await Eventually(s => s.GetProperty("routeSync").GetProperty("state").GetString() is "notelescopes" or "synced"), (await Status()).ToString());
        }
        finally
        {
            // Inside finally so a failed assertion still turns the provider off; the disabled
            // check below runs only when the steps above succeeded.
            await Http.PutAsJsonAsync("/api/remote-access", new { provider = "none" });
        }
        Assert.True(await Eventually(s => s.GetProperty("status").GetProperty("state").GetString() == "disabled"));
    }

    [Fact]
    public async Task NetBird_joins_through_its_management_stand_in_and_leaves_when_turned_off()
    {
        // Port 0 lets the system pick a free port; the bound address is read back from Urls.
        await using var management = await NetBirdManagement.StartAsync("http://127.0.0.1:0");
        var url = management.Urls.First();
        using var admin = new HttpClient { DefaultRequestHeaders = { Authorization = new("Token", "admin") } };
        // Mints a one-off setup key with the admin token, for the server to join with.
        var key = (await (await admin.PostAsJsonAsync(url + "/api/setup-keys", new { name = "test", type = "one-off" })).JsonAsync()).GetProperty("key").GetString();
        var saved = Settings.NetBirdCliPath;
        Settings.NetBirdCliPath = Stub("netbird/netbird");
        try
        {
            await ConnectAndLeaveAsync("netBird", new { managementUrl = url, setupKey = key, apiToken = "admin" });
        }
        finally
        {
            Settings.NetBirdCliPath = saved;
        }
        // Single requires exactly one registered peer. After leaving, it must carry this machine's
        // hostname and no longer be connected.
        var peer = (await (await admin.GetAsync(url + "/api/peers")).JsonAsync()).EnumerateArray().Single();
        Assert.Equal((Environment.MachineName, false), (peer.GetProperty("hostname").GetString(), peer.GetProperty("connected").GetBoolean()));
    }

    /// <summary>Runs <paramref name="body"/> with the Tailscale settings pointed at the stand-in clients and at a control
    /// stand-in, whose address it is given.</summary>
    private async Task WithTailscaleStandInAsync(Func<string, Task> body)
    {
        await using var control = await TailscaleApi.StartAsync("http://127.0.0.1:0");
        var url = control.Urls.First();
        // The daemon's identity on this machine (outside the system folder): put aside for the test.
        const string state = "/var/lib/tailscale/tailscaled.state";
        var kept = File.Exists(state) ? await File.ReadAllBytesAsync(state) : null;
        if (kept is not null) File.Delete(state);
        var saved = (Settings.TailscaleCliPath, Settings.TailscaledPath, Settings.TailscaleApiUrl);
        (Settings.TailscaleCliPath, Settings.TailscaledPath, Settings.TailscaleApiUrl) = (Stub("tailscale/tailscale"), Stub("tailscale/tailscaled"), url);
        try
        {
            await body(url);
        }
        finally
        {
            (Settings.TailscaleCliPath, Settings.TailscaledPath, Settings.TailscaleApiUrl) = saved;
            // Removes whatever the test wrote before restoring the held bytes; if no file existed
            // beforehand, none is left afterwards.
            if (File.Exists(state)) File.Delete(state);
            if (kept is not null) await File.WriteAllBytesAsync(state, kept);
        }
    }

    [Fact]
    public Task Tailscale_logs_in_with_a_key_minted_at_its_control_stand_in_and_stops_when_turned_off() =>
        WithTailscaleStandInAsync(url => ConnectAndLeaveAsync("tailscale", new { loginServer = url, apiToken = "tskey-client-test" }));

    [Fact]
    public Task Tailscale_logs_in_again_with_an_auth_key_saved_while_it_runs() => WithTailscaleStandInAsync(async url =>
    {
        using var admin = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", "tskey-api-test") } };
        async Task<int> Devices() => (await (await admin.GetAsync(url + "/api/v2/tailnet/-/devices")).JsonAsync()).GetProperty("devices").GetArrayLength();
        async Task<string?> State() => (await (await Http.GetAsync("/api/remote-access")).JsonAsync()).GetProperty("tailscale").GetProperty("status").GetProperty("state").GetString();
        try
        {
            await Http.PutAsJsonAsync("/api/remote-access", new { provider = "tailscale", tailscale = new { loginServer = url, apiToken = "tskey-client-rekey" } });
            Assert.True(await ServerApi.UntilAsync(async () => await State() == "running", 40));
            Assert.Equal(1, await Devices());
            // Mints an auth key tagged for the server's devices, to be saved while the client is
            // already running.
            var key = (await (await admin.PostAsJsonAsync(url + "/api/v2/tailnet/-/keys",
                new { capabilities = new { devices = new { create = new { tags = new[] { "tag:ixvoria" } } } } })).JsonAsync()).GetProperty("key").GetString();
            // Same login server and API token as before; only the added authKey differs.
            await Http.PutAsJsonAsync("/api/remote-access", new { provider = "tailscale", tailscale = new { loginServer = url, apiToken = "tskey-client-rekey", authKey = key } });
            // The new key logs this machine in as a node of its own.
            Assert.True(await ServerApi.UntilAsync(async () => await Devices() == 2, 40));
        }
        finally
        {
            await Http.PutAsJsonAsync("/api/remote-access", new { provider = "none" });
            await ServerApi.UntilAsync(async () => await State() == "disabled", 40);
            // Clears the saved auth key in the database so later tests do not log in with it.
            await server.InDbAsync(db => db.UserSettings.First().TailscaleAuthKey = null);
        }
    });

    [Fact]
    public async Task GraXpert_and_the_RC_Astro_tools_install_from_their_downloads()
    {
        await using var downloads = await ToolDownloads.StartAsync("http://127.0.0.1:0");
        var url = downloads.Urls.First();
        var saved = (Settings.GraxpertDownloadUrl, Settings.RcAstroDownloadUrl);
        (Settings.GraxpertDownloadUrl, Settings.RcAstroDownloadUrl) = (url + "/graxpert.zip", url + "/rc-astro.tar.gz");
        try
        {
            foreach (var tool in new[] { "graxpert", "rc-astro" })
            {
                // Install answers 202 and carries on in the background. Polling stops on "Failed"
                // as well as "Ready", so a broken install ends the wait early and fails on the
                // assertion below.
                Assert.Equal(HttpStatusCode.Accepted, (await Http.PostAsync($"/api/optional-tools/{tool}/install", null)).StatusCode);
                string? status = null;
                await ServerApi.UntilAsync(async () =>
                    (status = (await (await Http.GetAsync($"/api/optional-tools/{tool}")).JsonAsync()).GetProperty("status").GetString()) is "Ready" or "Failed", 10);
                Assert.Equal("Ready", status);
            }
            var rc = await (await Http.GetAsync("/api/rc-astro?live=true")).JsonAsync();
            // With live=true, the RC status must report the tools as Ready.
            Assert.Equal("Ready", rc.GetProperty("state").GetString());
            // The stand-in activates nothing.
            Assert.Equal(["blurx:False", "noisex:False", "starx:False"],
                rc.GetProperty("products").EnumerateArray().Select(p => $"{p.GetProperty("key")}:{p.GetProperty("usable")}"));
        }
        finally
        {
            (Settings.GraxpertDownloadUrl, Settings.RcAstroDownloadUrl) = saved;
            var tools = server.App.Services.GetRequiredService<OptionalToolEnvironment>();
            // Deletes the installed tool folders and drops the cached RC status, so later tests
            // see the tools uninstalled.
            foreach (var tool in new[] { "graxpert", "rc-astro" })
                if (Directory.Exists(tools.ToolDirectory(tool))) Directory.Delete(tools.ToolDirectory(tool), true);
            server.App.Services.GetRequiredService<IRcAstroCli>().ForgetStatus();
        }
    }
}
