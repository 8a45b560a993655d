using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Detects the INDIGO protocol server (indigo_server or any agent hosting it).
/// </summary>
/// <remarks>
/// <para>
/// <b>Default port is 7624.</b>
/// </para>
/// <para>
/// <b>Probe semantics (two-step, deliberately):</b>
/// </para>
/// <list type="number">
/// <item>
/// <description>
/// <b>HTTP banner.</b> A response to an ordinary HTTP <c>GET /</c> whose <c>Server</c>
/// header starts with <c>INDIGO/</c>.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Protocol handshake.</b> A TCP <c>getProperties</c> request, answered with JSON
/// carrying <c>"version": 512</c> or the <c>"device": "Server"</c> property.
/// </description>
/// </item>
/// </list>
/// </remarks>
public sealed class IndigoDetector : ITelescopeDetector
{
    /// <summary>Bounded so an unrelated host on :7624 that scrolls JSON at us cannot
    /// hold detection hostage.</summary>
    private const int MaxProbeBytes = 256 * 1024;

    /// <summary>
    /// Matched as a prefix and case-insensitively, so any version suffix after the slash is
    /// accepted.
    /// </summary>
    private const string ServerHeaderPrefix = "INDIGO/";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);

    public TelescopeType Type => TelescopeType.Indigo;

    /// <summary>
    /// The scan compares this value with other detectors' priorities. The relative order, not the
    /// number itself, is what matters.
    /// </summary>
    public int Priority => 90;

    public Task<bool> ProbeAsync(string ipAddress, CancellationToken ct)
        => ProbeAsync(ipAddress, IndigoClient.DefaultPort, ct);

    public async Task<bool> ProbeAsync(string ipAddress, int port, CancellationToken ct)
    {
        // Only literal IP addresses are probed. Host names are rejected before any network I/O
        // happens.
        if (!IPAddress.TryParse(ipAddress, out _)) return false;
        // Zero or a negative port falls back to the default rather than failing, so callers may
        // pass 0 to mean "unspecified".
        if (port <= 0) port = IndigoClient.DefaultPort;

        // The HTTP banner is tried first because it needs no protocol knowledge. The TCP handshake
        // runs only when the banner is missing or does not match, so a single probe can cost up to
        // ReadTimeout + ConnectTimeout + ReadTimeout.
        if (await SaysIndigoOverHttpAsync(ipAddress, port, ct)) return true;
        return await SpeaksTheIndigoProtocolAsync(ipAddress, port, ct);
    }

    private static async Task<bool> SaysIndigoOverHttpAsync(string ip, int port, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ReadTimeout);

            // With redirects off, the headers judged are the ones from this port, not from
            // wherever a redirect points.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            // Both the client timeout and the linked token cap the request at ReadTimeout. Either
            // one firing ends up in the catch below as "not this protocol".
            using var http = new HttpClient(handler) { Timeout = ReadTimeout };

            using var resp = await http.GetAsync($"http://{ip}:{port}/", cts.Token);
            return resp.Headers.TryGetValues("Server", out var values) &&
                   values.Any(v => v.StartsWith(ServerHeaderPrefix, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            // Timeout, refused, or a port that never heard of HTTP — all equally "not this protocol".
            return false;
        }
    }

    internal static async Task<bool> SpeaksTheIndigoProtocolAsync(string ip, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        try
        {
            // The connect token is disposed before reading starts, so its 1-second deadline never
            // applies to the read.
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectCts.CancelAfter(ConnectTimeout);
                await tcp.ConnectAsync(ip, port, connectCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return false; // timed out, or the whole scan was cancelled
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }

        try
        {
            // The read has its own deadline on top of the caller's token.
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                readCts.CancelAfter(ReadTimeout);

                var stream = tcp.GetStream();
                var request = Encoding.UTF8.GetBytes(
                    "{ \"getProperties\": { \"version\": 512, \"client\": \"IxvoRia\" } }\n");
                await stream.WriteAsync(request, readCts.Token);

                var buffer = new byte[8 * 1024];
                var text = new StringBuilder();

                // The cap is checked against characters accumulated so far. One read can still
                // overshoot it by up to one buffer of 8 KB.
                while (text.Length < MaxProbeBytes)
                {
                    // Each read is bounded by readCts. A silent peer ends the loop through
                    // cancellation after ReadTimeout, not by hanging.
                    int n = await stream.ReadAsync(buffer, readCts.Token);
                    // A zero-byte read means the peer closed the connection before the reply was
                    // recognised, which counts as not INDIGO.
                    if (n <= 0) break;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, n));

                    // INDIGO frames are JSON objects; anything else answering is not INDIGO.
                    var soFar = text.ToString();
                    // This check runs after every chunk, so a peer that opens with non-JSON is
                    // rejected on its first bytes.
                    if (!soFar.TrimStart().StartsWith('{')) return false;

                    // Stop reading the moment the stream has decided.
                    if (LooksLikeIndigo(soFar)) return true;
                }

                return false;
            }
        }
        catch (OperationCanceledException)
        {
            return false; // read deadline reached
        }
        catch (System.IO.IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// This is plain substring matching, not JSON parsing. A reply that splits across reads is
    /// matched once enough text has accumulated. Spacing other than none or one space after the
    /// colon is not recognised.
    /// </summary>
    internal static bool LooksLikeIndigo(string reply)
    {
        // Either the protocol version or the server device, with or without a space.
        return reply.Contains("\"version\": 512", StringComparison.Ordinal)
            || reply.Contains("\"version\":512", StringComparison.Ordinal)
            || reply.Contains("\"device\": \"Server\"", StringComparison.Ordinal)
            || reply.Contains("\"device\":\"Server\"", StringComparison.Ordinal);
    }
}
