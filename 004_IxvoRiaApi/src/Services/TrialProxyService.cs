/*
 * Forwards a trial request body to the configured licensing server's public trials endpoint. It
 * returns the upstream status, content type and body text unchanged so a caller can relay them. A
 * missing server URL, network failures and timeouts become a 503 response with a small JSON error
 * object instead of an exception.
 */
using System.Net;
using IxvoRia.Api.Configuration;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services;

public class TrialProxyService(
    IHttpClientFactory httpFactory,
    IOptions<AppSettings> settings,
    ILogger<TrialProxyService> logger)
{
    public async Task<ProxyResponse> RequestTrialAsync(byte[] body, CancellationToken ct)
    {
        var baseUrl = settings.Value.LicensingServerUrl;
        if (string.IsNullOrEmpty(baseUrl))
            return Error(HttpStatusCode.ServiceUnavailable, "Licensing server is not configured.");

        using var client = httpFactory.CreateClient();
        // The 15-second timeout is set on each newly created client.
        client.Timeout = Timeout;

        // Trailing slashes are trimmed so the joined path has exactly one separator.
        var url = baseUrl.TrimEnd('/') + "/api/public/trials";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(body) { Headers = { { "Content-Type", "application/json" } } }
        };

        try
        {
            using var res = await client.SendAsync(req, ct);
            var bytes = await res.Content.ReadAsStringAsync(ct);
            // When the upstream response has no content type, the body is labelled as JSON.
            var contentType = res.Content.Headers.ContentType?.ToString() ?? "application/json";
            // Non-success upstream statuses pass through as they are.
            return new ProxyResponse((int)res.StatusCode, contentType, bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Cancellation through ct also lands here, so it returns a 503 instead of propagating.
            logger.LogWarning(ex, "Trial proxy: licensing server unreachable");
            return Error(HttpStatusCode.ServiceUnavailable, "Licensing server is unreachable. Try again later.");
        }
    }

    private static ProxyResponse Error(HttpStatusCode status, string message)
    {
        // The anonymous object serialises to {"error": message}.
        var json = System.Text.Json.JsonSerializer.Serialize(new { error = message });
        return new ProxyResponse((int)status, "application/json", json);
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public record ProxyResponse(int StatusCode, string ContentType, string Body);
}
