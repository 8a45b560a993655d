// Stands in for NetBird's management service (api.netbird.io), by default on 127.0.0.1:5032: the
// REST calls NetBirdApiService makes under /api/ with a "Token" header (peers, routes, groups, setup
// keys), and under /client/ the login and logout of the netbird command-line stand-in (stubs/netbird),
// which the real client makes over its own protocol. One account, kept in memory.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Stubs.NetBirdManagement;

public static class NetBirdManagement
{
    public static void Main(string[] args) =>
        StartAsync($"http://127.0.0.1:{args.FirstOrDefault() ?? "5032"}").GetAwaiter().GetResult().WaitForShutdown();

    /// <summary>Serves on <paramref name="urls"/> until the returned app is stopped.</summary>
    public static async Task<WebApplication> StartAsync(string urls)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var account = new Account();

        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() is { Length: > 6 } auth && auth.StartsWith("Token ")
                ? await next(context)
                : Results.Json(new { message = "token invalid", code = 401 }, statusCode: 401));
        api.MapGet("/peers", () => account.Locked(a => a.Peers.ToList()));
        api.MapDelete("/peers/{id}", (string id) => account.Locked(a => a.Peers.RemoveAll(p => p.Id == id) > 0 ? Results.Ok() : NotFound("peer")));
        api.MapGet("/routes", () => account.Locked(a => a.Routes.ToList()));
        api.MapDelete("/routes/{id}", (string id) => account.Locked(a => a.Routes.RemoveAll(r => r.Id == id) > 0 ? Results.Ok() : NotFound("route")));
        api.MapGet("/groups", () => account.Locked(a => new[] { new { id = Account.AllGroup, name = "All", peers_count = a.Peers.Count } }));
        api.MapPost("/routes", (RouteRequest r) => account.Locked(a =>
        {
            var peer = a.Peers.FirstOrDefault(p => p.Id == r.Peer);
            if (peer is null) return Results.Json(new { message = "peer not found", code = 422 }, statusCode: 422);
            if (r.Groups is not { Length: > 0 } || r.Groups.Any(g => g != Account.AllGroup))
                return Results.Json(new { message = "invalid groups", code = 422 }, statusCode: 422);
            var route = new Route(Account.NewId(), r.Description, r.Network, r.NetworkId, peer.Id, peer.Name, r.Enabled, r.KeepRoute, r.Metric, r.Groups);
            a.Routes.Add(route);
            return Results.Ok(route);
        }));
        api.MapPost("/setup-keys", (SetupKeyRequest r) => account.Locked(a =>
        {
            var key = new SetupKey(Account.NewId(), Guid.NewGuid().ToString().ToUpperInvariant(), r.Name, r.Type,
                r.Type == "one-off" ? 1 : r.UsageLimit, DateTimeOffset.UtcNow.AddSeconds(r.ExpiresIn > 0 ? r.ExpiresIn : 86400), r.AutoGroups ?? []);
            a.SetupKeys.Add(key);
            return Results.Ok(key);
        }));

        // The client's own calls: a peer that joined before logs in as itself; a new one spends a use of a valid setup key.
        app.MapPost("/client/login", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return account.Locked(a =>
            {
                var peer = a.Peers.FirstOrDefault(p => p.Id == form["peer"]);
                if (peer is null)
                {
                    var key = a.SetupKeys.FirstOrDefault(k => k.Key == form["setup_key"]);
                    if (key is not { Valid: true })
                        return Results.Text("couldn't add peer: setup key is invalid", statusCode: 401);
                    key.UsedTimes++;
                    peer = new Peer { Id = Account.NewId(), Ip = $"100.64.0.{a.Peers.Count + 1}" };
                    a.Peers.Add(peer);
                }
                (peer.Name, peer.Hostname, peer.Connected) = (form["name"].ToString(), form["hostname"].ToString(), true);
                return Results.Text($"{peer.Id} {peer.Ip}");
            });
        });
        app.MapPost("/client/logout", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return account.Locked(a =>
            {
                if (a.Peers.FirstOrDefault(p => p.Id == form["peer"]) is not { } peer) return NotFound("peer");
                peer.Connected = false;
                return Results.Ok();
            });
        });

        await app.StartAsync();
        return app;
    }

    private static IResult NotFound(string what) => Results.Json(new { message = what + " not found", code = 404 }, statusCode: 404);

    private sealed class Account
    {
        public const string AllGroup = "all";
        public List<Peer> Peers { get; } = [];
        public List<Route> Routes { get; } = [];
        public List<SetupKey> SetupKeys { get; } = [];

        public static string NewId() => Guid.NewGuid().ToString("N")[..20];

        public T Locked<T>(Func<Account, T> work)
        {
            lock (this) return work(this);
        }
    }

    private sealed class Peer
    {
        public string Id { get; init; } = "";
        public string Name { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string Ip { get; init; } = "";
        public bool Connected { get; set; }
        public string Os { get; init; } = "Linux";
    }

    private sealed record Route(string Id, string Description, string Network, string NetworkId, string Peer, string PeerName,
        bool Enabled, bool KeepRoute, int Metric, string[] Groups);

    private sealed record RouteRequest(string Description, string Network, string NetworkId, string Peer, bool Enabled,
        bool KeepRoute, int Metric, string[]? Groups);

    private sealed class SetupKey(string id, string key, string name, string type, int usageLimit, DateTimeOffset expires, string[] autoGroups)
    {
        public string Id { get; } = id;
        public string Key { get; } = key;
        public string Name { get; } = name;
        public string Type { get; } = type;
        public int UsageLimit { get; } = usageLimit;
        public int UsedTimes { get; set; }
        public DateTimeOffset Expires { get; } = expires;
        public string[] AutoGroups { get; } = autoGroups;
        public bool Valid => Expires > DateTimeOffset.UtcNow && (UsageLimit == 0 || UsedTimes < UsageLimit);
    }

    private sealed record SetupKeyRequest(string Name, string Type, int ExpiresIn, string[]? AutoGroups, int UsageLimit);
}
