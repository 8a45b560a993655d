using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using IxvoRia.Api.Drivers.Indigo.Sequencing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// The INDIGO driver's live connection. INDIGO has no Alpaca-style HTTP API
/// to poll. Everything flows out of the server as it happens: connection state,
/// the observing site, guiding telemetry, the guide-star preview, autorun
/// progress and finished frames.
///
/// Frames are downloaded and queued for the library import, unless the
/// controller has a share. In that case the camera writes them to the server's
/// own disk and they are read from there.
/// </summary>
public sealed class IndigoLiveConnection : ITelescopeLiveConnection
{
    /// <summary>Arcsec per radian divided by 1000, for a pixel size in µm over a
    /// focal length in mm.</summary>
    private const double ArcsecPerRadianScaled = 206.265;

    /// <summary>INDIGO's <c>AGENT_GUIDER_STATS.PHASE</c> value for "guiding".</summary>
    private const int GuidingPhase = 0;

    private readonly LiveConnectionContext _ctx;
    private IndigoClient _client;
    private string _host;
    private Task _watchTask;
    private Task _starPreviewTask;
    private int _disposed;
    private bool? _announcedConnected;

    private double? _pixelScale;
    private bool _scaleWarningLogged;
    private readonly CancellationTokenSource _cts = new();
    private int _lastFrame = -1;
    private bool _wasGuiding;

    /// <summary>When this connection was created. Guide samples report their
    /// elapsed time from here.</summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;

    // Latest announced guide frame, picked up by the preview loop.
    private string _latestGuideFrame;

    private readonly IndigoIngestSuppression _suppression;

    /// <summary>
    /// <c>1</c> once this connection has published the site INDIGO reports. See
    /// <see cref="OnGeographicCoordinates"/>.
    /// </summary>
    private int _sitePublished;

    /// <summary>
    /// The import queue that downloaded frames go to. It is resolved out of the
    /// scope factory once, and is null outside the container.
    /// </summary>
    private readonly IIndigoImageIngestQueue _ingestQueue;

    /// <summary>
    /// Whether the camera is currently configured for the share route, or
    /// <c>null</c> when it has not been configured yet. The watch loop
    /// reconfigures the camera whenever this is out of step with the
    /// controller's settings.
    /// </summary>
    private bool? _configuredForShare;

    /// <summary>This controller's shared autorun cache. See <see cref="ResolveAutorunStore"/>.</summary>
    private readonly AutorunStateStore _autorunStore;

    /// <summary>
    /// When an autorun snapshot was last pushed, in <see cref="Environment.TickCount64"/>
    /// milliseconds.
    /// </summary>
    private long _lastAutorunTicks;
    private AutorunSnapshot _lastAutorun;

    /// <summary>
    /// The guide-stream preview crop, in pixels.
    /// </summary>
    private const int StarCropSize = 64;

    /// <summary>Nearest-neighbour upscale applied to the preview PNG displayed by
    /// the GuideStarUpdate viewer.</summary>
    private const int StarDisplayScale = 3;

    /// <summary>
    /// How often the preview blob fetch runs while Guide Stream is open.
    /// </summary>
    private static readonly TimeSpan StarPreviewInterval = TimeSpan.FromMilliseconds(1500);

    /// <summary>Whether the guide camera has been asked for BLOBs. Flipped once, on the
    /// first preview tick, rather than at connect, so a connection with Guide Stream closed
    /// never moves a BLOB's worth of data.</summary>
    private bool _blobsEnabled;

    /// <summary>Frame counter for the preview, counted here rather than taken from
    /// INDIGO's own frame number.</summary>
    private int _previewFrame;

    /// <summary>Set once "no guide frame yet" has been logged, so it is logged only once.</summary>
    private bool _noPreviewLogged;

    /// <summary>The minimum interval between autorun pushes that change neither the
    /// running state nor the frame counts. Pushes that change either of those go out
    /// at once.</summary>
    private static readonly TimeSpan AutorunThrottle = TimeSpan.FromSeconds(1);

    public Guid TelescopeId => _ctx.TelescopeId;

    public IndigoLiveConnection(LiveConnectionContext ctx)
    {
        _ctx = ctx;
        _host = ctx.Host;
        _client = new IndigoClient(_host, ctx.ApiPort, ctx.Log);
        _autorunStore = ResolveAutorunStore(ctx);
        _ingestQueue = Resolve<IIndigoImageIngestQueue>(ctx);
        _suppression = Resolve<IndigoIngestSuppression>(ctx);
    }

