using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace IxvoRia.Api.Services;

/// <summary>
/// Thin client over the Tailscale public control-plane API. Covers tailnet
/// device management (list, routes, delete), ACL tag-owner inspection, and
/// auth-key creation.
///
/// Authentication is a Tailscale API token passed in from the caller — this
/// service never persists it.
///
/// The token argument can be EITHER:
///   • a permanent personal-access token (`tskey-api-...`) — used as-is
///   • an OAuth client from a Settings → OAuth trust credential
///     (`tskey-client-...`) — exchanged at the OAuth endpoint for a
///     1-hour access token, cached and refreshed on demand.
/// </summary>
public class TailscaleApiService
{
    public const string DefaultApiBaseUrl = "https://api.tailscale.com";
    private readonly IHttpClientFactory _httpFactory;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Microsoft.Extensions.Options.IOptions<IxvoRia.Api.Configuration.AppSettings> _settings;

    /// <summary>IxvoRia:TailscaleApiUrl, else <see cref="DefaultApiBaseUrl"/>.</summary>
    private string _apiBaseUrl => string.IsNullOrWhiteSpace(_settings.Value.TailscaleApiUrl) ? DefaultApiBaseUrl : _settings.Value.TailscaleApiUrl;

    public TailscaleApiService(IHttpClientFactory httpFactory,
        Microsoft.Extensions.Options.IOptions<IxvoRia.Api.Configuration.AppSettings> settings)
    {
        _httpFactory = httpFactory;
        _settings = settings;
    }

    private async Task<HttpClient> BuildAsync(string apiToken, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient();
        // The trailing slash on "/api/v2/" is required so relative paths like "tailnet/..." append
        // to it instead of replacing the "v2" segment.
        http.BaseAddress = new Uri(_apiBaseUrl.TrimEnd('/') + "/api/v2/");
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", await ResolveBearerAsync(apiToken, ct));
        http.Timeout = TimeSpan.FromSeconds(10);
        return http;
    }

    // ── OAuth token exchange ───────────────────────────────────────
    //
    // Tailscale OAuth clients (tskey-client-...) are sent as client_secret,
    // but only on the /oauth/token endpoint. Every other endpoint requires an
    // access_token minted from that exchange — typically valid for 3600 s.
    // We cache the token in memory and refresh it shortly before expiry.

    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _cachedBearer;
    private string? _cachedBearerForSecret;
    private DateTimeOffset _cachedBearerExpiresAt = DateTimeOffset.MinValue;

