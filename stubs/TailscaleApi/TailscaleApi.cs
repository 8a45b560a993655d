// Stands in for Tailscale's control plane (api.tailscale.com and the login server), by default on
// 127.0.0.1:5033: the REST calls TailscaleApiService makes under /api/v2/ (the OAuth token exchange,
// devices and their routes, the ACL's tag owners, auth keys), and under /client/ the login, routes and
// keep-alive of the tailscale and tailscaled stand-ins (stubs/tailscale), which the real client makes
// over its own protocol. One tailnet, kept in memory; a device counts as connected while its daemon
// has reported within the last 10 s.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Stubs.TailscaleApi;

public static class TailscaleApi
{
    public static void Main(string[] args) =>
        StartAsync($"http://127.0.0.1:{args.FirstOrDefault() ?? "5033"}").GetAwaiter().GetResult().WaitForShutdown();

    /// <summary>Serves on <paramref name="urls"/> until the returned app is stopped.</summary>
    public static async Task<WebApplication> StartAsync(string urls)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var net = new Tailnet();

        // OAuth clients trade their secret for an hour's access token; personal API tokens are used as they are.
        app.MapPost("/api/v2/oauth/token", async (HttpRequest request) =>
        {
            var secret = (await request.ReadFormAsync())["client_secret"].ToString();
            // Any secret with the tskey-client- prefix gets a token here, and client_id is never
            // read; the real endpoint checks that the client ID and secret belong to an existing
            // OAuth client.
            if (!secret.StartsWith("tskey-client-")) return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var token = "tskey-access-" + Guid.NewGuid().ToString("N");
            net.Locked(t => t.AccessTokens.Add(token));
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });
        var api = app.MapGroup("/api/v2").AddEndpointFilter(async (context, next) =>
        {
            var auth = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
            // Any bearer token with the tskey-api- prefix is let through without looking it up,
            // unlike the real API, which accepts only keys that exist and are not revoked or
            // expired.
            return token.StartsWith("tskey-api-") || net.Locked(t => t.AccessTokens.Contains(token))
                ? await next(context)
                : Results.Json(new { message = "API token invalid" }, statusCode: 401);
        });
        // The {tailnet} segment is ignored on every route, so any name reaches the single
        // in-memory tailnet.
        api.MapGet("/tailnet/{tailnet}/devices", (string tailnet) => net.Locked(t => new { devices = t.Devices.ToList() }));
        api.MapDelete("/device/{id}", (string id) => net.Locked(t => t.Devices.RemoveAll(d => d.Id == id) > 0 ? Results.Ok() : NotFound()));
        api.MapGet("/device/{id}/routes", (string id) => net.Locked(t => Routes(t.Devices.FirstOrDefault(d => d.Id == id))));
        api.MapPost("/device/{id}/routes", (string id, RoutesRequest body) => net.Locked(t =>
        {
            var device = t.Devices.FirstOrDefault(d => d.Id == id);
            if (device is not null) device.ApprovedRoutes = body.Routes ?? [];
            return Routes(device);
        }));
        api.MapGet("/tailnet/{tailnet}/acl", (string tailnet, HttpResponse response) => net.Locked(t =>
        {
            response.Headers.ETag = t.ETag;
            return Results.Text(t.Policy.ToJsonString(), "application/json");
        }));
        api.MapPost("/tailnet/{tailnet}/acl", async (string tailnet, HttpRequest request, HttpResponse response) =>
        {
            var policy = await JsonNode.ParseAsync(request.Body) as JsonObject;
            return net.Locked(t =>
            {
                if (policy is null) return Results.Json(new { message = "the policy is not a JSON object" }, statusCode: 400);
                if (request.Headers.IfMatch.ToString() is { Length: > 0 } match && match != t.ETag)
                    return Results.Json(new { message = "precondition failed, invalid old hash" }, statusCode: 412);
                // Any JSON object is stored as the policy without checking it; the real endpoint
                // also accepts HuJSON and rejects a policy that fails validation with 400.
                t.Policy = policy;
                response.Headers.ETag = t.ETag;
                return Results.Text(t.Policy.ToJsonString(), "application/json");
            });
        });
        // A key may only carry tags the policy gives an owner.
        api.MapPost("/tailnet/{tailnet}/keys", async (string tailnet, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var create = body?["capabilities"]?["devices"]?["create"];
            var tags = create?["tags"]?.AsArray().Select(n => n!.GetValue<string>()).ToArray() ?? [];
            return net.Locked(t =>
            {
                var owners = t.Policy["tagOwners"] as JsonObject;
                if (tags.Where(tag => owners?.ContainsKey(tag) != true).ToArray() is { Length: > 0 } invalid)
                    return Results.Json(new { message = $"requested tags [{string.Join(", ", invalid)}] are invalid or not permitted" }, statusCode: 400);
                var id = "k" + RandomNumberGenerator.GetHexString(10, lowercase: true);
                var key = new AuthKey(id, $"tskey-auth-{id}-{RandomNumberGenerator.GetHexString(24, lowercase: true)}",
                    create?["reusable"]?.GetValue<bool>() == true, tags,
                    DateTimeOffset.UtcNow.AddSeconds(body?["expirySeconds"]?.GetValue<int>() ?? 90 * 86400));
                t.Keys.Add(key);
                return Results.Json(new { id, key = key.Key, created = DateTimeOffset.UtcNow, expires = key.Expires,
                    capabilities = body?["capabilities"], description = body?["description"]?.GetValue<string>() });
            });
        });