    public void Start()
    {
        _client.PropertyChanged += OnProperty;
        _client.ConnectionChanged += OnClientConnectionChanged;
        _client.Start();

        if (_watchTask is null)
            _watchTask = Task.Run(() => WatchAsync(_cts.Token));
        if (_starPreviewTask is null)
            _starPreviewTask = Task.Run(() => StarPreviewLoopAsync(_cts.Token));

        // Starting is announced before any connection event, so the UI shows "connecting" right
        // away.
        _ = PushStateAsync("connecting", null, null);
    }

    public void UpdateHost(string host)
    {
        // The comparison ignores case, so a host that differs only in case keeps the existing
        // client.
        if (string.Equals(host, _host, StringComparison.OrdinalIgnoreCase)) return;
        _host = host;

        // The old client is unhooked before the new one is hooked, so a late event from the old
        // host cannot land in the reset state below.
        var old = _client;
        old.PropertyChanged -= OnProperty;
        old.ConnectionChanged -= OnClientConnectionChanged;

        var next = new IndigoClient(host, _ctx.ApiPort, _ctx.Log);
        next.PropertyChanged += OnProperty;
        next.ConnectionChanged += OnClientConnectionChanged;
        _client = next;

        // A different host can be a different camera with a different pixel size.
        _pixelScale = null;
        _scaleWarningLogged = false;
        _lastFrame = -1;
        _blobsEnabled = false;
        _latestGuideFrame = null;
        // It is also a different server, so the next one has to be configured afresh.
        _configuredForShare = null;
        // No guider rate carries across an endpoint change. Push the empty
        // epoch now so the chart and the viewer never inherit the old host's.
        _ctx.GuidingSink.Reset(_ctx.TelescopeId);

        // The old client is disposed in the background, so UpdateHost does not block on its
        // shutdown. A failure there is only logged.
        _ = Task.Run(async () =>
        {
            try { await old.DisposeAsync(); }
            catch (Exception ex) { _ctx.Log.LogDebug(ex, "INDIGO: disposing the old client failed"); }
        });

        next.Start();
    }

    /// <summary>Role → device resolution, against the operator's selection.</summary>
    private IndigoDeviceResolver Resolver =>
        new(_client, IndigoDeviceSelection.FromJson(LoadSelectionJson()), _ctx.Log);

    /// <summary>The controller's shared cache, or a throwaway one outside the
    /// container. Only the unit tests ever hit the throwaway case, since a live
    /// connection is always resolved from a controller that exists.</summary>
    private static AutorunStateStore ResolveAutorunStore(LiveConnectionContext ctx)
        => Resolve<AutorunStateStore>(ctx) ?? new AutorunStateStore();

