using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using IxvoRia.Api.Configuration;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services;

/// <summary>
/// Thin HTTP forwarder from the local API to the central licensing server's
/// /api/support/* endpoints. Looks up the current Core license key from
/// LicenseService and attaches it as X-License-Key on every forwarded request.
/// </summary>
public class SupportProxyService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly IHttpClientFactory _httpFactory;
    private readonly IOptions<AppSettings> _settings;
    private readonly LicenseService _licenseService;
    private readonly ILogger<SupportProxyService> _logger;

    public SupportProxyService(
        IHttpClientFactory httpFactory,
        IOptions<AppSettings> settings,
        LicenseService licenseService,
        ILogger<SupportProxyService> logger)
    {
        _httpFactory = httpFactory;
        _settings = settings;
        _licenseService = licenseService;
        _logger = logger;
    }

    /// <summary>The downstream HTTP response, surfaced verbatim so the endpoint
    /// handler can write the exact same status code and JSON body the licensing
    /// server returned.</summary>
    public record ProxyResponse(int StatusCode, string ContentType, string Body);

    /// <summary>Forwards a request to the licensing server. Never throws on
    /// network/timeout failure — returns a 503-shaped response so callers can
    /// render an inline "support unreachable" state.</summary>
    public async Task<ProxyResponse> ForwardAsync(HttpMethod method, string path, byte[] body, CancellationToken ct)
    {
        var baseUrl = _settings.Value.LicensingServerUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            return Error(HttpStatusCode.ServiceUnavailable,
                "Licensing server is not configured.");
        }

        var licenseKey = _licenseService.CurrentLicenseKey;
        if (string.IsNullOrEmpty(licenseKey))
        {
            // A missing key stops the request before any network call, so the server never sees an
            // anonymous support request.
            return Error(HttpStatusCode.Unauthorized,
                "License is not activated on this device.");
        }

        using var client = _httpFactory.CreateClient();
        client.Timeout = Timeout;

        // The caller's path is appended after "/api/support", so it must begin with "/"; a path of
        // "tickets" would give "/api/supporttickets".
        var fullPath = "/api/support" + path;
        var url = baseUrl.TrimEnd('/') + fullPath;

        using var req = new HttpRequestMessage(method, url);
        req.Headers.Add("X-License-Key", licenseKey);
        // An empty body sends no content at all, so GET and DELETE requests carry no Content-Type
        // header.
        if (body.Length > 0)
        {
            req.Content = new ByteArrayContent(body)
            {
                Headers = { { "Content-Type", "application/json" } },
            };
        }

        try
        {
            using var res = await client.SendAsync(req, ct);
            var responseBody = await res.Content.ReadAsStringAsync(ct);
            // Falls back to JSON when the server sends no Content-Type, so the endpoint always has
            // a type to write.
            var contentType = res.Content.Headers.ContentType?.ToString() ?? "application/json";
            return new ProxyResponse((int)res.StatusCode, contentType, responseBody);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _logger.LogWarning(ex, "Support proxy: licensing server unreachable for {Method} {Path}", method, fullPath);
            return Error(HttpStatusCode.ServiceUnavailable,
                "Licensing server is unreachable. Try again later.");
        }
    }

    /// <summary>
    /// Builds the body as {"error": message} with the same shape for every locally generated
    /// failure.
    /// </summary>
    private static ProxyResponse Error(HttpStatusCode status, string message)
    {
        var body = JsonSerializer.Serialize(new { error = message });
        return new ProxyResponse((int)status, "application/json", body);
    }
}
