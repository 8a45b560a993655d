using System.Net.Http;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.Nina.Phd2;
using IxvoRia.Api.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Live integration with N.I.N.A.'s sequencer and guider through its Advanced
/// API: the read-only guider graph and sequence tree give telescope-native progress and
/// image events, while the connected PHD2 client supplies frame history, RMS, and star
/// previews. The API is required; PHD2 is optional (default port 4400) and guide-star
/// imaging is PHD2-only. Construction is cheap; the poll loop and event socket run
/// between <see cref="Start"/> and <see cref="DisposeAsync"/>.
/// </summary>
public sealed class NinaLiveConnection : ITelescopeLiveConnection, IAsyncDisposable
{
    private readonly LiveConnectionContext _ctx;
    private readonly HttpClient _http;
    private NinaApiClient _api;
    private NinaEventSocket _socket;
    private readonly CancellationTokenSource _cts = new();
    private Task _pollTask;
    private Task _siteTask;
    private string _host;

    private long _lastStepId;
    private int _frame;
    private DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private bool _announcedConnected;

    private static readonly TimeSpan GraphPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    // Set on SEQUENCE-STARTING and cleared on SEQUENCE-FINISHED; gates the
    // sequence-tree poll after the first probe.
    private volatile bool _sequenceRunning;
    private DateTimeOffset _lastSequencePoll = DateTimeOffset.MinValue;
    private static readonly TimeSpan SequencePollInterval = TimeSpan.FromSeconds(5);

    private readonly AutorunStateStore _autorunStore;
    private readonly INinaImageIngestQueue _ingestQueue;

    public NinaLiveConnection(LiveConnectionContext ctx, int phd2Port = Phd2Client.DefaultPort)
    {
        _ctx = ctx;
        _phd2Port = phd2Port;
        _host = ctx.Host;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _api = new NinaApiClient(_http, _host, ctx.ApiPort, ctx.Log, "v2");
        _autorunStore = ResolveAutorunStore(ctx);
        _ingestQueue = Resolve<INinaImageIngestQueue>(ctx);
    }

    /// <summary>
    /// Resolves a singleton from the host that tolerates its absence.
    /// </summary>
    private static T Resolve<T>(LiveConnectionContext ctx) where T : class
    {
        try
        {
            using var scope = ctx.ScopeFactory.CreateScope();
            return scope.ServiceProvider.GetService(typeof(T)) as T;
        }
        catch (Exception) { return null; }
    }

    private static AutorunStateStore ResolveAutorunStore(LiveConnectionContext ctx)
        => Resolve<AutorunStateStore>(ctx) ?? new AutorunStateStore();

    public Guid TelescopeId => _ctx.TelescopeId;

    public void Start()
    {
        _socket = new NinaEventSocket(_host, _ctx.ApiPort, _api, OnEvent, OnSocketConnectionChanged, _ctx.Log);
        _socket.Start();

        _phd2 = new Phd2Client(_host, _phd2Port, OnPhd2GuideStep, OnPhd2ConnectionChanged, _ctx.Log);
        _phd2.Start();

        // The ??= guards keep a repeated Start from launching a second copy of each loop, but the
        // socket and PHD2 client are rebuilt on every call.
        _pollTask ??= Task.Run(() => PollLoopAsync(_cts.Token));
        _starPreviewTask ??= Task.Run(() => StarPreviewLoopAsync(_cts.Token));
        _siteTask ??= Task.Run(() => DetectSiteUntilAvailableAsync(_cts.Token));
        // Fire-and-forget so Start returns at once; a failed push is only logged inside
        // PushStateAsync.
        _ = PushStateAsync("connecting", null, null, CancellationToken.None);
    }

    /// <summary>
    /// Imports the observing site from the NINA profile and keeps retrying until the
    /// active profile exposes usable coordinates.
    /// </summary>
    private async Task DetectSiteUntilAvailableAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var profile = await _api.GetActiveProfileAsync(ct);
                var settings = profile.AstrometrySettings
                    ?? throw new InvalidDataException("The active NINA profile has no astrometry settings.");
                // Latitude must lie in -90..90 and longitude in -180..360, so both signed and
                // 0..360 east longitudes pass; an exact 0,0 pair is treated as an unset profile
                // rather than a real site.
                bool unsupported = !double.IsFinite(settings.Latitude)
                    || settings.Latitude is < -90 or > 90
                    || !double.IsFinite(settings.Longitude)
                    || settings.Longitude is < -180 or > 360
                    || (Math.Abs(settings.Latitude) < 1e-9 && Math.Abs(settings.Longitude) < 1e-9);
                if (unsupported)
                    throw new InvalidDataException("The active NINA profile has no usable observing site.");