    /// <summary>
    /// One service out of a throwaway scope. Both consumers of library frames
    /// live on the container, not in this connection's provider. Returns null
    /// where there is no container, which only the unit tests hit.
    /// </summary>
    private static T Resolve<T>(LiveConnectionContext ctx) where T : class
    {
        // Any failure to resolve, including a disposed provider, gives null. Callers treat null as
        // running outside the container.
        try
        {
            using var scope = ctx.ScopeFactory.CreateScope();
            return scope.ServiceProvider.GetService(typeof(T)) as T;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether frames should be read from the share rather than downloaded.
    /// A missing settings service is not fatal: "no share" just means the
    /// download route.
    /// </summary>
    private bool HasShare()
    {
        try
        {
            using var scope = _ctx.ScopeFactory.CreateScope();
            return (scope.ServiceProvider.GetService(typeof(IIndigoControllerSettings))
                as IIndigoControllerSettings)?.HasSmbShare(_ctx.ControllerId) ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The operator's device selection, or null. The resolver falls back to its
    /// heuristic on nulls.
    /// </summary>
    private string LoadSelectionJson()
    {
        try
        {
            using var scope = _ctx.ScopeFactory.CreateScope();
            return (scope.ServiceProvider.GetService(typeof(IIndigoControllerSettings))
                as IIndigoControllerSettings)?.SelectionJsonFor(_ctx.ControllerId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void OnProperty(IndigoPropertyVector vector)
    {
        if (vector.Name == "GEOGRAPHIC_COORDINATES")
        {
            try { OnGeographicCoordinates(vector); }
            catch (Exception ex) { _ctx.Log.LogDebug(ex, "INDIGO: site handling failed"); }
        }

        if (Array.IndexOf(ImagerProperties, vector.Name) >= 0)
        {
            try { OnImagerProperty(vector); }
            catch (Exception ex) { _ctx.Log.LogDebug(ex, "INDIGO: batch progress handling failed"); }
        }

        // Which device a vector belongs to is the point. CCD_IMAGE on the guider
        // agent's device is the live preview frame. CCD_IMAGE on the camera or the
        // imager agent is a science frame to push to IxvoRia.
        //
        // Everything below is a TryResolve, not a device-name check. The devices are
        // taken from whatever the operator selected. See IndigoDeviceResolver.
        if (vector.Name is not ("AGENT_GUIDER_STATS" or "CCD_IMAGE")) return;

        var r = Resolver;

        if (vector.Name == "CCD_IMAGE")
        {
            if (r.TryResolve(IndigoRole.GuiderAgent, out var guider, out _) &&
                string.Equals(vector.Device, guider, StringComparison.Ordinal))
            {
                try { NoteGuideFrame(vector); }
                catch (Exception ex) { _ctx.Log.LogDebug(ex, "INDIGO: guide frame handling failed"); }
                return;
            }

            var onCamera =
                r.TryResolve(IndigoRole.Camera, out var camera, out _) &&
                string.Equals(vector.Device, camera, StringComparison.Ordinal);
            if (!onCamera && r.TryResolve(IndigoRole.ImagerAgent, out var imager, out _))
                onCamera = string.Equals(vector.Device, imager, StringComparison.Ordinal);
            if (onCamera)
            {
                try { OnFrameReady(vector); }
                catch (Exception ex) { _ctx.Log.LogDebug(ex, "INDIGO: frame handling failed"); }
            }
            return;
        }

        if (!r.TryResolve(IndigoRole.GuiderAgent, out var agent, out _)) return;
        if (!string.Equals(vector.Device, agent, StringComparison.Ordinal)) return;

        try { OnGuiderStats(vector); }
        catch (Exception ex) { _ctx.Log.LogDebug(ex, "INDIGO: guider stats handling failed"); }
    }

    // ---- observing site --------------------------------------------------

    /// <summary>
    /// Publishes the mount's <c>GEOGRAPHIC_COORDINATES</c> as the telescope's observing
    /// site, once per connection.
    /// </summary>
    private void OnGeographicCoordinates(IndigoPropertyVector vector)
    {
        // This is a cheap early exit. The Interlocked.Exchange further down is what actually keeps
        // the publish to one caller.
        if (Volatile.Read(ref _sitePublished) == 1) return;

        var r = Resolver;
        // The mount agent's vector first, then the mount's own.
        var onMount =
            r.TryResolve(IndigoRole.MountAgent, out var mount, out _) &&
            string.Equals(vector.Device, mount, StringComparison.Ordinal);
        if (!onMount)
        {
            var onAgentWrapper =
                r.TryResolve(IndigoRole.Mount, out var wrapper, out _) &&
                string.Equals(vector.Device, wrapper, StringComparison.Ordinal);
            if (!onAgentWrapper) return;
        }

        var lat = vector["LATITUDE"]?.AsNumber() ?? double.NaN;
        var lon = vector["LONGITUDE"]?.AsNumber() ?? double.NaN;
        // Latitude must lie in [-90, 90]. Longitude is accepted in [-180, 360], so both the signed
        // and the 0..360 conventions pass. A point within 1e-9 of 0,0 on both axes is read as no
        // fix.
        if (!double.IsFinite(lat) || !double.IsFinite(lon) ||
            lat is < -90 or > 90 || lon is < -180 or > 360 ||
            (Math.Abs(lat) < 1e-9 && Math.Abs(lon) < 1e-9))
            return;   // INDIGO's "no fix" state, not a place

        // Reading the guard and exchanging it form a two-step check. The property event and the
        // watch loop can both reach this point, and only the caller that flips 0 to 1 publishes.
        if (Interlocked.Exchange(ref _sitePublished, 1) == 1) return;
        _ = PublishSiteAsync(lat, lon);
    }

    /// <summary>
    /// On failure the guard goes back to 0. The next GEOGRAPHIC_COORDINATES update, or the watch
    /// loop's 5-second poll, then tries again.
    /// </summary>
    private async Task PublishSiteAsync(double latitude, double longitude)
    {
        try
        {
            await _ctx.Events.Publish("TelescopeSiteDetected",
                new TelescopeSiteDetectedEvent(_ctx.TelescopeId, latitude, longitude, "INDIGO mount"),
                _cts.Token);
        }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "INDIGO [{Telescope}] observing-site publish failed; the next property update will retry",
                _ctx.TelescopeName);
            // Release the guard so a later update retries.
            Volatile.Write(ref _sitePublished, 0);
        }
    }

    // ---- guider -----------------------------------------------------------

    /// <summary>
    /// Remembers the guider agent's latest announced frame. The preview loop
    /// fetches it on its next tick.
    /// </summary>
    private void NoteGuideFrame(IndigoPropertyVector image)
    {
        // Only the latest announce is kept.
        var blobPath = image.BlobPath;
        if (blobPath is not null)
            Interlocked.Exchange(ref _latestGuideFrame, blobPath);
    }

    private void OnGuiderStats(IndigoPropertyVector stats)
    {
        // A missing PHASE reads as -1, which counts as not guiding. A reset is only sent on the
        // transition out of guiding, not on every non-guiding vector.
        var phase = (int)(stats["PHASE"]?.AsNumber() ?? -1);
        if (phase != GuidingPhase)
        {
            if (_wasGuiding)
            {
                // Guiding toggled off, so tell the chart to drop its buffer.
                _wasGuiding = false;
                // Setting this to -1 makes the first frame of the next guiding session count even
                // if its number repeats the last one.
                _lastFrame = -1;
                _ctx.GuidingSink.Reset(_ctx.TelescopeId);
            }
            return;
        }

        _wasGuiding = true;
        // A missing FRAME reads as 0. Repeated stats with the same number are dropped, so each
        // guide frame yields at most one sample.
        int frame = (int)(stats["FRAME"]?.AsNumber() ?? 0);
        if (frame == _lastFrame) return;   // the rate is replayed; only fresh frames count
        _lastFrame = frame;

        // With no known scale this is 1, so the drift stays in pixels. Example: a 3.75 µm pixel at
        // 240 mm gives 206.265 * 3.75 / 240 ≈ 3.22 "/px.
        double scale = PixelScale();
        double ra = stats["DRIFT_RA"]?.AsNumber() ?? 0;
        double dec = stats["DRIFT_DEC"]?.AsNumber() ?? 0;
        double snr = stats["SNR"]?.AsNumber() ?? 0;

        // The agent calibrates and dithers itself; "dithering" offsets each frame
        // and then settles, which is the nearest equivalent to a dither dip.
        bool dithering = (stats["DITHERING"]?.AsNumber() ?? 0) > 0;

        _ctx.GuidingSink.Submit(_ctx.TelescopeId, new GuideSample(
            Frame: frame,
            Time: (DateTimeOffset.UtcNow - _startedAt).TotalSeconds,
            RaErrorArcsec: ra * scale,
            DecErrorArcsec: dec * scale,
            Snr: snr > 0 ? snr : null,
            IsSettle: dithering,
            IsDither: dithering));

        // RMS out of the same stats vector, so the chart agrees with the device
        // instead of computing its own from the sample buffer. RMSE_* is in pixels.
        double rmsRa = (stats["RMSE_RA"]?.AsNumber() ?? 0) * scale;
        // The total is the quadrature sum. Example: 0.6" RA and 0.8" Dec give a total of 1.0".
        double rmsDec = (stats["RMSE_DEC"]?.AsNumber() ?? 0) * scale;
        _ctx.GuidingSink.SubmitRms(_ctx.TelescopeId,
            rmsRa: rmsRa,
            rmsDec: rmsDec,
            rmsTotal: Math.Sqrt(rmsRa * rmsRa + rmsDec * rmsDec));
    }

    /// <summary>
    /// The guide camera's pixel size and focal length give arcsec/px directly.
    /// Without both, this returns 1 and the telemetry stays in pixels. That is
    /// flagged in the log once.
    /// </summary>
    private double PixelScale()
    {
        // Only a scale that was actually derived is cached. The fallback of 1 is not, so the next
        // call looks at CCD_INFO and CCD_LENS again until both report.
        if (_pixelScale is { } cached) return cached;

        double scale = 1.0;
        var r = Resolver;

        // 206.265 * pixel[um] / focal[mm] → arcsec/px.
        if (r.TryResolve(IndigoRole.GuideCamera, out var camera, out _))
        {
            var pixel = _client.Get(camera, "CCD_INFO")?["PIXEL_SIZE"]?.AsNumber();
            var focal = _client.Get(camera, "CCD_LENS")?["FOCAL_LENGTH"]?.AsNumber();
            if (pixel is > 0 && focal is > 0)
            {
                scale = ArcsecPerRadianScaled * pixel.Value / focal.Value;
                _pixelScale = scale;
                _ctx.Log.LogInformation(
                    "INDIGO [{Telescope}]: guider scale {Scale:F2}\"/px from '{Camera}' ({Pixel} µm / {Focal} mm).",
                    _ctx.TelescopeName, scale, camera, pixel, focal);
                return scale;
            }
        }

        // The warning appears once per host. UpdateHost clears the flag along with the cached
        // scale.
        if (!_scaleWarningLogged)
        {
            _scaleWarningLogged = true;
            _ctx.Log.LogWarning(
                "INDIGO [{Telescope}]: the guiding chart is in guider PIXELS, not arcseconds — " +
                "the guide camera does not report both CCD_INFO.PIXEL_SIZE and CCD_LENS.FOCAL_LENGTH. " +
                "Set the guide scope's focal length on the camera in your INDIGO client to get real arcseconds.",
                _ctx.TelescopeName);
        }
        return scale;
    }

    // ---- library images ---------------------------------------------------

    /// <summary>
    /// Handles a frame that the camera or the imager agent announced. On the share
    /// route, the camera wrote the frame to the server's own disk and it is read
    /// from there. Otherwise the BLOB is downloaded to a staging file and queued
    /// for the library import. Nothing here parses the frame.
    /// </summary>
    private void OnFrameReady(IndigoPropertyVector image)
    {
        var path = image.BlobPath;
        // Outside the container there is no queue, so frames are ignored rather than downloaded.
        if (path is null || _ingestQueue is null) return;

        // Frames announced while a diagnostic exposure runs for this controller
        // are not library data.
        if (_suppression?.IsSuppressed(_ctx.ControllerId) == true)
        {
            _ctx.Log.LogDebug(
                "INDIGO [{Telescope}]: ignoring a frame announced while a diagnostic exposure is in progress — it is not library data.",
                _ctx.TelescopeName);
            return;
        }

        // On the share route the frame is already on the server's disk.
        if (_configuredForShare == true) return;

        // The time is captured before the download starts, so a slow or throttled transfer does
        // not shift the frame's timestamp.
        var announcedAt = DateTimeOffset.UtcNow;   // the announce, not the download's end
        _ = Task.Run(async () =>
        {
            // Stage the download in the temp directory and hand the queue a path,
            // never the bytes. The transfer runs under the shared download throttle.
            var stagedPath = Path.Combine(Path.GetTempPath(), $"indigo-{Guid.NewGuid():N}.fits");
            try
            {
                // This throttle is shared across connections, so many cameras finishing at once
                // cannot all transfer in parallel. Waiting for it can also be cancelled by
                // dispose.
                using (await FrameDownloadThrottle.Shared.EnterAsync(_cts.Token))
                await using (var file = File.Create(stagedPath))
                {
                    await _client.DownloadBlobAsync(path, file, _cts.Token);
                }

                long size = new FileInfo(stagedPath).Length;
                if (size == 0)
                {
                    _ctx.Log.LogWarning(
                        "INDIGO [{Telescope}]: the frame at {Path} was empty",
                        _ctx.TelescopeName, path);
                    File.Delete(stagedPath);   // no item, and so nothing for the drain's finally
                    return;
                }

                // Once the item is queued, the staged file belongs to the queue. On every path
                // that does not enqueue, the file is deleted here.
                _ingestQueue.Enqueue(new IndigoImageItem(
                    _ctx.ControllerId, _ctx.TelescopeId, stagedPath, size, announcedAt));
            }
            catch (OperationCanceledException)
            {
                // A cancelled download leaves a partial file, so it is removed without logging.
                TryDelete(stagedPath);
            }
            catch (Exception ex)
            {
                TryDelete(stagedPath);
                _ctx.Log.LogWarning(ex,
                    "INDIGO [{Telescope}]: could not download the frame at {Path}",
                    _ctx.TelescopeName, path);
            }
        });
    }

    /// <summary>Best-effort cleanup of a half-written ingest staging file.</summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { /* best effort */ }
    }

    /// <summary>
    /// Writes the camera's capture configuration for the route: the FITS format,
    /// the upload mode, and BLOBs on when frames are to come to IxvoRia.
    /// </summary>
    private async Task ConfigureCaptureAsync(string camera, bool viaShare, CancellationToken ct)
    {
        // FITS, in case the camera is set to another format. This is a property
        // write, so it applies before the next exposure.
        await _client.SetAsync(camera, "CCD_IMAGE_FORMAT",
            new Dictionary<string, object>(StringComparer.Ordinal) { ["FITS"] = true },
            TimeSpan.FromSeconds(15), ct);

        await _client.SetAsync(camera, "CCD_UPLOAD_MODE", new Dictionary<string, object>(StringComparer.Ordinal)
        {
            [viaShare ? "LOCAL" : "CLIENT"] = true,
        }, TimeSpan.FromSeconds(15), ct);

        // Only the client route needs the frame's bytes.
        if (!viaShare)
            await _client.EnableBlobsAsync(camera, "CCD_IMAGE", ct);

        // Reported for the log only.
        var directory =
            _client.Get(camera, "CCD_LOCAL_MODE")?["DIR"]?.AsText();
        _ctx.Log.LogInformation(
            viaShare
                ? "INDIGO [{Telescope}]: '{Camera}' will write FITS frames to the server's own disk ({Directory}); IxvoRia reads them from the share."
                : "INDIGO [{Telescope}]: '{Camera}' will send FITS frames straight to IxvoRia. (Its local directory is {Directory}, unused on this route.)",
            _ctx.TelescopeName, camera, directory ?? "not reported");
    }

    // ---- batch / autorun --------------------------------------------------

    /// <summary>
    /// The INDIGO imager agent's sequence vectors, mapped to an autorun snapshot.
    /// Frame counts move per exposure while a run is going and not at all otherwise.
    /// </summary>
    private static readonly string[] ImagerProperties =
    [
        "AGENT_IMAGER_BATCH", "AGENT_IMAGER_STATS", "AGENT_START_PROCESS", "AGENT_PAUSE_PROCESS",
    ];

    private void OnImagerProperty(IndigoPropertyVector vector)
    {
        // Only the imager agent's own vectors count.
        if (!Resolver.TryResolve(IndigoRole.ImagerAgent, out var imager, out _)) return;
        if (!string.Equals(vector.Device, imager, StringComparison.Ordinal)) return;

        var snapshot = IndigoBatchMapper.Map(
            _client.Get(imager, "AGENT_IMAGER_BATCH"),
            _client.Get(imager, "AGENT_IMAGER_STATS"),
            _client.Get(imager, "AGENT_START_PROCESS"),
            _client.Get(imager, "AGENT_PAUSE_PROCESS"),
            _client.Get(imager, "CCD_FRAME_TYPE"));
        if (snapshot is null) return;

        // Independent of the throttle below. This keeps a busy run from
        // announcing the same snapshot it already did.
        if (snapshot == _lastAutorun) return;

        // A change of running state or frame counts always gets through; anything
        // else is throttled by AutorunThrottle.
        var wantsPush =
            snapshot.IsRunning != _lastAutorun?.IsRunning ||
            snapshot.FrameCurrent != _lastAutorun?.FrameCurrent ||
            snapshot.FrameTotal != _lastAutorun?.FrameTotal;
        // TickCount64 is monotonic, so changes to the wall clock cannot stall or flood the
        // throttle. Example: a text-only change 400 ms after the last push is dropped; the same
        // change at 1200 ms goes out.
        var elapsed = Environment.TickCount64 - Interlocked.Read(ref _lastAutorunTicks);
        if (!wantsPush && elapsed < AutorunThrottle.TotalMilliseconds) return;

        Interlocked.Exchange(ref _lastAutorunTicks, Environment.TickCount64);
        // Store and push are both updated only on a push. A throttled snapshot is dropped, not
        // deferred, so its state appears only with the next vector that gets through.
        _lastAutorun = snapshot;
        _autorunStore.Set(_ctx.TelescopeId, snapshot);
        _ = PublishAutorunAsync(snapshot);
    }

    /// <summary>
    /// Feeds the Guide Stream preview. While someone watches, each tick fetches the
    /// guider agent's latest announced frame as a raw BLOB and publishes a crop
    /// around the guide star.
    /// </summary>
    private async Task StarPreviewLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes first in each pass, so the first fetch happens at least 1.5 s
                // after Start.
                await Task.Delay(StarPreviewInterval, ct);

                // Only worth the work while someone has Guide Stream open.
                if (_ctx.GuideStreamSubscribers?.HasActiveSubscriber(_ctx.TelescopeId) != true)
                    continue;

                if (!_client.IsConnected) continue;
                if (!Resolver.TryResolve(IndigoRole.GuiderAgent, out var agent, out _)) continue;

                // CCD_IMAGE BLOBs are off by default: the agent announces frames without
                // sending their bytes. They are turned on here, once, for the guider only.
                if (!_blobsEnabled)
                {
                    // If enabling fails, the exception is logged and _blobsEnabled stays false.
                    // The next tick then tries again.
                    await _client.EnableBlobsAsync(agent, "CCD_IMAGE", ct);
                    _blobsEnabled = true;
                    continue;   // its first frame is already on its way; fetch it next tick
                }

                // The latest announced guide frame, taken so it is fetched only once.
                var blobPath = Interlocked.Exchange(ref _latestGuideFrame, null);
                if (blobPath is null)
                {
                    // Not an error, since guiding has not exposed a frame yet. It is
                    // still worth one line the first time.
                    if (!_noPreviewLogged)
                    {
                        _noPreviewLogged = true;
                        _ctx.Log.LogDebug(
                            "INDIGO [{Telescope}]: '{Agent}' has announced no guide frame yet; the preview stays empty until it does.",
                            _ctx.TelescopeName, agent);
                    }
                    continue;
                }

                await PublishStarAsync(agent, blobPath, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _ctx.Log.LogDebug(ex, "INDIGO [{Telescope}] guide-star preview failed", _ctx.TelescopeName);
            }
        }
    }

    private async Task PublishStarAsync(string agent, string blobPath, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        await _client.DownloadBlobAsync(blobPath, ms, ct);

        // GetBuffer exposes the stream's backing array without copying it. Only the first Length
        // bytes are valid, hence the slice.
        var raw = IndigoRawImage.Decode(ms.GetBuffer().AsSpan(0, (int)ms.Length));

        // Crop around the guider's selection. Fall back to the brightest pixel
        // while the selection is not set.
        var sel = _client.Get(agent, "AGENT_GUIDER_SELECTION");
        int sx = (int)(sel?["X"]?.AsNumber() ?? 0);
        int sy = (int)(sel?["Y"]?.AsNumber() ?? 0);

        // A selection coordinate of 0 counts as not set. A star selected at x = 0 or y = 0 would
        // therefore fall back to the brightest pixel.
        var (cx, cy) = sx > 0 && sy > 0
            ? (sx, sy)
            : raw.BrightestPixel();

        // The crop may come back smaller than StarCropSize, which is why selSize from the result
        // is used. SelectionX and SelectionY are the centre relative to the crop origin ox, oy.
        var (selection, selSize, ox, oy) = raw.Crop(cx, cy, StarCropSize);

        // Stretch first, on the whole crop. The PNG, PeakPixel and ProfileX must all
        // describe the same stretched frame.
        var stretched = GuideStarPreviewRenderer.To8BitStretched(selection);
        var pngBytes = GuideStarPreviewRenderer.EncodeL8Png(stretched, selSize, selSize, StarDisplayScale);
        // HFD is measured on the stretched 8-bit crop, the same data as the PNG and the peak.
        double starHfdPx = GuideStarProcessor.ComputeHfd(stretched, selSize, selSize);
        var starPeak = GuideStarProcessor.ComputePeak(stretched);
        var starProfileX = GuideStarProcessor.ComputeProfile(stretched, selSize, selSize);

        double pixelScale = PixelScale();

        var update = new GuideStarUpdateEvent(
            TelescopeId: _ctx.TelescopeId,

            // Monotonic per preview, not the device's own frame number.
            Frame: ++_previewFrame,

            PngBase64: Convert.ToBase64String(pngBytes),
            Width: selSize * StarDisplayScale,
            Height: selSize * StarDisplayScale,
            HfdPx: starHfdPx,

            // px → arcsec via the guide camera's own scale. Omitted when the
            // scale is unknown.
            HfdArcsec: starHfdPx > 0 && pixelScale > 1.0 ? starHfdPx * pixelScale : null,

            PeakAdu: starPeak,
            PeakPercent: Math.Clamp(starPeak / 255d, 0, 1),
            LockX: cx - ox,
            LockY: cy - oy,
            ox,
            oy,
            null,
            Profile: starProfileX);

        try
        {
            await _ctx.Events.Publish("GuideStarUpdate", update, ct);
        }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "INDIGO guide-star publish failed");
        }
    }

