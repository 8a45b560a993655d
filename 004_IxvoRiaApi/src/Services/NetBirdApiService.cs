/*
 * Wraps a remote management REST API for listing peers, routes and groups, creating and deleting
 * routes, deleting peers and issuing setup keys. Each public method calls Build for a fresh client
 * from the given URL and token and sends one request. It then throws on a non-success status or
 * deserializes the JSON body through the shared JsonOpts into the records declared here. Only the
 * Key of the private setup-key DTO leaves the service.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxvoRia.Api.Services;

/// <summary>
/// String properties default to empty, so a field absent from the JSON reads as "" rather than
/// null.
/// </summary>
public record NetBirdPeer
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Hostname { get; init; } = "";
    public string Ip { get; init; } = "";
    public bool Connected { get; init; }
    public string Os { get; init; } = "";
}

public record NetBirdRoute
{
    public string Id { get; init; } = "";
    public string Description { get; init; } = "";
    public string Network { get; init; } = "";

    /// <summary>
    /// The explicit name equals what SnakeCaseLower would produce for NetworkId, and reads are
    /// case-insensitive in any case.
    /// </summary>
    [JsonPropertyName("network_id")]
    public string NetworkId { get; init; } = "";

    /// <summary>
    /// Peer and PeerName are nullable, so a route without them deserializes with null here.
    /// </summary>
    public string? Peer { get; init; }

    [JsonPropertyName("peer_name")]
    public string? PeerName { get; init; }

    public bool Enabled { get; init; }
}

public record NetBirdGroup
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
}

/// <summary>
/// GroupIds is sent as the "groups" array of the create-route payload.
/// </summary>
public record CreateRouteArgs(
    string Description,
    string Network,
    string NetworkId,
    string PeerId,
    string[] GroupIds);

/// <summary>
/// Thin HttpClient wrapper around NetBird's management API.
/// All methods take credentials per-call — nothing is stored in this service.
/// </summary>
public class NetBirdApiService
{
    private readonly IHttpClientFactory _httpFactory;

    public NetBirdApiService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// Trailing slashes are trimmed before "/api/" is appended, so a URL given with or without them
    /// yields one base ending in "/api/". That final slash makes relative paths such as "peers"
    /// resolve beneath the api segment instead of replacing it.
    /// </summary>
    private HttpClient Build(string managementUrl, string apiToken)
    {
        var http = _httpFactory.CreateClient();
        http.BaseAddress = new Uri(managementUrl.TrimEnd('/') + "/api/");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", apiToken);
        http.Timeout = TimeSpan.FromSeconds(10);
        return http;
    }

    /// <summary>
    /// SnakeCaseLower plus case-insensitive matching maps JSON keys like "peer_name" onto the
    /// records. WhenWritingNull drops null values from outgoing payloads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public async Task<List<NetBirdPeer>> GetPeersAsync(string managementUrl, string apiToken, CancellationToken ct)
    {
        var http = Build(managementUrl, apiToken);
        var resp = await http.GetAsync("peers", ct);
        // A non-success status throws here, before any parsing; a body of JSON null becomes an
        // empty list.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<List<NetBirdPeer>>(json, JsonOpts) ?? [];
    }

    public async Task<List<NetBirdRoute>> GetRoutesAsync(string managementUrl, string apiToken, CancellationToken ct)
    {
        var http = Build(managementUrl, apiToken);
        var resp = await http.GetAsync("routes", ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<List<NetBirdRoute>>(json, JsonOpts) ?? [];
    }

    public async Task<List<NetBirdGroup>> GetGroupsAsync(string managementUrl, string apiToken, CancellationToken ct)
    {
        var http = Build(managementUrl, apiToken);
        var resp = await http.GetAsync("groups", ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<List<NetBirdGroup>>(json, JsonOpts) ?? [];
    }

    public async Task<NetBirdRoute> CreateRouteAsync(string managementUrl, string apiToken, CreateRouteArgs args, CancellationToken ct)
    {
        var http = Build(managementUrl, apiToken);
        // Anonymous-object property names are already snake_case, so the naming policy leaves them
        // unchanged. Enabled, keep_route and metric are fixed for every created route.
        var payload = new
        {
            description = args.Description,
            network = args.Network,
            network_id = args.NetworkId,
            peer = args.PeerId,
            enabled = true,
            keep_route = true,
            metric = 9999,
            groups = args.GroupIds,
        };
        var content = new StringContent(JsonSerializer.Serialize(payload, JsonOpts), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("routes", content, ct);
        // Unlike the Get methods, a failure reads the response body into the exception message
        // together with the numeric status code.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"NetBird CreateRoute returned {(int)resp.StatusCode}: {body}");
        }
        var json = await resp.Content.ReadAsStringAsync(ct);
        // The null-forgiving operator means a JSON null body returns null despite the non-nullable
        // return type.
        return JsonSerializer.Deserialize<NetBirdRoute>(json, JsonOpts)!;
    }

    public async Task DeleteRouteAsync(string managementUrl, string apiToken, string routeId, CancellationToken ct)
    {
        var http = Build(managementUrl, apiToken);
        var resp = await http.DeleteAsync($"routes/{routeId}", ct);
        // Success returns without reading any body; any other status throws.
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeletePeerAsync(string managementUrl, string apiToken, string peerId, CancellationToken ct)
    {
        var http = Build(managementUrl, apiToken);
        var resp = await http.DeleteAsync($"peers/{peerId}", ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<string> CreateSetupKeyAsync(string managementUrl, string apiToken, string name, CancellationToken ct)
    {
        var http = Build(managementUrl, apiToken);
        // Requests a one-off key that expires in 86400 seconds (24 hours), has a usage limit of 1
        // and has no auto groups.
        var payload = new
        {
            name,
            type = "one-off",
            expires_in = 86400,
            auto_groups = Array.Empty<string>(),
            usage_limit = 1,
        };
        var content = new StringContent(JsonSerializer.Serialize(payload, JsonOpts), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("setup-keys", content, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"NetBird CreateSetupKey returned {(int)resp.StatusCode}: {body}");
        }
        var json = await resp.Content.ReadAsStringAsync(ct);
        // Two separate failures are distinguished: a null parsed body, and a response whose key is
        // missing or empty.
        var parsed = JsonSerializer.Deserialize<NetBirdSetupKeyDto>(json, JsonOpts)
            ?? throw new InvalidOperationException("NetBird returned an empty setup-key response");
        if (string.IsNullOrEmpty(parsed.Key))
        {
            throw new InvalidOperationException("NetBird response did not include the setup-key value");
        }
        return parsed.Key;
    }

    /// <summary>
    /// Only Key is read by CreateSetupKeyAsync; Id and Name are deserialized but unused.
    /// </summary>
    private record NetBirdSetupKeyDto(string Id, string Key, string Name);
}