                await _ctx.Events.Publish("TelescopeSiteDetected", new TelescopeSiteDetectedEvent(
                    _ctx.TelescopeId, settings.Latitude, settings.Longitude, "NINA active profile"), ct);
                // Publishes once and stops; later profile changes are not picked up.
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception error)
            {
                _ctx.Log.LogDebug(error, "NINA [{Telescope}] observing-site probe failed; it will retry", _ctx.TelescopeName);
                // Any failure, including a missing profile or bad coordinates, waits one minute
                // before the next attempt.
                try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Repoints the API client, event socket and PHD2 client at a new host.</summary>
    public void UpdateHost(string host)
    {
        // Case-insensitive so a host that differs only in letter case keeps the existing client
        // and socket.
        if (string.Equals(host, _host, StringComparison.OrdinalIgnoreCase)) return;
        _host = host;
        // The shared HttpClient is reused; only the API wrapper is rebuilt for the new host.
        _api = new NinaApiClient(_http, host, _ctx.ApiPort, _ctx.Log, "v2");
        _socket?.UpdateHost(host);
        if (_phd2 is { } oldPhd2)
        {
            _ = oldPhd2.DisposeAsync().AsTask();
            _phd2 = new Phd2Client(host, _phd2Port, OnPhd2GuideStep, OnPhd2ConnectionChanged, _ctx.Log);
            _phd2.Start();
        }
    }

    // --- Guiding: poll the guider graph over REST -------------------------------------
    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollGraphOnceAsync(ct);
                await PollSequenceIfDueAsync(ct);
                await Task.Delay(GraphPollInterval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _ctx.Log.LogDebug(ex, "NINA [{Telescope}] guider graph poll failed", _ctx.TelescopeName);
                // A failed graph poll announces disconnected; Announce only publishes when the
                // state actually changes.
                await Announce(false, null);
                try { await Task.Delay(ReconnectDelay, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task PollGraphOnceAsync(CancellationToken ct)
    {
        // A response from the local NINA instance is proof the plugin is alive; the
        // guider itself may be disconnected (GuideSteps empty or PixelScale 0).
        var graph = await _api.GetGuiderGraphAsync(ct);
        // Any successful graph response counts as connected even if the guider has no data.
        await Announce(true, null);

        var steps = graph.GuideSteps;
        if (steps is null || steps.Count == 0) return;

        // A lower max means NINA cleared or restarted its history: reset the dashboard
        // rather than appending stale continuity.
        long maxId = steps.Max(s => s.Id);
        // Example: after step 120 a graph whose highest id is 5 resets the frame counter and the
        // elapsed-time origin.
        if (maxId < _lastStepId)
        {
            _ctx.Log.LogDebug("NINA [{Telescope}] guide history reset ({Old} → {New})",
                _ctx.TelescopeName, _lastStepId, maxId);
            _ctx.GuidingSink.Reset(_ctx.TelescopeId);
            _lastStepId = 0;
            _frame = 0;
            _startedAt = DateTimeOffset.UtcNow;
        }

        // Pixel-based displacements from NINA need the graph's own PixelScale; when it
        // is unavailable the raw px values are submitted unscaled.
        bool calibrated = double.IsFinite(graph.PixelScale) && graph.PixelScale > 0;
        double scale = calibrated ? graph.PixelScale : 1.0;
        _graphPixelScale = calibrated ? graph.PixelScale : null;

        // When PHD2 is connected, PHD2 is the frame-history source and the graph only
        // advances the step cursor.
        bool phd2Frames = _phd2?.IsConnected == true;

        // Only ids above the cursor are new, and they are walked in ascending order so the cursor
        // ends at the highest one.
        foreach (var step in steps.Where(s => s.Id > _lastStepId).OrderBy(s => s.Id))
        {
            // With PHD2 connected its callback already submits samples; submitting here too would
            // double every frame.
            if (!phd2Frames)
                _ctx.GuidingSink.Submit(_ctx.TelescopeId, new GuideSample(
                    ++_frame, (DateTimeOffset.UtcNow - _startedAt).TotalSeconds,
                    step.RADistanceRaw * scale, step.DECDistanceRaw * scale,
                    AvgDistArcsec: null, Snr: null, IsSettle: false, IsDither: !string.IsNullOrEmpty(step.Dither)));
            _lastStepId = step.Id;
        }

        if (graph.RMS is { } rms)
        {
            // The RMS block's own scale wins when positive; otherwise the graph scale, or 1.0, is
            // used.
            double s = double.IsFinite(rms.Scale) && rms.Scale > 0 ? rms.Scale : scale;
            _ctx.GuidingSink.SubmitRms(_ctx.TelescopeId, rms.RA * s, rms.Dec * s, rms.Total * s);
        }
    }

    // --- Imaging and sequence: event socket -------------------------------------------
    private void OnEvent(NinaEvent e)
    {
        switch (e.Event)
        {
            case "IMAGE-SAVE":
                // Enqueued and handled off the event socket's read loop: fetching the
                // image is an HTTP round-trip.
                _ingestQueue?.Enqueue(new NinaImageSaveItem(
                    _ctx.ControllerId, _ctx.TelescopeId, _host, _ctx.ApiPort,
                    e.Payload, e.Time ?? DateTimeOffset.UtcNow));
                break;

            case "SEQUENCE-STARTING":
                // A start flips to running and resets the throttle so the tree is
                // polled on the next loop tick.
                _sequenceRunning = true;
                // MinValue makes the next PollSequenceIfDueAsync behave as a first probe and skip
                // the five-second throttle.
                _lastSequencePoll = DateTimeOffset.MinValue;
                break;

            case "SEQUENCE-FINISHED":
                _sequenceRunning = false;
                // Not awaited, so the socket's read loop is not blocked by the publish.
                _ = PublishSequenceStoppedAsync();
                break;

            case "GUIDER-DISCONNECTED" or "GUIDER-STOP":
                _ctx.Log.LogDebug("NINA [{Telescope}] guider stopped", _ctx.TelescopeName);
                break;
        }
    }

    /// <summary>
    /// Polls the N.I.N.A. sequence tree when the socket has signalled a live session
    /// (throttled) or on a first pass to detect one already in flight.
    /// </summary>
    private async Task PollSequenceIfDueAsync(CancellationToken ct)
    {
        // Only the first probe runs without a start event, which catches a sequence already
        // running when the connection opened.
        bool firstProbe = _lastSequencePoll == DateTimeOffset.MinValue;
        if (!_sequenceRunning && !firstProbe) return;

        if (!firstProbe && DateTimeOffset.UtcNow - _lastSequencePoll < SequencePollInterval) return;

        // Arm the throttle before the call so a disconnected client is probed at the
        // normal cadence rather than on every loop tick.
        _lastSequencePoll = DateTimeOffset.UtcNow;

        System.Text.Json.JsonElement tree;
        try { tree = await _api.GetSequenceStateAsync(ct); }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "NINA [{Telescope}] sequence state unavailable", _ctx.TelescopeName);
            return;
        }

        // On the first probe, running evidence comes from the tree itself, via a trial mapping
        // with a nonzero frame total.
        var snapshot = NinaSequenceMapper.Map(tree, isRunning: _sequenceRunning || (firstProbe && TreeLooksRunning(tree)));
        if (snapshot is null) return; // unreadable tree — leave the store untouched

        // A first probe that finds a running session latches the flag on so the
        // session keeps being polled.
        if (firstProbe && snapshot.IsRunning) _sequenceRunning = true;

        _autorunStore.Set(_ctx.TelescopeId, snapshot);
        await PublishAutorunAsync(snapshot);
    }

    /// <summary>
    /// Treats the tree as running when it maps to a snapshot with a nonzero frame total.
    /// </summary>
    private static bool TreeLooksRunning(System.Text.Json.JsonElement tree)
    {
        var probe = NinaSequenceMapper.Map(tree, isRunning: true);
        // A null mapping or zero frames counts as idle.
        return probe is not null && probe.FrameTotal > 0;
    }

    /// <summary>
    /// Marks the stored snapshot as stopped and publishes it so all clients disarm
    /// immediately.
    /// </summary>
    private async Task PublishSequenceStoppedAsync()
    {
        var existing = _autorunStore.Get(_ctx.TelescopeId);
        var stopped = existing is null
            ? new AutorunSnapshot(false, "plan", "light", null, 0, 0, 0, 0, 0, 0, "frame_complete")
            : existing with { IsRunning = false, LastEventState = "frame_complete" };

        _autorunStore.Set(_ctx.TelescopeId, stopped);
        await PublishAutorunAsync(stopped);
    }

    private async Task PublishAutorunAsync(AutorunSnapshot snapshot)
    {
        try
        {
            await _ctx.Events.Publish("AutorunUpdate", new AutorunUpdateEvent(
                _ctx.TelescopeId, snapshot.IsRunning, snapshot.Mode, snapshot.FrameType, snapshot.TargetName,
                snapshot.SequenceCurrent, snapshot.SequenceTotal, snapshot.FrameCurrent, snapshot.FrameTotal,
                snapshot.PlanCurrent, snapshot.PlanTotal, snapshot.LastEventState), default);
        }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "NINA [{Telescope}] autorun push failed", _ctx.TelescopeName);
        }
    }

    /// <summary>
    /// Mirrors event-channel drops and recoveries into the announced link state.
    /// </summary>
    private void OnSocketConnectionChanged(bool connected)
    {
        // Not awaited because the socket callback is synchronous; Announce absorbs publish
        // failures.
        Announce(connected, connected ? null : "The NINA event channel dropped.");
    }

    /// <summary>
    /// Publishes the lifecycle state once per transition, and on connect looks up the
    /// NINA version for the panel header (failure there keeps Connected with no version).
    /// </summary>
    private async Task Announce(bool connected, string error)
    {
        // The flag flips before any await, so a second call for the same state returns early and
        // only the first publishes.
        if (connected == _announcedConnected) return;
        _announcedConnected = connected;

        string version = null;
        if (connected)
        {
            // Any version lookup failure leaves version null, and connected is still published.
            try { version = "NINA " + await _api.GetVersionAsync(_cts.Token); }
            catch (Exception) { }
        }
        await PushStateAsync(connected ? "connected" : "disconnected", version, error, CancellationToken.None);
    }

    private async Task PushStateAsync(string state, string firmwareVersion, string error, CancellationToken ct)
    {
        try
        {
            await _ctx.Events.Publish("TelescopeConnectionState", new TelescopeConnectionStateEvent(_ctx.TelescopeId, state, firmwareVersion, error), ct);
        }
        catch (Exception ex)
        {
            _ctx.Log.LogDebug(ex, "NINA [{Telescope}] state push failed", _ctx.TelescopeName);
        }
    }

    /// <summary>
    /// Cancels the loops, then publishes a guaranteed disconnect and closes the client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the loops' delays so the bounded waits below usually finish early.
        if (!_cts.IsCancellationRequested) await _cts.CancelAsync();

        if (_socket is not null)
        {
            try { await _socket.DisposeAsync(); } catch (Exception) { }
            _socket = null;
        }

        if (_phd2 is not null)
        {
            try { await _phd2.DisposeAsync(); } catch (Exception) { }
            _phd2 = null;
        }

        if (_starPreviewTask is not null)
        {
            // Each loop gets at most three seconds; a timeout or fault is ignored so disposal
            // always finishes.
            try { await _starPreviewTask.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (Exception) { }
            _starPreviewTask = null;
        }

        if (_pollTask is not null)
        {
            try { await _pollTask.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (Exception) { }
            _pollTask = null;
        }

        if (_siteTask is not null)
        {
            try { await _siteTask.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (Exception) { }
            _siteTask = null;
        }

        // Guiding and autorun state are cleared before the final disconnect so clients see no
        // stale data after it.
        _ctx.GuidingSink.Reset(_ctx.TelescopeId);
        _autorunStore.Clear(_ctx.TelescopeId);
        await PushStateAsync("disconnected", null, null, CancellationToken.None);

        // The HttpClient is disposed only after the loops have stopped or timed out, since the API
        // client shares it.
        _http.Dispose();
        _cts.Dispose();
    }
    // --- PHD2 enrichment ------------------------------------------------------------------------
    private const int StarCropSize = 64;
    private const int StarDisplayScale = 3;
    private static readonly TimeSpan StarPreviewInterval = TimeSpan.FromMilliseconds(1500);

    private readonly int _phd2Port;
    private Phd2Client _phd2;
    private Task _starPreviewTask;
    private double? _phd2PixelScale;
    private double? _graphPixelScale;
    private int _phd2Frame;

    private void OnPhd2GuideStep(Phd2GuideStep step)
    {
        // PHD2's own pixel scale converts to arcsec; the graph's scale is a fallback
        // until PHD2 has reported one.
        double scale = _phd2PixelScale ?? _graphPixelScale ?? 1.0;
        // Shares _frame with the graph path, so frame numbers keep increasing across a switch
        // between sources.
        int frame = ++_frame;
        double t = (DateTimeOffset.UtcNow - _startedAt).TotalSeconds;
        double raArcsec = step.RaDistanceRaw * scale;
        double decArcsec = step.DecDistanceRaw * scale;
        // Zero or negative values are sent as null rather than as a real zero.
        double? errorArcsec = step.AvgDist > 0 ? step.AvgDist * scale : null;
        double? snr = step.Snr > 0 ? step.Snr : null;

        _ctx.GuidingSink.Submit(_ctx.TelescopeId, new GuideSample(
            frame, t, raArcsec, decArcsec,
            errorArcsec, snr, IsSettle: false, IsDither: false));
    }

    private void OnPhd2ConnectionChanged(bool connected)
    {
        // Clearing on disconnect keeps a stale PHD2 scale from outliving its session; the graph
        // scale takes over.
        if (!connected) _phd2PixelScale = null;
        else _ = Task.Run(async () =>
        {
            // Queried off the callback thread; on failure the graph scale stays the fallback.
            try { _phd2PixelScale = await _phd2.GetPixelScaleAsync(_cts.Token); }
            catch (Exception) { }
        });
    }

    private async Task StarPreviewLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(StarPreviewInterval, ct);
                // The delay runs first, so checks happen at most every 1.5 s even when skipped.
                if (_phd2?.IsConnected != true) continue;
                // Frames are only fetched while some client is watching this telescope's guide
                // stream.
                if (_ctx.GuideStreamSubscribers?.HasActiveSubscriber(_ctx.TelescopeId) != true) continue;

                var image = await _phd2.GetStarImageAsync(StarCropSize, ct);
                if (image is null) continue;

                await PublishStarAsync(image);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _ctx.Log.LogDebug(ex, "NINA [{Telescope}] guide-star preview failed", _ctx.TelescopeName);
            }
        }
    }

    private async Task PublishStarAsync(Phd2StarImage image)
    {
        var u8 = GuideStarPreviewRenderer.To8BitStretched(image.Pixels);
        var png = GuideStarPreviewRenderer.EncodeL8Png(u8, image.Width, image.Height, StarDisplayScale);
        double hfd = GuideStarProcessor.ComputeHfd(u8, image.Width, image.Height);
        byte peak = GuideStarProcessor.ComputePeak(u8);
        var profile = GuideStarProcessor.ComputeProfile(u8, image.Width, image.Height);
        double? pixelScale = _phd2PixelScale ?? _graphPixelScale;
        // HFD is in crop pixels; arcsec is null without a positive scale or HFD.
        double? arcsec = hfd > 0 && pixelScale is > 0 ? hfd * pixelScale.Value : null;

        // Reported dimensions are scaled by StarDisplayScale to match the enlarged PNG.
        var evt = new GuideStarUpdateEvent(
            _ctx.TelescopeId, ++_phd2Frame,
            Convert.ToBase64String(png), image.Width * StarDisplayScale, image.Height * StarDisplayScale,
            hfd, arcsec, peak, Math.Clamp(peak / 255.0, 0, 1),
            image.StarX, image.StarY, 0, 0,
            null, profile);

        try { await _ctx.Events.Publish("GuideStarUpdate", evt, _cts.Token); }
        catch (Exception ex) { _ctx.Log.LogDebug(ex, "NINA guide-star publish failed"); }
    }
}
