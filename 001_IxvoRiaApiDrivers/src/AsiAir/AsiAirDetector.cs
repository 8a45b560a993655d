using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace IxvoRia.Api.Drivers.AsiAir;

/// <summary>
/// Identifies an ASIAIR by the greeting on its guider port (4400): right after the connect it
/// sends a <c>{"Event":"Version", ...}</c> line carrying <c>svr_ver_string</c> or
/// <c>firmware_ver_string</c>. A plain PHD2 on the same port greets with a Version event too,
/// but without those fields, so it does not match.
/// </summary>
public sealed class AsiAirDetector : ITelescopeDetector
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Lines read while waiting for the greeting before giving up.</summary>
    private const int MaxLines = 8;

    public TelescopeType Type => TelescopeType.AsiAir;

    /// <summary>The greeting check is specific and cheap, so it runs before the others.</summary>
    public int Priority => 100;

    public Task<bool> ProbeAsync(string ipAddress, CancellationToken ct) =>
        ProbeAsync(ipAddress, AsiAirPorts.Guider, ct);

    public async Task<bool> ProbeAsync(string ipAddress, int port, CancellationToken ct)
    {
        if (!IPAddress.TryParse(ipAddress, out _)) return false;
        if (port <= 0) port = AsiAirPorts.Guider;

        using var tcp = new TcpClient();
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(ConnectTimeout);
            await tcp.ConnectAsync(ipAddress, port, connectCts.Token);

            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(ReadTimeout);
            using var reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            for (var i = 0; i < MaxLines; i++)
            {
                var line = await reader.ReadLineAsync(readCts.Token);
                if (line is null) return false;
                if (IsAsiAirGreeting(line)) return true;
            }

            return false;
        }
        catch (OperationCanceledException) { return false; }
        catch (SocketException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>True for a Version event that carries the ASIAIR's own version fields.</summary>
    internal static bool IsAsiAirGreeting(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("Event", out var ev)
                && ev.ValueKind == JsonValueKind.String
                && ev.GetString() == "Version"
                && (root.TryGetProperty("svr_ver_string", out _) || root.TryGetProperty("firmware_ver_string", out _));
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
