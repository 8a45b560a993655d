/*
 * Keeps a live guide-star preview for each AsiAir controller whose telescope has at least one
 * active subscriber. Every two seconds ExecuteAsync runs ReconcileAsync, which reads online
 * controllers from the database and keeps two dictionaries keyed by controller id in step with the
 * subscriber registry: imager-port leases and GuideStreamer instances. Each GuideStreamer owns a
 * background task that connects to the guide-video port, requests streaming, parses framed images
 * and processes at most one frame every 500 ms. For each processed frame it crops around the lock
 * position held in GuideStarStateStore, stretches and upscales the crop to a PNG, and broadcasts
 * it over SignalR. When no lock is known at connect time, PrimeStateAsync first fills that store
 * over a guider-port lease.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace IxvoRia.Api.Services;

/// <summary>
/// Direct TCP reader for the AsiAir guide-stream protocol (port 4500).
///
/// <para>Wire format:</para>
/// <code>
///   Client → A: {"method":"begin_streaming","id":1}\n
///   A → Client: 84-byte handshake
///   A → Client: 12-byte frame header
///                 [0..1]   = 0x03 0xC3 magic
///                 [4..5]   = header size (BE u16)
///                 [6..9]   = payload size (BE u32)
///   A → Client: (header size - 12) remaining header bytes + payload
///                 [4..5]   = image width   BE u16
///                 [6..7]   = image height  BE u16
///                 [8..9]   = frame number  BE u16
///                 [12..13] = vendor crop present when non-zero
///                 [14..15] = vendor crop width  BE u16
///                 [16..17] = vendor crop height BE u16
///                 [18..19] = HFD × 100     BE u16
///               image pixels start at (header size - 12), followed by
///               the optional vendor crop.
/// </code>
///
/// <para>One streamer per controller (telescope row). Streamers start
/// while a telescope has an active subscriber and are torn down once it
/// has none. Reconnect with backoff on socket error.</para>
///
/// <para>The PNG crop computed here is broadcast to the SignalR group as
/// <c>GuideStarUpdate</c>.</para>
/// </summary>
public sealed class AsiAirGuideStreamService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly GuideStarStateStore _starStore;
    private readonly GuideStreamSubscriberRegistry _subscribers;
    private readonly IAsiAirConnectionRegistry _asiAirConnections;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ILogger<AsiAirGuideStreamService> _log;
    /// <summary>
    /// Running streamers keyed by controller id; ReconcileAsync adds and removes entries, and
    /// ExecuteAsync disposes whatever remains at shutdown.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, GuideStreamer> _streamers = new();
    /// <summary>
    /// Imager-port leases keyed by controller id, held for as long as the controller is wanted and
    /// disposed alongside its streamer.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AsiAirConnectionLease> _imagerLeases = new();

    // Tuning constants.
    private static readonly TimeSpan ProcessInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Period of the PeriodicTimer in ExecuteAsync, so subscription changes take effect within
    /// about this long.
    /// </summary>
    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SubscriptionTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Reconnect delays indexed by the failure count and clamped to the last entry, so repeated
    /// failures settle at 30 seconds.
    /// </summary>
    private static readonly int[] BackoffSeconds = { 1, 5, 15, 30 };
    /// <summary>
    /// Bytes read and discarded right after the begin_streaming request, before the first frame
    /// header.
    /// </summary>
    private const int HandshakeBytes = 84;
    private const int GuideStreamPort = AsiAirPorts.GuideVideo;
    /// <summary>
    /// Side length in pixels of the square crop taken around the lock position; with DisplayScale
    /// the broadcast PNG is 9 × 18 = 162 pixels square.
    /// </summary>
    private const int CropSize = 9;
    private const int DisplayScale = 18;

    public AsiAirGuideStreamService(
        IServiceScopeFactory scopeFactory,
        GuideStarStateStore starStore,
        GuideStreamSubscriberRegistry subscribers,
        IAsiAirConnectionRegistry asiAirConnections,
        IHubContext<IxvoRiaHub> hub,
        ILogger<AsiAirGuideStreamService> log)
    {
        _scopeFactory = scopeFactory;
        _starStore = starStore;
        _subscribers = subscribers;
        _asiAirConnections = asiAirConnections;
        _hub = hub;
        _log = log;
    }

    // ---- Subscriber management ----

    public int Subscribe(Guid telescopeId, string subscriberId) =>
        _subscribers.Subscribe(telescopeId, subscriberId);

    /// <summary>
    /// Subscribe, Ping and Unsubscribe only forward to the shared registry; a streamer starts or
    /// stops on the next reconcile tick, up to about two seconds later.
    /// </summary>
    public int Ping(Guid telescopeId, string subscriberId) =>
        _subscribers.Ping(telescopeId, subscriberId);

    public int Unsubscribe(Guid telescopeId, string subscriberId) =>
        _subscribers.Unsubscribe(telescopeId, subscriberId);

    // ---- Background loop ----

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("AsiAir guide-stream service started");

        // Initial delay to let the app finish booting & controllers load.
        try { await Task.Delay(TimeSpan.FromSeconds(6), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Each reconcile is awaited inside the loop, so ticks never overlap; cancellation ends the
        // loop via the catch below and falls through to teardown.
        using var timer = new PeriodicTimer(ReconcileInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await ReconcileAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }

        // Stop all streamers.
        foreach (var s in _streamers.Values)
        {
            // Streamers are disposed one after another, and each DisposeAsync may wait up to three
            // seconds for its run task, so shutdown can take that long per streamer.
            try { await s.DisposeAsync(); } catch { }
        }
        _streamers.Clear();

        foreach (var lease in _imagerLeases.Values)
        {
            try { await lease.DisposeAsync(); } catch { }
        }
        _imagerLeases.Clear();
    }

    /// <summary>
    /// Makes the running streamers and imager leases match the set of online AsiAir controllers
    /// whose telescope has an active subscriber, stopping extras first and then starting missing
    /// ones.
    /// </summary>
    private async Task ReconcileAsync(CancellationToken ct)
    {
        // Reaping runs before the HasActiveSubscriber checks below, so this tick's wanted set is
        // computed against the registry after reaping.
        _subscribers.ReapStale();

        ControllerRow[] online;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

            // A single query projects each online AsiAir controller together with the id of its
            // newest telescope; TelescopeId is null when no telescope references the controller,
            // and such rows are never wanted.
            online = await db.TelescopeControllers
                .Where(c => c.Type == IxvoRia.Api.Drivers.TelescopeType.AsiAir && c.IsOnline)
                .Select(c => new ControllerRow(
                    c.Id,
                    c.Name,
                    c.IpAddress,
                    c.Hostname,
                    c.JsonRpcPort,
                    // Look up telescope by controller_id. Pick the most
                    // recently created if multiple.
                    db.Telescopes
                      .Where(t => t.TelescopeControllerId == (Guid?)c.Id)
                      .OrderByDescending(t => t.CreatedAt)
                      .Select(t => (Guid?)t.Id)
                      .FirstOrDefault()))
                .ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            // A failed read leaves every current streamer and lease untouched until a later tick
            // succeeds.
            _log.LogDebug(ex, "Guide-stream reconcile: DB read failed; skipping tick");
            return;
        }

        // Filter to controllers with at least one subscriber.
        var wanted = online.Where(r =>
                r.TelescopeId.HasValue &&
                _subscribers.HasActiveSubscriber(r.TelescopeId.Value))
            .ToArray();

        // Stop streamers that are no longer wanted.
        var wantedIds = wanted.Select(r => r.Id).ToHashSet();
        // ConcurrentDictionary enumeration tolerates removal during the loop; disposal is
        // fire-and-forget, so the tick does not wait for the stopped streamer's task.
        foreach (var kvp in _streamers)
        {
            var (controllerId, streamer) = kvp;
            if (!wantedIds.Contains(controllerId))
            {
                _streamers.TryRemove(controllerId, out _);
                _ = streamer.DisposeAsync();
            }
        }

        // Release leases for controllers no longer wanted.
        foreach (var kvp in _imagerLeases)
        {
            var (controllerId, lease) = kvp;
            if (!wantedIds.Contains(controllerId))
            {
                _imagerLeases.TryRemove(controllerId, out _);
                _ = lease.DisposeAsync();
            }
        }

        // Acquire imager leases for wanted controllers.
        foreach (var row in wanted)
        {
            if (_imagerLeases.ContainsKey(row.Id)) continue;
            // The IP address is preferred unless it is null or whitespace; a controller with
            // neither address nor hostname gets no lease and no streamer.
            var host = !string.IsNullOrWhiteSpace(row.IpAddress) ? row.IpAddress : row.Hostname;
            if (string.IsNullOrEmpty(host)) continue;
            // The lease is acquired before the streamer below, and a controller that already holds
            // one is skipped, so each wanted controller has at most one imager lease here.
            _imagerLeases[row.Id] = _asiAirConnections.Acquire(
                row.Id, AsiAirPorts.Imager, row.TelescopeId!.Value, row.Name, host);
        }

        // Start streamers for newly-wanted controllers.
        foreach (var row in wanted)
        {
            // Already-running streamers are left alone, so a controller that stays wanted keeps
            // its connection across ticks.
            if (_streamers.ContainsKey(row.Id)) continue;
            var host = !string.IsNullOrWhiteSpace(row.IpAddress) ? row.IpAddress : row.Hostname;
            if (string.IsNullOrEmpty(host)) continue;

            // The streamer receives the shared star store and hub; its own cancellation source is
            // created inside it and is independent of the service's stopping token.
            var streamer = new GuideStreamer(
                telescopeId: row.TelescopeId!.Value,
                controllerId: row.Id,
                telescopeName: row.Name,
                host: host,
                port: GuideStreamPort,
                starStore: _starStore,
                connections: _asiAirConnections,
                hub: _hub,
                log: _log);
            if (_streamers.TryAdd(row.Id, streamer))
            {
                _log.LogInformation("GuideStream [{Name}] start (host={Host}:{Port})",
                    row.Name, host, GuideStreamPort);
                streamer.Start();
            }
            else
            {
                // Lost the race — clean up our extra instance.
                _ = streamer.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// One projected row per online AsiAir controller; Port carries the controller's JSON-RPC port.
    /// </summary>
    private sealed record ControllerRow(
        Guid Id, string Name, string? IpAddress, string? Hostname, int Port, Guid? TelescopeId);

    // ---- Per-controller streamer ----

    private sealed class GuideStreamer : IAsyncDisposable
    {
        /// <summary>
        /// Identity and target for one controller's guide stream, fixed at construction.
        /// </summary>
        private readonly Guid _telescopeId;
        private readonly Guid _controllerId;
        private readonly string _telescopeName;
        private readonly string _host;
        private readonly int _port;
        private readonly GuideStarStateStore _starStore;
        private readonly IAsiAirConnectionRegistry _connections;
        private readonly IHubContext<IxvoRiaHub> _hub;
        private readonly ILogger _log;
        /// <summary>
        /// Owned by this streamer; cancelled and disposed only in DisposeAsync.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Null until Start runs; DisposeAsync waits on it only when set.
        /// </summary>
        private Task? _runTask;

        public GuideStreamer(
            Guid telescopeId,
            Guid controllerId,
            string telescopeName,
            string host,
            int port,
            GuideStarStateStore starStore,
            IAsiAirConnectionRegistry connections,
            IHubContext<IxvoRiaHub> hub,
            ILogger log)
        {
            _telescopeId = telescopeId;
            _controllerId = controllerId;
            _telescopeName = telescopeName;
            _host = host;
            _port = port;
            _starStore = starStore;
            _connections = connections;
            _hub = hub;
            _log = log;
        }

        public void Start()
        {
            // Start is idempotent: a second call leaves the existing run task in place.
            if (_runTask is not null) return;
            _runTask = Task.Run(() => RunAsync(_cts.Token));
        }

        public async ValueTask DisposeAsync()
        {
            // Cancels the run loop, waits up to three seconds for it to finish and swallows any
            // error, then disposes the token source.
            try { _cts.Cancel(); } catch { }
            if (_runTask is not null)
            {
                try { await _runTask.WaitAsync(TimeSpan.FromSeconds(3)); }
                catch { }
            }
            _cts.Dispose();
        }

        /// <summary>
        /// Reconnect loop: each pass opens a fresh connection, and when it ends the loop waits a
        /// backoff delay before trying again until cancellation.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            var attempt = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // ConnectAndStreamAsync only returns without throwing once ct is cancelled,
                    // because its loop otherwise exits through an exception such as EOF or a bad
                    // header.
                    await ConnectAndStreamAsync(ct);
                    // Normal completion (server side closed cleanly or
                    // ct cancelled). Reset backoff for next reconnect.
                    attempt = 0;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(
                        "GuideStream [{Name}] disconnected: {Err}", _telescopeName, ex.Message);
                    // Failures count up so the backoff lengthens: after the first failure attempt
                    // is 1 and the delay is 5 s.
                    attempt++;
                }

                if (ct.IsCancellationRequested) break;

                // Worked example: attempt 0 gives 1 s, attempt 2 gives 15 s, and attempt 7 clamps
                // to index 3, giving 30 s.
                var backoff = BackoffSeconds[Math.Min(attempt, BackoffSeconds.Length - 1)];
                try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct); }
                catch { break; }
            }
        }

        /// <summary>
        /// Connects with a five-second timeout, sends the begin request, skips the handshake, then
        /// reads frames until an error or cancellation; a protocol violation throws IOException,
        /// which ends this connection and triggers a reconnect.
        /// </summary>
        private async Task ConnectAndStreamAsync(CancellationToken ct)
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source enforces ConnectTimeout only on the connect call; later reads use
            // ct directly.
            connectCts.CancelAfter(ConnectTimeout);
            await tcp.ConnectAsync(_host, _port, connectCts.Token);
            _log.LogInformation("GuideStream [{Name}] connected to {Host}:{Port}",
                _telescopeName, _host, _port);

            // Before streaming: make sure we have lock pos + pixelScale
            // so we crop + push correctly on the first frame.
            var star = _starStore.Get(_telescopeId);
            // Priming only when no lock is stored; PrimeStateAsync swallows its failures, so
            // streaming starts anyway and frames are skipped at the lock check below until a lock
            // appears.
            if (!star.HasLock)
            {
                await PrimeStateAsync(ct);
            }

            // Disposed together with tcp when the method exits, whether normally or by exception.
            await using var s = tcp.GetStream();

            // Ask the server to start streaming frames.
            var beginJson = System.Text.Encoding.UTF8.GetBytes(
                "{\"method\":\"begin_streaming\",\"id\":1}\n");
            // The request is a single newline-terminated JSON object.
            await s.WriteAsync(beginJson, ct);

            // Consume the 84-byte handshake before scanning for headers.
            var hs = new byte[HandshakeBytes];
            // Handshake contents are not inspected; reading them keeps the next read aligned on a
            // frame header.
            await ReadExactAsync(s, hs, ct);

            // Reusable 12-byte frame header buffer + payload buffer.
            var hdr = new byte[12];
            // Grows only: it is reallocated when a frame needs more room and otherwise reused, so
            // it may be longer than the current frame, and later reads use frameBytes rather than
            // its length.
            var payload = Array.Empty<byte>();

            // Earliest time the next frame may be processed.
            var nextProcessAt = DateTime.UtcNow;

            // Each pass reads one complete frame before deciding whether to process it.
            while (!ct.IsCancellationRequested)
            {
                // Read 12-byte frame header.
                await ReadExactAsync(s, hdr, ct);

                // A wrong magic means the stream is out of step, and the only recovery is a fresh
                // connection via the exception.
                if (hdr[0] != 0x03 || hdr[1] != 0xC3)
                    throw new System.IO.IOException("GuideStream frame magic mismatch");

                // Header size must lie in 22..1024 and payload size in 1..8 MiB; anything else is
                // treated as a corrupt stream.
                var declaredHdrSize = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(4, 2));
                var totalBytes = (int)BinaryPrimitives.ReadUInt32BigEndian(hdr.AsSpan(6, 4));
                if (declaredHdrSize < 22 || declaredHdrSize > 1024 ||
                    totalBytes <= 0 || totalBytes > 8 * 1024 * 1024)
                    throw new System.IO.IOException(
                        $"GuideStream bad header (hdr={declaredHdrSize} payload={totalBytes})");

                // Read remaining header bytes + payload.
                var frameBytes = declaredHdrSize - 12 + totalBytes;
                // Worked example: a declared header size of 32 with a 1000-byte payload reads 1020
                // bytes, and image pixels start at offset 20.
                if (payload.Length < frameBytes) payload = new byte[frameBytes];
                // The whole frame is read even when it will be skipped, which keeps the stream
                // positioned at the next 12-byte header.
                await ReadExactAsync(s, payload, 0, frameBytes, ct);

                // Throttle to ~2 Hz processing.
                if (DateTime.UtcNow < nextProcessAt) continue;
                // Frames arriving before nextProcessAt are consumed and dropped, so at most one
                // frame per 500 ms is processed.
                nextProcessAt = DateTime.UtcNow + ProcessInterval;

                // These offsets are relative to the payload buffer, which begins right after the
                // 12-byte frame header, so they match the field table in the class summary.
                var payW = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(4, 2));
                var payH = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(6, 2));
                var frameNo = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(8, 2));
                var vendorFlag = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(12, 2));
                var payloadW = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(14, 2));
                var payloadH = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(16, 2));
                var hfdRaw = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(18, 2));

                var imgBytes = (int)payW * (int)payH;
                // HFD is carried in hundredths of a pixel; a raw 250 gives 2.5 px.
                var nativeHfdPx = hfdRaw / 100.0;
                // The image must fit in the declared payload size; an oversized or zero-sized
                // image skips this frame without dropping the connection.
                if (imgBytes <= 0 || imgBytes > totalBytes)
                {
                    _log.LogWarning("GuideStream [{Name}] implausible dims {W}x{H} vs payload {P}",
                        _telescopeName, payW, payH, totalBytes);
                    continue;
                }

                // State is re-read every frame, so updates to the lock, scale or camera size take
                // effect on the next processed frame.
                var star2 = _starStore.Get(_telescopeId);
                if (!star2.HasLock) continue;  // can't crop without a lock

                // Conversion: lock position is in camera coordinates;
                // compute the corresponding crop center in frame coords.
                double centerX, centerY;
                if (star2.CamWidth > 0 && star2.CamHeight > 0)
                {
                    // Scales the lock from full camera size to the streamed frame; for example, a
                    // lock at x=640 on a 1280-wide camera with a 640-wide frame gives centerX =
                    // 320.
                    centerX = star2.LockX * payW / star2.CamWidth;
                    centerY = star2.LockY * payH / star2.CamHeight;
                }
                else
                {
                    // Without known camera dimensions the crop is centred on the frame instead of
                    // the lock.
                    centerX = payW / 2.0;
                    centerY = payH / 2.0;
                }

                // Pixels follow the remaining header bytes; this equals the image offset inside
                // the payload buffer.
                var rawImgStart = declaredHdrSize - 12;
                // The crop and its origin in frame coordinates are forwarded unchanged to
                // ProcessFrameAsync and the broadcast.
                var crop = GuideStarProcessor.CropAroundLock(
                    new ReadOnlySpan<byte>(payload, rawImgStart, imgBytes),
                    payW, payH,
                    centerX, centerY,
                    AsiAirGuideStreamService.CropSize,
                    out var cropOriginX, out var cropOriginY);

                // The vendor's own display crop follows the image when its
                // dimensions are present in the header.
                byte[]? vendorCrop = null;
                // Stays zero when the frame has no vendor crop, which makes ProcessFrameAsync fall
                // back to the crop computed here.
                var vendorCropW = 0;
                var vendorCropH = 0;
                if (vendorFlag > 0 && payloadW > 0 && payloadH > 0)
                {
                    var vBytes = payloadW * payloadH;
                    var tailOffset = rawImgStart + imgBytes;
                    // The vendor crop is taken only when it fits entirely inside this frame's
                    // bytes; otherwise it is silently ignored.
                    if (tailOffset + vBytes <= frameBytes)
                    {
                        vendorCrop = new byte[vBytes];
                        Buffer.BlockCopy(payload, tailOffset, vendorCrop, 0, vBytes);
                        vendorCropW = payloadW;
                        vendorCropH = payloadH;
                    }
                }

                // Awaited inline, so a slow SignalR send delays reading the next frame header.
                await ProcessFrameAsync(crop, frameNo, cropOriginX, cropOriginY, star2.LockX, star2.LockY,
                    star2.PixelScaleArcsec, nativeHfdPx,
                    vendorCrop, vendorCropW, vendorCropH, ct);
                // The peak here is recomputed from this service's own crop, so it can differ from
                // the vendor-crop peak that was broadcast.
                _log.LogDebug(
                    "GuideStream [{Name}] frame={F} lock=({X:0},{Y:0}) peak={P}/255 vendor-crop={CW}x{CH}",
                    _telescopeName, frameNo, star2.LockX, star2.LockY,
                    GuideStarProcessor.ComputePeak(crop), vendorCropW, vendorCropH);
            }
        }

        /// <summary>
        /// Derives the HFD in arcseconds and a peak value, and a one-row profile when a vendor crop
        /// is present, then stretches and encodes the crop and sends one GuideStarUpdate event.
        /// </summary>
        private async Task ProcessFrameAsync(
            byte[] crop,
            int frameCount,
            int cropOriginX,
            int cropOriginY,
            double lockX,
            double lockY,
            double pixelScaleArcsec,
            double nativeHfdPx,
            // Vendor's own display crop, when the frame carries one.
            byte[]? vendorCrop = null,
            int vendorCropW = 0,
            int vendorCropH = 0,
            CancellationToken ct = default)
        {
            var hfd = nativeHfdPx;

            // Converted only when a pixel scale is known; for example, 2.5 px at 1.2 arcsec/px
            // gives 3.0, and a scale of zero or less leaves it null.
            double? hfdArcsec = pixelScaleArcsec > 0 ? hfd * pixelScaleArcsec : null;

            // Peak comes from the vendor's display crop when present,
            // otherwise from our own crop.
            int peak;
            int[] peaks;
            // With a vendor crop, the profile is its middle row and the peak is that row's
            // maximum, not the whole vendor crop's maximum.
            if (vendorCrop is not null && vendorCropW > 0 && vendorCropH > 0)
            {
                // Vendor crop is vendorCropH rows, vendorCropW cols.
                // Use the center row of the vendor's display crop.
                var centerRow = (vendorCropH - 1) / 2;
                peaks = new int[vendorCropW];
                var vMax = 0;
                var rowBase = centerRow * vendorCropW;
                for (var xx = 0; xx < vendorCropW; xx++)
                {
                    var v = vendorCrop[rowBase + xx];
                    peaks[xx] = v;
                    if (v > vMax) vMax = v;
                }
                peak = vMax;
            }
            else
            {
                // Without a vendor crop the profile is sent as an empty array.
                peak = GuideStarProcessor.ComputePeak(crop);
                peaks = Array.Empty<int>();
            }

            // Stretch + encode the crop for the wire.
            var stretched = StretchCrop(crop);
            // The stretched crop is upscaled by DisplayScale, and the Width and Height in the
            // event below match the upscaled size.
            var pngBytes = EncodeL8Png(stretched, AsiAirGuideStreamService.CropSize,
                AsiAirGuideStreamService.CropSize, AsiAirGuideStreamService.DisplayScale);
            var pngB64 = Convert.ToBase64String(pngBytes);

            // Sent to group "all" regardless of subscriber; receivers tell telescopes apart by
            // TelescopeId. PeakPercent is a 0..1 fraction of 255, so a peak of 128 gives about
            // 0.502.
            await _hub.Clients.Group("all").SendAsync(
                "GuideStarUpdate",
                new GuideStarUpdateEvent(
                    TelescopeId: _telescopeId,
                    Frame: frameCount,
                    PngBase64: pngB64,
                    Width: AsiAirGuideStreamService.CropSize * AsiAirGuideStreamService.DisplayScale,
                    Height: AsiAirGuideStreamService.CropSize * AsiAirGuideStreamService.DisplayScale,
                    HfdPx: hfd,
                    HfdArcsec: hfdArcsec,
                    PeakAdu: peak,
                    PeakPercent: peak / 255.0,
                    LockX: lockX,
                    LockY: lockY,
                    CropOriginX: cropOriginX,
                    CropOriginY: cropOriginY,
                    FwhmPx: null,
                    Profile: peaks),
                ct);
        }

        /// <summary>
        /// Reads the lock position, pixel scale and camera full size over a guider-port lease into
        /// the star store; each call is independent, so one failure does not stop the others.
        /// </summary>
        private async Task PrimeStateAsync(CancellationToken ct)
        {
            try
            {
                // The lease is released when this method returns, so priming holds the guider
                // connection only for these three calls.
                await using var lease = _connections.Acquire(_controllerId, AsiAirPorts.Guider, _telescopeId, _telescopeName, _host);
                var conn = lease.Connection;

                try
                {
                    var lockResp = await conn.CallAsync("get_lock_position", null, ct, timeoutMs: 3000);
                    // Expects an array of at least two numbers, x then y, in camera coordinates;
                    // any other shape leaves the stored lock unchanged.
                    if (lockResp.ValueKind == JsonValueKind.Array && lockResp.GetArrayLength() >= 2)
                    {
                        var lx = lockResp[0].GetDouble();
                        var ly = lockResp[1].GetDouble();
                        _starStore.SetLockPosition(_telescopeId, lx, ly);
                        _log.LogInformation("GuideStream [{Name}] primed lock=({X:0.0},{Y:0.0})",
                            _telescopeName, lx, ly);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { _log.LogDebug(ex, "GuideStream [{Name}] get_lock_position prime failed", _telescopeName); }

                try
                {
                    var pixResp = await conn.CallAsync("get_pixel_scale", null, ct, timeoutMs: 3000);
                    // Only a plain JSON number is accepted as the scale in arcseconds per pixel.
                    if (pixResp.ValueKind == JsonValueKind.Number)
                    {
                        var scale = pixResp.GetDouble();
                        _starStore.SetPixelScale(_telescopeId, scale);
                        _log.LogInformation("GuideStream [{Name}] primed pixelScale={S:0.00}\"/px",
                            _telescopeName, scale);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { _log.LogDebug(ex, "GuideStream [{Name}] get_pixel_scale prime failed", _telescopeName); }

                try
                {
                    // The full_size pair becomes the camera dimensions used to map lock
                    // coordinates into frame coordinates.
                    var camResp = await conn.CallAsync("get_camera_info", null, ct, timeoutMs: 3000);
                    if (camResp.ValueKind == JsonValueKind.Object &&
                        camResp.TryGetProperty("full_size", out var size) &&
                        size.ValueKind == JsonValueKind.Array &&
                        size.GetArrayLength() >= 2)
                    {
                        var w = size[0].GetInt32();
                        var h = size[1].GetInt32();
                        _starStore.SetCameraDimensions(_telescopeId, w, h);
                        _log.LogInformation("GuideStream [{Name}] primed cam={W}x{H}",
                            _telescopeName, w, h);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { _log.LogDebug(ex, "GuideStream [{Name}] get_camera_info prime failed", _telescopeName); }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "GuideStream [{Name}] state prime failed (continuing anyway)", _telescopeName);
            }
        }

        /// <summary>Min/max stretch then slight gamma boost so the
        /// star is visible in the small preview.</summary>
        private static byte[] StretchCrop(byte[] crop)
        {
            // One pass finds the darkest and brightest pixel of the crop.
            var min = (byte)255; var max = (byte)0;
            foreach (var b in crop) { if (b < min) min = b; if (b > max) max = b; }
            // A flat crop is returned as the same array instance, unstretched.
            if (max <= min) return crop;
            // Black point at 30% and white point at 95% of the range; for example, min 20 and max
            // 220 give lo 80 and hi 210, so 145 maps to 0.5, then 0.5^1.1 ≈ 0.4665, and the output
            // is 118.
            double lo = min + (max - min) * 0.30;
            double hi = min + (max - min) * 0.95;
            var span = hi - lo;
            if (span <= 0) span = 1;
            var outp = new byte[crop.Length];
            for (var i = 0; i < crop.Length; i++)
            {
                var v = Math.Clamp((crop[i] - lo) / span, 0, 1);
                // An exponent of 1.1 lowers mid values slightly, while 0 and 1 stay fixed.
                var gamma = Math.Pow(v, 1.1);
                outp[i] = (byte)Math.Clamp(gamma * 255.0, 0, 255);
            }
            return outp;
        }

        /// <summary>
        /// Builds an 8-bit grayscale image from row-major pixels, which must hold at least width ×
        /// height bytes, optionally upscales it and returns the PNG bytes.
        /// </summary>
        private static byte[] EncodeL8Png(byte[] pixels, int width, int height, int scale)
        {
            using var img = new Image<L8>(width, height);
            for (var y = 0; y < height; y++)
            {
                // Writes straight into the image's row memory instead of setting pixels one at a
                // time through the indexer.
                var row = img.Frames.RootFrame.PixelBuffer.DangerousGetRowSpan(y);
                for (var x = 0; x < width; x++)
                    row[x] = new L8(pixels[y * width + x]);
            }
            if (scale > 1)
            {
                // Lanczos3 upscaling of the 9 × 9 crop yields a 162 × 162 image.
                img.Mutate(ctx => ctx.Resize(width * scale, height * scale,
                    SixLabors.ImageSharp.Processing.KnownResamplers.Lanczos3));
            }
            using var ms = new MemoryStream();
            var encoder = new SixLabors.ImageSharp.Formats.Png.PngEncoder
            {
                BitDepth = SixLabors.ImageSharp.Formats.Png.PngBitDepth.Bit8,
                ColorType = SixLabors.ImageSharp.Formats.Png.PngColorType.Grayscale,
                CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.DefaultCompression,
            };
            img.Save(ms, encoder);
            return ms.ToArray();
        }

        private static async Task ReadExactAsync(Stream stream, byte[] buf, CancellationToken ct)
        {
            // Fills the whole buffer.
            await ReadExactAsync(stream, buf, 0, buf.Length, ct);
        }

        /// <summary>
        /// Loops because one ReadAsync can return fewer bytes than asked; a zero-byte read means
        /// the peer closed, and the resulting IOException sends RunAsync into its reconnect
        /// backoff.
        /// </summary>
        private static async Task ReadExactAsync(Stream stream, byte[] buf, int offset, int count, CancellationToken ct)
        {
            var off = 0;
            while (off < count)
            {
                var n = await stream.ReadAsync(buf.AsMemory(offset + off, count - off), ct);
                if (n <= 0) throw new System.IO.IOException("GuideStream EOF");
                off += n;
            }
        }
    }
}