    private async Task<string> ResolveBearerAsync(string apiToken, CancellationToken ct)
    {
        // Any token without the client prefix is used directly as the bearer, with no exchange and
        // no caching.
        if (!apiToken.StartsWith("tskey-client-", StringComparison.Ordinal))
            return apiToken; // permanent personal access token — pass through

        // The lock serializes exchanges so concurrent callers with an expired token mint it once;
        // waiting honours the cancellation token.
        await _tokenLock.WaitAsync(ct);
        try
        {
            // The cache is reused only for the same client secret and only while more than one
            // minute of validity remains; a different secret forces a new exchange.
            if (_cachedBearer is not null && _cachedBearerForSecret == apiToken
                && _cachedBearerExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
                return _cachedBearer;

            var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(10);
            var body = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_secret", apiToken),
            });
            // The exchange posts to the same API host as every other call.
            var resp = await http.PostAsync(
                _apiBaseUrl.TrimEnd('/') + "/api/v2/oauth/token", body, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync(ct);
                // A failed exchange throws and leaves the previous cache untouched.
                throw new HttpRequestException(
                    $"Tailscale OAuth token exchange returned {(int)resp.StatusCode}: {errBody}");
            }

            var raw = await resp.Content.ReadAsStringAsync(ct);
            var dto = JsonSerializer.Deserialize<OAuthTokenDto>(raw, JsonOpts)
                ?? throw new InvalidOperationException("Tailscale returned an empty OAuth response");
            if (string.IsNullOrEmpty(dto.AccessToken))
                throw new InvalidOperationException("Tailscale OAuth response missing access_token");

            _cachedBearer = dto.AccessToken;
            _cachedBearerForSecret = apiToken;
            // Thirty seconds are shaved off the server's lifetime, with a floor of 60 s:
            // expires_in 3600 gives 3570 s, while 0 or a missing value still gives 60 s.
            _cachedBearerExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, dto.ExpiresIn - 30));
            return dto.AccessToken;
        }
        finally { _tokenLock.Release(); }
    }

    private record OAuthTokenDto
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; init; } = "";
        [JsonPropertyName("expires_in")]   public int ExpiresIn { get; init; }
        [JsonPropertyName("token_type")]   public string TokenType { get; init; } = "";
    }

    // ── Devices ────────────────────────────────────────────────────

    /// <summary>GET /api/v2/tailnet/{tailnet}/devices?fields=all</summary>
    public async Task<List<TailscaleDevice>> GetDevicesAsync(
        string apiToken, string tailnet, CancellationToken ct)
    {
        var http = await BuildAsync(apiToken, ct);
        var resp = await http.GetAsync(
            $"tailnet/{Uri.EscapeDataString(tailnet)}/devices?fields=all", ct);
        resp.EnsureSuccessStatusCode();
        var raw = await resp.Content.ReadAsStringAsync(ct);
        var dto = JsonSerializer.Deserialize<DeviceListDto>(raw, JsonOpts);
        // A null or empty JSON document yields an empty list instead of null.
        return dto?.Devices ?? new List<TailscaleDevice>();
    }

    private record DeviceListDto
    {
        public List<TailscaleDevice> Devices { get; init; } = new();
    }

    /// <summary>POST /api/v2/device/{id}/routes — authorize or unauthorize subnet routes.</summary>
    public async Task SetDeviceRoutesAsync(
        string apiToken, string deviceId, IEnumerable<string> routes, CancellationToken ct)
    {
        var http = await BuildAsync(apiToken, ct);
        // The array replaces the device's approved routes, so routes left out are unapproved; an
        // empty sequence clears them all.
        var body = new { routes = routes.ToArray() };
        var content = new StringContent(
            JsonSerializer.Serialize(body, JsonOpts),
            Encoding.UTF8,
            "application/json");
        var resp = await http.PostAsync(
            $"device/{Uri.EscapeDataString(deviceId)}/routes", content, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"Tailscale SetDeviceRoutes returned {(int)resp.StatusCode}: {err}");
        }
    }

    /// <summary>DELETE /api/v2/device/{id} — remove the device from the tailnet.</summary>
    public async Task DeleteDeviceAsync(string apiToken, string deviceId, CancellationToken ct)
    {
        var http = await BuildAsync(apiToken, ct);
        var resp = await http.DeleteAsync(
            $"device/{Uri.EscapeDataString(deviceId)}", ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>GET /api/v2/device/{id}/routes — the advertised, approved, and enabled routes for a
    /// device. Needed because a device API response doesn't include the advertised subnet list in
    /// the `fields=all` query; only the enabled list.</summary>
    public async Task<TailscaleDeviceRoutes> GetDeviceRoutesAsync(
        string apiToken, string deviceId, CancellationToken ct)
    {
        var http = await BuildAsync(apiToken, ct);
        var resp = await http.GetAsync(
            $"device/{Uri.EscapeDataString(deviceId)}/routes", ct);
        resp.EnsureSuccessStatusCode();
        var raw = await resp.Content.ReadAsStringAsync(ct);
        // A "null" body yields an empty routes object rather than null.
        return JsonSerializer.Deserialize<TailscaleDeviceRoutes>(raw, JsonOpts)
            ?? new TailscaleDeviceRoutes();
    }

    // ── ACL tag management ─────────────────────────────────────────

    public const string IxvoRiaTag = "tag:ixvoria";

    /// <summary>Ensure the given tag exists in the tailnet ACL's tagOwners.
    /// Adds it if missing so the next auth-key we mint with that tag succeeds.</summary>
    public async Task EnsureTagOwnerAsync(
        string apiToken, string tailnet, string tag, CancellationToken ct)
    {
        // The ACL carries an etag for updates, so fetch fresh and
        // only post when we actually need to add.
        var http = await BuildAsync(apiToken, ct);
        using var getReq = new HttpRequestMessage(HttpMethod.Get,
            $"tailnet/{Uri.EscapeDataString(tailnet)}/acl");
        // The default Accept header is replaced so the ACL comes back as JSON that JsonNode can
        // parse.
        getReq.Headers.Accept.Clear();
        getReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var getResp = await http.SendAsync(getReq, ct);
        if (!getResp.IsSuccessStatusCode)
        {
            var errBody = await getResp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"Tailscale GetAcl returned {(int)getResp.StatusCode}: {errBody}");
        }
        var etag = getResp.Headers.ETag?.Tag;
        var raw = await getResp.Content.ReadAsStringAsync(ct);

        // A body that parses to JSON null throws here; a body that is not an object throws from
        // AsObject.
        var doc = JsonNode.Parse(raw)?.AsObject()
            ?? throw new InvalidOperationException("Tailscale ACL response was not a JSON object");

        // tagOwners: { "tag:name": ["autogroup:admin"] }
        var tagOwners = doc["tagOwners"]?.AsObject();
        // Returns without writing when the tag already has owners, whatever those owners are, so
        // existing entries are never overwritten.
        if (tagOwners is not null && tagOwners.ContainsKey(tag)) return;

        if (tagOwners is null)
        {
            tagOwners = new JsonObject();
            doc["tagOwners"] = tagOwners;
        }
        // A new tag is owned by "autogroup:admin" only.
        tagOwners[tag] = new JsonArray("autogroup:admin");

        // Post the whole document back (Tailscale ACL API is replace-on-update).
        var content = new StringContent(doc.ToJsonString(), Encoding.UTF8, "application/json");
        using var postReq = new HttpRequestMessage(HttpMethod.Post,
            $"tailnet/{Uri.EscapeDataString(tailnet)}/acl")
        {
            Content = content,
        };
        // If-Match guards the update against lost-update races.
        if (!string.IsNullOrEmpty(etag)) postReq.Headers.TryAddWithoutValidation("If-Match", etag);
        using var postResp = await http.SendAsync(postReq, ct);
        if (!postResp.IsSuccessStatusCode)
        {
            var err = await postResp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"Tailscale UpdateAcl returned {(int)postResp.StatusCode}: {err}");
        }
    }

    // ── Auth keys ──────────────────────────────────────────────────

    /// <summary>POST /api/v2/tailnet/{tailnet}/keys — mint a single-use,
    /// non-ephemeral, preauthorized auth key tagged tag:ixvoria, expiry 24 h.</summary>
    public async Task<string> CreateAuthKeyAsync(
        string apiToken, string tailnet, string description, CancellationToken ct)
    {
        var http = await BuildAsync(apiToken, ct);
        var body = new
        {
            capabilities = new
            {
                devices = new
                {
                    create = new
                    {
                        reusable  = false,
                        ephemeral = false,
                        preauthorized = true,
                        tags = new[] { IxvoRiaTag },
                    },
                },
            },
            expirySeconds = 60 * 60 * 24,
            description,
        };
        var content = new StringContent(
            JsonSerializer.Serialize(body, JsonOpts),
            Encoding.UTF8,
            "application/json");
        var resp = await http.PostAsync(
            $"tailnet/{Uri.EscapeDataString(tailnet)}/keys", content, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"Tailscale CreateAuthKey returned {(int)resp.StatusCode}: {err}");
        }
        var raw = await resp.Content.ReadAsStringAsync(ct);
        var dto = JsonSerializer.Deserialize<AuthKeyDto>(raw, JsonOpts)
            ?? throw new InvalidOperationException("Tailscale returned an empty auth-key response");
        // A response without a key value is treated as failure so callers never receive an empty
        // key.
        if (string.IsNullOrEmpty(dto.Key))
            throw new InvalidOperationException("Tailscale response did not include the auth-key value");
        return dto.Key;
    }

    /// <summary>
    /// Only Key is used; Id is read but returned to no one.
    /// </summary>
    private record AuthKeyDto(string Id, string Key);
}
