// Stands in for the telescope host devices (ASIAIR, StellaVita, NINA, INDIGO), detection only: on
// 127.0.0.1 it answers what that type's detector (001_IxvoRiaApiDrivers/src/*/*Detector.cs) reads,
// and closes on anything else.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxvoRia.Stubs.TelescopeHost;

public static class TelescopeHost
{
    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> as a host of <paramref name="type"/>
    /// (AsiAir, StellaVita, Nina or Indigo) until the returned value is disposed.</summary>
    public static IAsyncDisposable Start(string type, int port)
    {
        if (type is not ("AsiAir" or "StellaVita" or "Nina" or "Indigo"))
            throw new ArgumentException($"Unknown type '{type}': AsiAir, StellaVita, Nina or Indigo.", nameof(type));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true) _ = ServeAsync(type, await listener.AcceptTcpClientAsync(stop.Token), stop.Token);
            }
            catch (OperationCanceledException) { }
        });
        return new Stopper(listener, stop);
    }

    /// <summary>The ASIAIR greets on connect; the others answer the first request they read.</summary>
    private static async Task ServeAsync(string type, TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var buffer = new byte[8 * 1024];
            var answer = type == "AsiAir" ? Answer(type, null)
                : Answer(type, Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer, ct)));
            if (answer is null) return;
            await stream.WriteAsync(Encoding.UTF8.GetBytes(answer), ct);
            // Like a device, it keeps the connection until the client leaves.
            while (await stream.ReadAsync(buffer, ct) > 0) { }
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { }
    }

    private static string? Answer(string type, string? request) => type switch
    {
        // AsiAirDetector: a Version event line carrying svr_ver_string / firmware_ver_string.
        "AsiAir" => "{\"Event\":\"Version\",\"name\":\"ASIAIR\",\"svr_ver_string\":\"2.2\",\"firmware_ver_string\":\"7.21\"}\r\n",
        // StellaVitaDetector: INDI XML getProperties, answered with a property definition in the first read.
        "StellaVita" when request!.TrimStart().StartsWith("<getProperties", StringComparison.Ordinal) =>
            "<defTextVector device=\"StellaVita\" name=\"DRIVER_INFO\" label=\"Driver Info\" group=\"General Info\" state=\"Idle\" perm=\"ro\">\n" +
            "  <defText name=\"DRIVER_NAME\" label=\"Name\">StellaVita</defText>\n</defTextVector>\n",
        // NinaDetector: GET /v2/api/version answered with Success true and a dotted version in Response.
        "Nina" when request!.StartsWith("GET /v2/api/version ", StringComparison.Ordinal) =>
            Http("{\"Response\":\"3.1.2.9001\",\"Error\":\"\",\"StatusCode\":200,\"Success\":true,\"Type\":\"API\"}"),
        // IndigoDetector: JSON getProperties, answered with the Server device's definition at version 512.
        "Indigo" when request!.TrimStart().StartsWith('{') && request.Contains("\"getProperties\"", StringComparison.Ordinal) =>
            "{ \"defTextVector\": { \"version\": 512, \"device\": \"Server\", \"name\": \"INFO\", \"group\": \"Server\", " +
            "\"label\": \"Server info\", \"perm\": \"ro\", \"state\": \"Ok\", \"items\": [ { \"name\": \"VERSION\", \"label\": \"Version\", \"value\": \"2.0\" } ] } }\n",
        _ => null
    };

    private static string Http(string json) =>
        $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\nConnection: close\r\n\r\n{json}";

    private sealed class Stopper(TcpListener listener, CancellationTokenSource stop) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            stop.Cancel();
            listener.Stop();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary><c>dotnet run --project stubs/TelescopeHost -- &lt;type&gt; &lt;port&gt;</c></summary>
    public static async Task Main(string[] args)
    {
        await using var host = Start(args[0], int.Parse(args[1]));
        Console.WriteLine($"{args[0]} stand-in on 127.0.0.1:{args[1]} (Ctrl+C ends it)");
        await Task.Delay(Timeout.Infinite);
    }
}
