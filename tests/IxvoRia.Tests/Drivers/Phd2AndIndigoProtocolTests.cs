using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using IxvoRia.Api.Drivers.Indigo;
using IxvoRia.Api.Drivers.Nina.Phd2;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoRia.Tests.Drivers;

/// <summary>PHD2's event-monitoring JSON-RPC and INDIGO's JSON property protocol.</summary>
public class Phd2AndIndigoProtocolTests
{
    [Fact]
    public async Task Phd2_reads_guide_steps_and_fails_a_dither_that_does_not_settle()
    {
        await using var peer = new DriverTestPeer();
        var steps = new List<Phd2GuideStep>();
        var connected = new TaskCompletionSource();
        await using var phd2 = new Phd2Client("127.0.0.1", peer.Port, s => { lock (steps) steps.Add(s); },
            c => { if (c) connected.TrySetResult(); }, NullLogger.Instance);
        phd2.Start();
        await peer.AcceptAsync();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await peer.SendAsync("{\"Event\":\"GuideStep\",\"Frame\":12,\"RADistanceRaw\":\"0.25\",\"DECDistanceRaw\":-0.5,\"RADuration\":120,\"SNR\":31.5}\r\n");
        var dither = phd2.DitherAsync(3, true, 1.5, 10, 60, default);
        using (var request = JsonDocument.Parse(await peer.ReadLineAsync()))
        {
            var root = request.RootElement;
            Assert.Equal("dither", root.GetProperty("method").GetString());
            Assert.Equal("{\"amount\":3,\"raOnly\":true,\"settle\":{\"pixels\":1.5,\"time\":10,\"timeout\":60}}", root.GetProperty("params").GetRawText());
            await peer.SendAsync($"{{\"jsonrpc\":\"2.0\",\"result\":0,\"id\":{root.GetProperty("id").GetInt32()}}}\r\n");
        }

        await peer.SendAsync("{\"Event\":\"SettleDone\",\"Status\":1,\"Error\":\"Guide star lost\"}\r\n");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => dither);
        Assert.Equal("Guide star lost", ex.Message);
        var step = Assert.Single(steps);
        Assert.Equal((12, 0.25, -0.5, 120, 31.5), (step.Frame, step.RaDistanceRaw, step.DecDistanceRaw, step.RaDuration, step.Snr));
    }

    [Fact]
    public async Task Indigo_frames_split_json_and_merges_a_set_into_its_definition()
    {
        await using var peer = new DriverTestPeer();
        await using var client = new IndigoClient("127.0.0.1", peer.Port, NullLogger.Instance);
        var seen = new TaskCompletionSource<IndigoPropertyVector>();
        client.PropertyChanged += v => { if (v.State == IndigoState.Ok) seen.TrySetResult(v); };
        client.Start();
        await peer.AcceptAsync();
        using (var hello = JsonDocument.Parse(await peer.ReadLineAsync()))
            Assert.True(hello.RootElement.TryGetProperty("getProperties", out _));

        // One definition cut in two reads, with a brace inside a string; then an update carrying only the value.
        await peer.SendAsync("{\"defNumberVector\":{\"device\":\"CCD Sim\",\"name\":\"CCD_EXPOSURE\",\"state\":\"Idle\",\"perm\":\"rw\",\"message\":\"a } in text\",");
        await Task.Delay(100);
        await peer.SendAsync("\"items\":[{\"name\":\"EXPOSURE\",\"value\":0,\"min\":0,\"max\":3600}]}}" +
                             "{\"setNumberVector\":{\"device\":\"CCD Sim\",\"name\":\"CCD_EXPOSURE\",\"state\":\"Ok\",\"items\":[{\"name\":\"EXPOSURE\",\"value\":\"12.5\"}]}}");

        var vector = await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var item = vector["EXPOSURE"]!;
        Assert.Equal((IndigoPropertyType.Number, "rw", 12.5, 0d, 3600d), (vector.Type, vector.Permission, item.AsNumber(), item.Min, item.Max));
        Assert.Same(vector, client.Get("CCD Sim", "CCD_EXPOSURE"));
    }

    [Fact]
    public async Task Indigo_detector_sends_getProperties_as_one_line_and_knows_the_reply()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var probe = new IndigoDetector().ProbeAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, default);
            // The HTTP banner probe comes first; closing it (and its retry) sends the detector on to the handshake.
            TcpClient handshake;
            string? line;
            while (true)
            {
                handshake = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
                line = await new StreamReader(handshake.GetStream()).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
                if (line?.StartsWith("GET ", StringComparison.Ordinal) != true) break;
                handshake.Dispose();
            }
            using var connection = handshake;
            using (var request = JsonDocument.Parse(line!))
                Assert.True(request.RootElement.TryGetProperty("getProperties", out _));

            await connection.GetStream().WriteAsync("{ \"defTextVector\": { \"version\": 512, \"device\": \"Server\" } }\n"u8.ToArray());
            Assert.True(await probe);
        }
        finally { listener.Stop(); }
    }
}
