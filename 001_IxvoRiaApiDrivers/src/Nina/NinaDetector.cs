using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Identifies NINA by its Advanced API, not by its HTTP port, so a port-only match cannot
/// attach an IxvoRia controller to a host that merely listens there.
///
/// <para>The identity check is the plugin's unauthenticated <c>/v2/api/version</c>
/// endpoint, which returns the running version. Trying that on a random host may waste a
/// short timeout, but it never acts on the result.</para>
/// </summary>
public sealed class NinaDetector : ITelescopeDetector
{
    public TelescopeType Type => TelescopeType.Nina;

    /// <summary>
    /// Ranks this detector against others that may answer on the same host.
    /// </summary>
    public int Priority => 75;

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    private readonly HttpClient _http;
    private readonly int _port;

    public NinaDetector(HttpClient? http = null, int port = NinaDriver.DefaultApiPort)
    {
        // Without a supplied client each detector owns its own HttpClient.
        _http = http ?? new HttpClient();
        _port = port;
    }

    public Task<bool> ProbeAsync(string ipAddress, CancellationToken ct) =>
        ProbeAsync(ipAddress, _port, ct);

    public async Task<bool> ProbeAsync(string ipAddress, int port, CancellationToken ct)
    {
        // Only literal IP addresses are probed; a host name returns false without any request.
        if (!IPAddress.TryParse(ipAddress, out _))
            return false;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 2-second timeout is linked to the caller's token, so whichever fires first ends
            // the probe.
            cts.CancelAfter(Timeout);

            // The version endpoint is the identity check; a non-success status alone rules the
            // host out.
            using var response = await _http.GetAsync($"http://{ipAddress}:{port}/v2/api/version", cts.Token);
            if (!response.IsSuccessStatusCode) return false;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            var root = doc.RootElement;
            // All of Success true, a string Response and a dotted version must hold, so another
            // JSON API on the port does not match.
            return root.TryGetProperty("Success", out var success)
                && success.ValueKind == JsonValueKind.True
                && root.TryGetProperty("Response", out var version)
                && version.ValueKind == JsonValueKind.String
                && LooksLikeVersion(version.GetString());
        }
        catch (OperationCanceledException)
        {
            // Caller-initiated cancellation looks like a probe timeout from here. Either way
            // the port is not evidence of NINA.
            return false;
        }
        catch (HttpRequestException)
        {
            // Refused connections and network failures mean nothing is there to identify.
            return false;
        }
        catch (JsonException)
        {
            // A web server on the port that is not NINA may return HTML or a different
            // JSON envelope. That is an unidentified host, not a NINA match.
            return false;
        }
    }

    // Only an identity sanity check, not a compatibility ceiling: anything starting with two
    // dotted numbers passes.
    private static bool LooksLikeVersion(string? value) =>
        !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value, @"^\d+\.\d+");
}