    private async Task PublishAutorunAsync(AutorunSnapshot snapshot)
    {
        try
        {
            await _ctx.Events.Publish("AutorunUpdate", new AutorunUpdateEvent(
                _ctx.TelescopeId, snapshot.IsRunning, snapshot.Mode, snapshot.FrameType, snapshot.TargetName,
                snapshot.SequenceCurrent, snapshot.SequenceTotal,
                snapshot.FrameCurrent, snapshot.FrameTotal,
                snapshot.PlanCurrent, snapshot.PlanTotal,
                snapshot.LastEventState), _cts.Token);
        }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "INDIGO [{Telescope}] autorun push failed", _ctx.TelescopeName);
        }
    }

    // ---- connection lifecycle ---------------------------------------------

    private void OnClientConnectionChanged(bool connected)
    {
        // The returned task is discarded. PushStateAsync catches its own errors, so nothing
        // escapes.
        Announce(connected, connected ? null : "The INDIGO server connection dropped.");
    }

    private async Task WatchAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Every 5 seconds while connected, this loop republishes "connected", retries the
                // site, and re-checks the capture route.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);

                if (_client.IsConnected)
                {
                    var resolver = Resolver;

                    // The mount's own site, until one has been published. See
                    // PublishSiteAsync.
                    if (Volatile.Read(ref _sitePublished) == 0)
                    {
                        IndigoPropertyVector siteVector = null;
                        if (resolver.TryResolve(IndigoRole.MountAgent, out var siteMount, out _))
                            siteVector = _client.Get(siteMount, "GEOGRAPHIC_COORDINATES");
                        if (siteVector is null && resolver.TryResolve(IndigoRole.Mount, out var siteWrapper, out _))
                            siteVector = _client.Get(siteWrapper, "GEOGRAPHIC_COORDINATES");
                        if (siteVector is not null) OnGeographicCoordinates(siteVector);
                    }

                    // Keep the camera on the route the settings want. This is done here
                    // rather than at connect, so that a camera which connects after the
                    // driver is configured too.
                    var wantsShare = HasShare();
                    // The camera is reconfigured only once it has reported CCD_IMAGE_FORMAT, so
                    // there is a property to write to. This handles a camera that appears after
                    // the server connects.
                    if (_configuredForShare != wantsShare &&
                        resolver.TryResolve(IndigoRole.Camera, out var camera, out _) &&
                        _client.Get(camera, "CCD_IMAGE_FORMAT") is not null)
                    {
                        var previous = _configuredForShare;
                        // The flag is set before the await, so frames arriving during
                        // configuration are already routed by the new setting. It is rolled back
                        // if the configuration throws.
                        _configuredForShare = wantsShare;
                        try { await ConfigureCaptureAsync(camera, wantsShare, ct); }
                        catch (Exception ex)
                        {
                            // Restored, so the next pass retries.
                            _configuredForShare = previous;
                            _ctx.Log.LogDebug(ex, "INDIGO: could not configure '{Camera}' for capture", camera);
                        }
                    }

                    // The guider's missing-device warning rides along with the state.
                    var guiderMissing = resolver.TryResolve(IndigoRole.GuiderAgent, out _, out var guiderError) ? null : guiderError;
                    // This pushes on every pass without a change check, unlike Announce. The
                    // guider's missing-device error is passed through as the state's error text.
                    await PushStateAsync("connected", ServerBanner(), guiderMissing);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "INDIGO [{Telescope}] watch loop ended", _ctx.TelescopeName);
        }
    }

    private string ServerBanner()
    {
        var info = _client.Get("Server", "INFO");
        var version = info?["DEVICE_VERSION"]?.AsText();
        return string.IsNullOrWhiteSpace(version) ? null : "INDIGO " + version;
    }

    private async Task Announce(bool connected, string error)
    {
        // Only transitions are pushed. The first event after start always goes through, because
        // the field starts as null.
        if (connected == _announcedConnected) return;
        _announcedConnected = connected;
        await PushStateAsync(connected ? "connected" : "disconnected",
            connected ? ServerBanner() : null, error);
    }

    private async Task PushStateAsync(string state, string version, string error)
    {
        try
        {
            await _ctx.Events.Publish("TelescopeConnectionState",
                new TelescopeConnectionStateEvent(_ctx.TelescopeId, state, version, error),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "INDIGO [{Telescope}] state push failed", _ctx.TelescopeName);
        }
    }

    /// <summary>
    /// Runs once: the exchange on _disposed turns a second call into a no-op. Cancelling first
    /// stops the loops and any in-flight downloads before the client under them is disposed. Each
    /// loop gets at most 3 seconds to finish, and any fault from a loop is swallowed. The state
    /// push comes last and uses CancellationToken.None, so it still goes out after _cts is
    /// cancelled.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _cts.CancelAsync();

        _client.PropertyChanged -= OnProperty;
        _client.ConnectionChanged -= OnClientConnectionChanged;
        try { await _client.DisposeAsync(); } catch (Exception) { }

        foreach (var task in new[] { _watchTask, _starPreviewTask })
        {
            if (task is null) continue;
            try { await task.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (Exception) { }
        }
        _watchTask = null;
        _starPreviewTask = null;

        // Reset the chart, so that no reconnect can replay the latest
        // pre-disconnect rate into it.
        _ctx.GuidingSink.Reset(_ctx.TelescopeId);

        // Dropping the connection ends the batch this cache describes.
        _autorunStore.Clear(_ctx.TelescopeId);
        await PushStateAsync("disconnected", null, null);
        // Disposed only after the final push, which does not use this token. Any background task
        // still holding _cts.Token after this point would throw ObjectDisposedException.
        _cts.Dispose();
    }
}