        // The client's own calls: log in with an unspent auth key or as a node that is still on the tailnet.
        app.MapPost("/client/register", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return net.Locked(t =>
            {
                var device = t.Devices.FirstOrDefault(d => d.Id == form["node"]);
                if (form["authkey"].ToString() is { Length: > 0 } secret)
                {
                    var key = t.Keys.FirstOrDefault(k => k.Key == secret);
                    if (key is null || key.Expires < DateTimeOffset.UtcNow || (key.Used && !key.Reusable))
                        return Results.Text("invalid key: unable to validate API key", statusCode: 401);
                    var asked = form["tags"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                    if (asked.Except(key.Tags).ToArray() is { Length: > 0 } invalid)
                        return Results.Text($"requested tags [{string.Join(", ", invalid)}] are invalid or not permitted", statusCode: 400);
                    key.Used = true;
                    var id = RandomNumberGenerator.GetInt32(100_000_000, int.MaxValue).ToString();
                    device = new Device { Id = id, NodeId = "n" + id, Addresses = [$"100.64.0.{t.Devices.Count + 1}"], Tags = key.Tags };
                    t.Devices.Add(device);
                }
                if (device is null) return Results.Text("node not found: log in again with an auth key", statusCode: 401);
                device.Hostname = form["hostname"].ToString();
                device.Name = device.Hostname + ".tailnet.ts.net";
                device.LastSeen = DateTimeOffset.UtcNow;
                return Results.Text($"{device.Id} {device.Addresses[0]}");
            });
        });
        app.MapPost("/client/ping", async (HttpRequest request) => await Client(request, net, (device, _) => device.LastSeen = DateTimeOffset.UtcNow));
        app.MapPost("/client/routes", async (HttpRequest request) => await Client(request, net,
            (device, form) => device.AdvertisedRoutes = form["routes"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)));

        await app.StartAsync();
        return app;
    }

    private static async Task<IResult> Client(HttpRequest request, Tailnet net, Action<Device, IFormCollection> change)
    {
        var form = await request.ReadFormAsync();
        return net.Locked(t =>
        {
            if (t.Devices.FirstOrDefault(d => d.Id == form["node"]) is not { } device) return NotFound();
            change(device, form);
            return Results.Ok();
        });
    }

    private static IResult Routes(Device? device) => device is null ? NotFound()
        : Results.Json(new { advertisedRoutes = device.AdvertisedRoutes, enabledRoutes = device.EnabledRoutes });

    private static IResult NotFound() => Results.Json(new { message = "not found" }, statusCode: 404);

    private sealed class Tailnet
    {
        public HashSet<string> AccessTokens { get; } = [];
        public List<Device> Devices { get; } = [];
        public List<AuthKey> Keys { get; } = [];
        /// <summary>A new tailnet's policy: everyone reaches everything, no tags declared.</summary>
        public JsonObject Policy { get; set; } = new() { ["acls"] = new JsonArray(new JsonObject
        {
            ["action"] = "accept", ["src"] = new JsonArray("*"), ["dst"] = new JsonArray("*:*"),
        }) };

        public string ETag => "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Policy.ToJsonString())))[..16].ToLowerInvariant() + "\"";

        public T Locked<T>(Func<Tailnet, T> work)
        {
            lock (this) return work(this);
        }
    }

    private sealed class Device
    {
        public string Id { get; init; } = "";
        public string NodeId { get; init; } = "";
        public string Name { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string[] Addresses { get; init; } = [];
        public string Os { get; init; } = "linux";
        public string User { get; init; } = "tagged-devices";
        public DateTimeOffset LastSeen { get; set; }
        public string[] AdvertisedRoutes { get; set; } = [];
        [System.Text.Json.Serialization.JsonIgnore] public string[] ApprovedRoutes { get; set; } = [];
        public string[] EnabledRoutes => AdvertisedRoutes.Intersect(ApprovedRoutes).ToArray();
        public string[] Tags { get; init; } = [];
        public bool ConnectedToControl => DateTimeOffset.UtcNow - LastSeen < TimeSpan.FromSeconds(10);
        /// <summary>
        /// Every device reports authorized here, whereas the real API reports false for a device
        /// waiting for approval on a tailnet that requires device approval.
        /// </summary>
        public bool Authorized => true;
    }

    private sealed class AuthKey(string id, string key, bool reusable, string[] tags, DateTimeOffset expires)
    {
        public string Id { get; } = id;
        public string Key { get; } = key;
        public bool Reusable { get; } = reusable;
        public string[] Tags { get; } = tags;
        public DateTimeOffset Expires { get; } = expires;
        public bool Used { get; set; }
    }

    private sealed record RoutesRequest(string[]? Routes);
}
