using System.Net.Sockets;
using System.Net;
using System.Text;

namespace IxvoRia.Api.Drivers.StellaVita;

/// <summary>
/// Detector for the StellaVita RC6W. Connects to the INDI port 7624 and
/// sends getProperties.
///
/// <para>The host is accepted when the response contains one of the INDI
/// property definition tags (<c>defNumberVector</c>, <c>defTextVector</c>,
/// <c>defSwitchVector</c>, <c>defLightVector</c>, <c>defBLOBVector</c>).</para>
/// </summary>
public sealed class StellaVitaDetector : ITelescopeDetector
{
    /// <summary>
    /// Connecting and reading get separate budgets, so a slow connect does not shorten the time
    /// left to wait for the reply.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
    private const int IndiPort = 7624;

    public TelescopeType Type => TelescopeType.StellaVita;

    public int Priority => 50;

    public async Task<bool> ProbeAsync(string ipAddress, CancellationToken ct)
    {
        // Validate it's at least an IP literal so the TcpClient handles it.
        if (!IPAddress.TryParse(ipAddress, out _)) return false;

        using var tcp = new TcpClient();
        try
        {
            // Linked to the caller's token, so either the caller cancelling or the one-second
            // limit ends the connect, and both return false.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(ConnectTimeout);
            await tcp.ConnectAsync(ipAddress, IndiPort, connectCts.Token);
        }
        catch (OperationCanceledException) { return false; }
        catch (SocketException) { return false; }

        try
        {
            // A fresh source starts the two-second read budget only after the connection is up.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(ReadTimeout);
            var stream = tcp.GetStream();

            // INDI handshake: ask for all device properties.
            var query = Encoding.UTF8.GetBytes("<getProperties version=\"1.7\"/>\n");
            await stream.WriteAsync(query, connectCts.Token);

            var buffer = new byte[4096];
            // Only the first read is inspected, up to 4096 bytes; a reply whose first chunk holds
            // no definition tag is rejected.
            int read = await stream.ReadAsync(buffer, connectCts.Token);
            // Zero bytes means the peer closed without answering, which counts as not a match.
            if (read <= 0) return false;

            var response = Encoding.UTF8.GetString(buffer, 0, read);

            // INDI replies with <defNumberVector device="..." name="..."> etc.
            // We check for the presence of the device-property tag rather than
            // any StellaVita-specific strings.
            return response.Contains("<defNumberVector",  StringComparison.Ordinal) ||
                   response.Contains("<defTextVector",    StringComparison.Ordinal) ||
                   response.Contains("<defSwitchVector",  StringComparison.Ordinal) ||
                   response.Contains("<defLightVector",   StringComparison.Ordinal) ||
                   response.Contains("<defBLOBVector",    StringComparison.Ordinal);
        }
        catch (OperationCanceledException) { return false; }
        catch (IOException) { return false; }
    }
}
