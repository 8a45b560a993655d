using System.Buffers.Binary;
using System.Text.Json;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Drivers.Collimation.AsiAir;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace IxvoRia.Tests.Drivers;

/// <summary>The ASIAIR's newline-delimited JSON-RPC, its greeting and its binary preview framing.</summary>
public class AsiAirProtocolTests
{
    [Fact]
    public async Task Json_rpc_sends_one_line_per_call_and_matches_replies_by_id()
    {
        await using var peer = new DriverTestPeer();
        var events = new List<string>();
        var states = new List<TelescopeConnectionStateEvent>();
        // The lists are locked because the callbacks may run off the test's thread.
        await using var rpc = new AsiAirJsonRpcConnection(Guid.NewGuid(), "rig", "127.0.0.1", peer.Port, NullLogger.Instance,
            (_, e, _) => { lock (events) events.Add(e.GetProperty("Event").GetString()!); return Task.CompletedTask; },
            (s, _) => { lock (states) states.Add(s); return Task.CompletedTask; });
        rpc.Start();
        await peer.AcceptAsync();
        // This Version event is what the connected state at the end takes its firmware 7.21 from.
        await peer.SendAsync("{\"Event\":\"Version\",\"svr_ver_string\":\"2.2\",\"firmware_ver_string\":\"7.21\"}\n");

        var call = rpc.CallAsync("scope_move", new object[] { "north", 1 }, default, 5000, 1);
        using (var request = JsonDocument.Parse(await peer.ReadLineAsync()))
        {
            var id = request.RootElement.GetProperty("id").GetInt32();
            Assert.Equal("scope_move", request.RootElement.GetProperty("method").GetString());
            // Call arguments go out as a JSON array in "params".
            Assert.Equal("[\"north\",1]", request.RootElement.GetProperty("params").GetRawText());
            // An event and a reply to another id come first; only the matching id settles the call.
            await peer.SendAsync("{\"Event\":\"GuideStep\",\"Frame\":3}\n" +
                                 $"{{\"id\":{id + 100},\"code\":0,\"result\":1}}\n" +
                                 $"{{\"id\":{id},\"code\":0,\"result\":{{\"Lat\":51.5}}}}\n");
        }

        Assert.Equal(51.5, (await call).GetProperty("Lat").GetDouble());

        // With null arguments the request carries no "params" key at all.
        var refused = rpc.CallAsync("start_exposure", null, default, 5000, 1);
        using (var request = JsonDocument.Parse(await peer.ReadLineAsync()))
        {
            Assert.False(request.RootElement.TryGetProperty("params", out _));
            // A reply with a non-zero code and an "error" text must fault the call, and the text
            // must appear in the exception.
            await peer.SendAsync($"{{\"id\":{request.RootElement.GetProperty("id").GetInt32()},\"method\":\"start_exposure\",\"code\":207,\"error\":\"camera busy\"}}\n");
        }

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => refused);
        Assert.Contains("camera busy", ex.Message);
        Assert.Contains("GuideStep", events);
        Assert.Contains(states, s => s.State == "connected" && s.FirmwareVersion == "7.21");
    }

    [Fact]
    public async Task Registry_shares_a_port_among_claimants_and_feeds_events_to_the_dispatcher()
    {
        await using var peer = new DriverTestPeer();
        var autorun = new AutorunStateStore();
        var sink = new NullEventSink();
        var dispatcher = new AsiAirEventDispatcher(new NullGuidingSink(), new GuideStarStateStore(), autorun, sink,
            NullLogger<AsiAirEventDispatcher>.Instance);
        var registry = new AsiAirConnectionRegistry(NullLoggerFactory.Instance, dispatcher, sink);
        var controller = Guid.NewGuid();
        var telescope = Guid.NewGuid();

        var first = registry.Acquire(controller, peer.Port, telescope, "rig", "127.0.0.1");
        var second = registry.Acquire(controller, peer.Port, telescope, "rig", "127.0.0.1");
        // Two acquires for the same controller and port share one connection.
        Assert.Same(first.Connection, second.Connection);
        await peer.AcceptAsync();

        // Expected mapping: frame current_index 4 of total 20, and plan lapse 0 read as plan 1 of
        // 2.
        await peer.SendAsync("{\"Event\":\"Sequence\",\"state\":\"frame_start\",\"target\":{\"current_name\":\"M31\"," +
                             "\"seq\":{\"current_type\":\"flat\",\"current_index\":1,\"total\":3,\"frame\":{\"current_index\":4,\"total\":20}}}," +
                             "\"progress\":{\"cur_plan\":{\"lapse\":0,\"total\":2}}}\n");
        // Events reach the store asynchronously, so the test polls for them.
        var snapshot = await WaitForAsync(() => autorun.Get(telescope));
        Assert.Equal(("flat", "M31", 4, 20, 1, 2), (snapshot.FrameType, snapshot.TargetName, snapshot.FrameCurrent, snapshot.FrameTotal, snapshot.PlanCurrent, snapshot.PlanTotal));

        await first.DisposeAsync();
        // The second lease still holds the connection.
        Assert.True(registry.IsControllerConnected(controller));
        await second.DisposeAsync();
        await using var third = registry.Acquire(controller, peer.Port, telescope, "rig", "127.0.0.1");
        // Once every lease is disposed, the next acquire opens a new connection.
        Assert.NotSame(first.Connection, third.Connection);
    }

    [Theory]
    [InlineData("{\"Event\":\"Version\",\"name\":\"ASIAIR\",\"svr_ver_string\":\"2.2\",\"firmware_ver_string\":\"7.21\"}", true)]
    [InlineData("{\"Event\":\"Version\",\"PHDVersion\":\"2.6.13\",\"PHDSubver\":\"\",\"MsgVersion\":1}", false)]
    [InlineData("SSH-2.0-OpenSSH_9.2", false)]
    public async Task Detector_accepts_only_the_asiair_greeting(string greeting, bool isAsiAir)
    {
        await using var peer = new DriverTestPeer();
        var probe = new AsiAirDetector().ProbeAsync("127.0.0.1", peer.Port, default);
        await peer.AcceptAsync();
        await peer.SendAsync(greeting + "\n");
        // Closing the peer ends the greeting, so the probe decides on this one line.
        await peer.DisposeAsync();
        Assert.Equal(isAsiAir, await probe);
    }

    [Theory]
    [InlineData(0x03, 0xC3, true)]
    [InlineData(0x03, 0xC4, false)]
    public async Task Preview_client_reads_the_framed_jpeg(byte magic0, byte magic1, bool valid)
    {
        using var image = new Image<L8>(6, 4, new L8(128));
        using var jpeg = new MemoryStream();
        image.SaveAsJpeg(jpeg);
        // The header is 20 bytes: magic in bytes 0–1, big-endian header length (20) at 4–5, and
        // big-endian JPEG length at 6–9.
        var header = new byte[20];
        (header[0], header[1]) = (magic0, magic1);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), 20);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(6), (uint)jpeg.Length);

        await using var peer = new DriverTestPeer();
        await using var client = new AsiAirPreviewClient("127.0.0.1", NullLogger.Instance, peer.Port);
        var fetch = client.FetchPreviewAsync(default, 5000);
        await peer.AcceptAsync();
        Assert.Equal("get_current_img", JsonDocument.Parse(await peer.ReadLineAsync()).RootElement.GetProperty("method").GetString());
        await peer.Stream.WriteAsync(header);
        if (!valid)
        {
            // The client gives up on the header alone and drops the socket.
            await Assert.ThrowsAsync<InvalidDataException>(() => fetch);
            return;
        }

        await peer.Stream.WriteAsync(jpeg.ToArray());

        var frame = await fetch;
        Assert.Equal((6, 4, 24), (frame.Width, frame.Height, frame.Pixels.Length));
        // Gray 128 is expected scaled to 16 bits (128 × 257 = 32896), with ±2 levels allowed for
        // JPEG loss.
        Assert.All(frame.Pixels, p => Assert.InRange(p, 126 * 257, 130 * 257));
    }

    private static async Task<T> WaitForAsync<T>(Func<T?> read) where T : class
    {
        // At most 100 × 50 ms, about 5 s.
        for (var i = 0; i < 100; i++)
        {
            if (read() is { } value) return value;
            await Task.Delay(50);
        }

        throw new TimeoutException("nothing arrived");
    }

    private sealed class NullEventSink : ITelescopeEventSink
    {
        public Task Publish(string eventName, object payload, CancellationToken ct = default) => Task.CompletedTask;
    }

    private sealed class NullGuidingSink : IGuidingTelemetrySink
    {
        public void Submit(Guid telescopeId, GuideSample sample) { }
        public void SubmitRms(Guid telescopeId, double rmsRa, double rmsDec, double rmsTotal) { }
        public void Reset(Guid telescopeId) { }
        public GuidingRmsSnapshot GetSnapshot(Guid telescopeId, int windowSize = 50) => new(null, null, null, null, 0);
    }
}
