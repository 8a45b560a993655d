using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.StellaVita.Wire;
using IxvoRia.Api.Drivers.StellaVita.Wire.CoreService;
using IxvoRia.Api.Services;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Collections.Concurrent;

namespace IxvoRia.Api.Drivers.StellaVita;

/// <summary>
/// Session-scoped gRPC live connection owned by <see cref="StellaVitaGrpcDriver"/>. Holds a
/// long-lived <c>SubscribeEvent</c> stream and emits <c>GuidingSink</c> samples per
/// <c>E_GuideStep</c> (FRAMEWORK §5.4).
/// </summary>
public sealed class StellaVitaGrpcLiveConnection : ITelescopeLiveConnection, IAsyncDisposable
{
	private readonly LiveConnectionContext _ctx;
	private readonly int _port;
	private readonly CancellationTokenSource _cts = new();
	/// <summary>
	/// Non-null once Start has run. DisposeAsync waits on it with a bounded timeout.
	/// </summary>
	private Task? _runTask;

	/// <summary>
	/// This counter restarts at 0 on every link and is incremented per E_GuideStep. It is also
	/// stamped on star-profile events as the latest step number.
	/// </summary>
	private int _frame;
	private DateTimeOffset _startedAt = DateTimeOffset.UtcNow;

	/// <summary>
	/// Reconnect backoff schedule in seconds. Index 0 is the first retry; the last entry
	/// repeats once exhausted (so the schedule floors at one minute). The list is
	/// fixed and small — no config knob.
	/// </summary>
	private static readonly int[] BackoffSeconds = [1, 5, 30, 60];

	/// <summary>
	/// Whether the current link received any frame from the controller on the
	/// server-streaming RPC. Reset to false after each handshake and each drop. Drives
	/// the "reset backoff to 1 s after a recovered disconnect" rule: a single
	/// successful frame is enough to call the connection healthy.
	/// </summary>
	private bool _streamHadData;

	/// <summary>
	/// Whether the first <c>E_GuideGraph</c> of the current link has been logged.
	/// </summary>
	private bool _loggedFirstGraph;

	/// <summary>
	/// Whether the first <c>E_GuideStarProfileUpdate</c> of the current link has been logged.
	/// </summary>
	private bool _loggedFirstStarProfile;

	/// <summary>
	/// Cached lock position from the most recent <c>E_GuideStarSelected</c> /
	/// <c>E_GuideLockPosition</c> event. Used as a fallback for <c>LockX</c> /
	/// <c>LockY</c> on <see cref="GuideStarUpdateEvent"/> when the controller hasn't (yet)
	/// served an explicit <c>CMD_GUIDE_GET_LOCK_POSITION</c> reply on connect — gRPC's
	/// <c>E_GuideStarProfileUpdate</c> stream doesn't carry the position on every fire.
	/// </summary>
	private double? _lockX;
	private double? _lockY;
	/// <summary>
	/// This is written from E_GuideStarSelected and cleared on reconnect, but nothing in this class
	/// reads it.
	/// </summary>
	private double? _selectedSearchRegion;

	/// <summary>
	/// Latest known guide-camera pixel scale (arcseconds per pixel), captured from
	/// <c>E_GuideGraph.pixel_scale</c>. Used to convert <c>E_GuideStarProfileUpdate.hfd</c>
	/// — which arrives in camera pixels on StellaVita — into arcseconds for the rest of
	/// the IxvoRia stack (FRAMEWORK §5.4: HFD is reported in arcseconds).
	/// </summary>
	private double? _pixelScaleArcsec;

	/// <summary>
	/// Latest star metrics (HFD px, FWHM px, peak, profile) pushed via
	/// GuideStarUpdateEvent (FRAMEWORK §6.5). The API layer reads this from the ASRPC
	/// connection to serve a snapshot when the frontend calls get_guide_star_update.
	/// </summary>
	public sealed record CachedStarMetrics(double Hfd, double Fwhm, int Peak, int[] Profile);
	private CachedStarMetrics? _cachedStarMetrics;

	/// <summary>
	/// The controller's native guide-camera frame size, filled from CMD_CAMERA_GET_IMAGE_SIZE
	/// once per link on connect. Many StellaVita models run the guide camera at non-4:3 sizes (e.g. 1920×1200),
	/// and GuideStarProfileUpdate pixel coords must map into THIS space, not a fixed 4:3 assumption.
	/// </summary>
	private int? _nativeCameraWidth;
	private int? _nativeCameraHeight;

	/// <summary>
	/// Returns the latest cached star metrics, or null if no star has been locked on yet.
	/// Safe to call from any thread (the cached record is replaced as a whole).
	/// </summary>
	public CachedStarMetrics? GetCachedStarMetrics() => _cachedStarMetrics;

	/// <summary>
	/// Returns the controller's native guide-camera frame size as (width, height) pixels,
	/// or null if not yet fetched from the controller (call CMD_CAMERA_GET_IMAGE_SIZE).
	/// Safe to call from any thread (fields are written on connect).
	/// </summary>
	public (int Width, int Height)? GetNativeCameraSize() => _nativeCameraWidth is { } w && _nativeCameraHeight is { } h ? (w, h) : null;

	public Guid TelescopeId => _ctx.TelescopeId;

	public StellaVitaGrpcLiveConnection(LiveConnectionContext ctx, int port)
	{
		_ctx = ctx;
		_port = port;
	}

	public void Start()
	{
		// Start is idempotent for the run loop, but it is not synchronized, so concurrent calls
		// could start both tasks twice.
		if (_runTask is not null) return;
		_runTask = Task.Run(() => RunAsync(_cts.Token), CancellationToken.None);
		_rtspWatchdogTask = Task.Run(() => RunRtspWatchdogAsync(_cts.Token));
	}

	/// <summary>
	/// Long-lived handle to the controller for non-event commands issued by this
	/// connection (CMD_CAMERA_SET_RTSP_SOURCE on subscriber transitions). Set when
	/// <c>ConnectAndReadAsync</c> creates the iteration's channel, cleared by the run
	/// loop when the iteration ends. While null, RTSP commands fall back to a brief
	/// one-shot channel (see <c>TryPointRtspAtGuideCameraAsync</c>).
	/// </summary>
	private volatile CoreServiceClient? _liveClient;

	private StellaVitaRtspStreamer? _rtspStreamer;
	private Task? _rtspWatchdogTask;
	private bool _rtspSourceConfigured;

	public async ValueTask DisposeAsync()
	{
		try { _cts.Cancel(); } catch { /* best-effort */ }
		if (_runTask is not null)
		{
			// Each task gets up to 3 s to finish. After a timeout, teardown continues while the
			// task may still be running against the disposed token source.
			try { await _runTask.WaitAsync(TimeSpan.FromSeconds(3)); } catch { /* timeout or cancelled */ }
		}
		if (_rtspWatchdogTask is not null)
		{
			try { await _rtspWatchdogTask.WaitAsync(TimeSpan.FromSeconds(3)); } catch { /* timeout or cancelled */ }
		}
		if (_rtspStreamer is not null)
		{
			try { await _rtspStreamer.DisposeAsync(); } catch { /* best-effort */ }
			_rtspStreamer = null;
		}
		// Drop the per-connection counters from the sink registry so the page reads
		// Disconnected with zero samples after the teardown — see spec §5.2.2.
		_ctx.GuidingSink.Reset(_ctx.TelescopeId);
		_cts.Dispose();
	}

	// ---- Run loop ------------------------------------------------------------

	private async Task RunAsync(CancellationToken ct)
	{
		// Backoff index. Reset to 0 only when a fresh attempt actually got graduated from
		// the connecting/initial state — i.e. some frame on the new connection arrived.
		// A failed handshake (TCP/RPC error before any frame) keeps the index advancing,
		// so a long-offline controller settles on the 60 s tick within ~3 attempts.
		int attempt = 0;
		// First iteration emits an explicit `connecting` so the UI badge transitions
		// through the expected state set on initial start; later iterations let the
		// stream's first arrival promote the state to `connected`.
		bool firstAttempt = true;

		while (!ct.IsCancellationRequested)
		{
			try
			{
				if (firstAttempt) await PushStateAsync("connecting", null, null, ct);
				firstAttempt = false;

				try
				{
					await ConnectAndReadAsync(ct);
				}
				finally
				{
					// Clear so any RTSP command racing the iteration boundary falls
					// through to a one-shot channel rather than tearing on a disposed
					// gRPC client.
					_liveClient = null;
				}
				// A clean return resets the backoff.
				attempt = 0;
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// This catch applies only when our own token is cancelled. A cancellation that
				// comes from gRPC for any other reason falls to the general catch and is treated
				// as a disconnect.
				break;
			}
			catch (Exception ex)
			{
				_ctx.Log.LogWarning("ASRPC [{Telescope}] disconnected: {Error}", _ctx.TelescopeName, ex.Message);
				await PushStateAsync("disconnected", null, ex.Message, ct);
				// If this iteration received any frame, the link wasn't a "handshake
				// fail" — it was a working connection that dropped (registration
				// evicted, peer reset, idle timeout). Start the next backoff at the
				// short end of the schedule so the user-visible disconnect window stays
				// short; only consecutive handshake-only failures march up the schedule.
				if (_streamHadData) attempt = 0;
				else attempt++;
				_streamHadData = false;
			}

			if (ct.IsCancellationRequested) break;

			// Index 0 is used for the first retry and after any link that delivered a frame, so a
			// dropped working link waits 1 s. Handshake-only failures wait 5 s, then 30 s, then 60
			// s, and every later attempt is clamped to the last entry.
			int delaySec = BackoffSeconds[Math.Min(attempt, BackoffSeconds.Length - 1)];
			try { await Task.Delay(TimeSpan.FromSeconds(delaySec), ct); }
			catch (OperationCanceledException) { break; }
		}

		// Final state so the UI badge transitions to disconnected.
		await PushStateAsync("disconnected", null, null, CancellationToken.None);
	}

	private async Task ConnectAndReadAsync(CancellationToken ct)
	{
		string address = $"http://{_ctx.Host}:{_port}";
		using GrpcChannel channel = GrpcChannel.ForAddress(address);
		CoreServiceClient client = new CoreServiceClient(channel);
		// This is published before the ping so that RTSP commands can use the channel as early as
		// possible. The run loop's finally clears it before the channel is disposed on the next
		// iteration.
		_liveClient = client;

		// Initial reachability check. Cheap and gives a clean instance log on connect.
		ResponsePing ping = await client.PingAsync(new RequestPing(), cancellationToken: ct);
		_ctx.Log.LogInformation("ASRPC [{Telescope}] connected to {Address} (instance={Instance})",
			_ctx.TelescopeName, address, ping.InstanceId);
		// The site probe runs before the per-link state reset. A cancellation during the probe
		// returns early and leaves the old lock position and pixel scale in place until the loop
		// exits.
		await TryPublishSiteAsync(client, ct);

		// Reset per-connection state that mustn't leak across reconnects —
		// LockX/LockY and the rolling frame index — so each fresh link starts cleanly.
		_frame = 0;
		_startedAt = DateTimeOffset.UtcNow;
		_streamHadData = false;
		_loggedFirstGraph = false;
		_loggedFirstStarProfile = false;
		// The native camera size is deliberately not reset here. It carries over from the previous
		// link unless the size query below succeeds again.
		_lockX = _lockY = _selectedSearchRegion = _pixelScaleArcsec = null;

		// SR5 capture: the host sends CMD_CAMERA_GET_IMAGE_SIZE (MASTER camera) once
		// on connect to size its FOV-box view. Fetch it over the session client
		// so Custom star-location selection has the native frame dimensions even
		// before the first GuideStarProfileUpdate arrives. Non-fatal on failure.
		try
		{
			ResponseCommand resp = await client.ExecuteCommandAsync(
				new RequestCommand
				{
					CommandType = CommandType.CmdCameraGetImageSize,
					CameraGetImageSize = new I_CameraGetImageSize { Role = CameraRole.Master },
				},
				null, null, ct);

			O_CameraGetImageSize? size = resp.CameraGetImageSize;
			if (size is not null && size.Width > 0 && size.Height > 0)
			{
				_nativeCameraWidth = size.Width;
				_nativeCameraHeight = size.Height;
				_ctx.Log.LogInformation(
					"ASRPC [{Telescope}] CMD_CAMERA_GET_IMAGE_SIZE → {W}×{H} (native guide-camera frame)",
					_ctx.TelescopeName, size.Width, size.Height);
			}
		}
		catch (Exception ex)
		{
			_ctx.Log.LogDebug(ex, "ASRPC [{Telescope}] CMD_CAMERA_GET_IMAGE_SIZE failed (non-fatal)", _ctx.TelescopeName);
		}

		// SR5 capture: GuideGetLockPosition is fetched once on connect so a Custom pick
		// (which writes CMD_GUIDE_SET_LOCK_POSITION) and the resulting LockX/LockY on
		// the first GuideStarUpdate event both have a baseline. E_GuideStarSelected /
		// E_GuideLockPosition events later refresh it; this is the initial sync.
		try
		{
			ResponseCommand resp = await client.ExecuteCommandAsync(
				new RequestCommand
				{
					CommandType = CommandType.CmdGuideGetLockPosition,
					GuideGetLockPosition = new I_GuideGetLockPosition(),
				},
				null, null, ct);

			O_GuideGetLockPosition? pos = resp.GuideGetLockPosition;
			if (pos is not null)
			{
				// Cache the lock so GuideStarUpdateEvent below has an explicit value
				// even before the first E_GuideStarSelected / E_GuideLockPosition
				// frames arrive — affects only the click-crosshair overlay on the
				// frontend, never the calibration math.
				_lockX = pos.X;
				_lockY = pos.Y;
				_ctx.Log.LogInformation("ASRPC [{Telescope}] CMD_GUIDE_GET_LOCK_POSITION → ({X:0.000}, {Y:0.000})",
					_ctx.TelescopeName, pos.X, pos.Y);
			}
		}
		catch (Exception ex)
		{
			_ctx.Log.LogDebug(ex, "ASRPC [{Telescope}] CMD_GUIDE_GET_LOCK_POSITION failed (non-fatal)", _ctx.TelescopeName);
		}

		// Subscribe to the server-streaming event channel. The same `client` instance
		// backs the loop and the subscribe call (FRAMEWORK §2.3 flow).
		using AsyncServerStreamingCall<ResponseEvent> subscription = client.SubscribeEvent(new Empty(), cancellationToken: ct);

		// Subscribe + open the event stream settle the connection — close the §2.3
		// connecting gap so a no-event run still graduates the badge. A genuine
		// close surfaces as an exception and the run loop emits disconnected + the close error.
		await PushStateAsync("connected", firmwareVersion: null, error: null, ct);

		IAsyncEnumerable<ResponseEvent> stream = subscription.ResponseStream.ReadAllAsync(ct);
		await foreach (ResponseEvent evt in stream)
		{
			_streamHadData = true; // any frame from the controller counts — see field doc
			HandleEvent(evt, ct);
		}
		// Server closed the stream — treat as a soft disconnect, the run loop's backoff
		// governs when we retry.
		throw new IOException("StellaVita gRPC stream closed by server");
	}

	/// <summary>
	/// Resolve the observing site on connect: prefer the master/guide RA's
	/// <c>CMD_GLOBAL_GET_LOCATION</c> (FW 6.3.0 capture — current GNSS site,
	/// <c>IsLocationValid:true</c>), then fall back to the mount's persistent
	/// <c>Mount/GetLocation</c> (FW 6.1.0 noted null-island on master/slave RAs,
	/// but a located mount still answers). The published site carries its source
	/// so a downstream matcher can tell them apart. Non-fatal on failure — the
	/// operator then enters the site manually. (FRAMEWORK §7.2)
	/// </summary>
	private async Task TryPublishSiteAsync(CoreServiceClient client, CancellationToken ct)
	{
		(double LatitudeDeg, double LongitudeDeg, string Source)? detected = null;

		try
		{
			ResponseCommand resp = await client.ExecuteCommandAsync(
				new RequestCommand
				{
					CommandType = CommandType.CmdGlobalGetLocation,
					GlobalGetLocation = new I_GlobalGetLocation(),
				},
				null, null, ct);

			O_GlobalGetLocation? loc = resp.GlobalGetLocation;
			if (loc is not null && IsUsableSite(loc.Latitude, loc.Longitude))
			{
				detected = (loc.Latitude, loc.Longitude, "StellaVita controller");
			}
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
		catch (Exception ex)
		{
			_ctx.Log.LogDebug(ex, "ASRPC [{Telescope}] global observing-site probe failed; trying the mount", _ctx.TelescopeName);
		}

		if (ct.IsCancellationRequested) return;

		// Fallback: the mount holds a persistent location. On FW 6.1.0 this can be the
		// decisive probe (master/slave RAs answered null-island).
		if (detected is null)
		{
			try
			{
				ResponseCommand resp = await client.ExecuteCommandAsync(
					new RequestCommand
					{
						CommandType = CommandType.CmdMountGetLocation,
						MountGetLocation = new I_MountGetLocation(),
					},
					null, null, ct);

				O_MountGetLocation? loc = resp.MountGetLocation;
				if (loc is not null && IsUsableSite(loc.Latitude, loc.Longitude))
				{
					detected = (loc.Latitude, loc.Longitude, "StellaVita mount");
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
			catch (Exception ex)
			{
				_ctx.Log.LogDebug(ex, "ASRPC [{Telescope}] mount observing-site probe failed (non-fatal)", _ctx.TelescopeName);
			}
		}

		// If both probes fail or return unusable values, no site event is published at all.
		if (detected is not { } site) return;

		await _ctx.Events.Publish(
			"TelescopeSiteDetected",
			new TelescopeSiteDetectedEvent(_ctx.TelescopeId, site.LatitudeDeg, site.LongitudeDeg, site.Source),
			ct);
	}

	private static bool IsUsableSite(double latitude, double longitude) =>
		// Reject the null-island zeros and any non-finite/out-of-range value (FRAMEWORK §7.2).
		double.IsFinite(latitude) && double.IsFinite(longitude) &&
		latitude is >= -90d and <= 90d && longitude is >= -180d and <= 360d &&
		!(Math.Abs(latitude) < 1e-9 && Math.Abs(longitude) < 1e-9);

	// ---- Event handlers ------------------------------------------------------

	private void HandleEvent(ResponseEvent evt, CancellationToken ct)
	{
		switch (evt.EventPayloadCase)
		{
			case ResponseEvent.EventPayloadOneofCase.GlobalInfo:
			{
				E_GlobalInfo info = evt.GlobalInfo;
				string version = string.IsNullOrEmpty(info.Patch) ? info.Version : $"{info.Version}.{info.Patch}";
				// This publish is not awaited so the event loop is never blocked. PushStateAsync
				// logs its own failures, so the discarded task never faults.
				_ = PushStateAsync("connected", version, null, ct);
				break;
			}
			case ResponseEvent.EventPayloadOneofCase.GuideStep:
				OnGuideStep(evt.GuideStep);
				break;
			case ResponseEvent.EventPayloadOneofCase.GuideGraph:
				OnGuideGraph(evt.GuideGraph);
				break;
			case ResponseEvent.EventPayloadOneofCase.GuideStarSelected:
			{
				// Lock position is also pushed via gRPC on star lock — cache it so
				// subsequent GuideStarUpdateEvent publishes carry the same LockX/LockY
				// the calibration view needs.
				_lockX ??= evt.GuideStarSelected.X;
				_lockY ??= evt.GuideStarSelected.Y;

				// Cache the search-region size (in pixels) from the star-selected event.
				_selectedSearchRegion = (double)evt.GuideStarSelected.SearchRegionSize;
				break;
			}
			case ResponseEvent.EventPayloadOneofCase.GuideLockPosition:
			{
				_lockX = evt.GuideLockPosition.X;
				_lockY = evt.GuideLockPosition.Y;
				break;
			}
			case ResponseEvent.EventPayloadOneofCase.GuideStarProfileUpdate:
				OnGuideStarProfileUpdate(evt.GuideStarProfileUpdate, ct);
				break;
		}
	}

	private void OnGuideStep(E_GuideStep step)
	{
		// SR5 payload carries per-frame error in arcseconds — same unit the stack
		// uses — so no conversion (FRAMEWORK §5.4 / §7.8 SR5 native).
		_frame++;
		double elapsed = (DateTimeOffset.UtcNow - _startedAt).TotalSeconds;
		_ctx.GuidingSink.Submit(_ctx.TelescopeId, new GuideSample(
			Frame: _frame,
			Time: elapsed,
			RaErrorArcsec: step.OffsetRa, // §6.1.4: guide error in arcsec on this channel
			DecErrorArcsec: step.OffsetDec,
			AvgDistArcsec: null,
			Snr: step.StarSnr > 0 ? step.StarSnr : null));
	}

	private void OnGuideGraph(E_GuideGraph g)
	{
		// `-1` on all three RMS fields is the controller's "guide error unknown" sentinel
		// — used at the start of every fresh guiding session.
		// Skip the publish so the rolling RMS preview doesn't take the sentinel as a value;
		// dropping it avoids a 0.1" → -1" jump artefact on the chart.
		if (g.RmsRa == -1d && g.RmsDec == -1d && g.RmsTotal == -1d)
		{
			// Firmware signalled guide-graph reset (E_GuideGraph with all-sentinel RMS)
			// — drop the per-connection counters from the sink registry so the page
			// flips to Idle and the dashboard tile reads em-dash, just like the
			// Disconnect path. Reset is not an error condition.
			_ctx.Log.LogInformation("ASRPC [{Telescope}] controller signalled graph reset (E_GuideGraph -1 sentinel)", _ctx.TelescopeName);
			_ctx.GuidingSink.Reset(_ctx.TelescopeId);
			// The "first graph" log is re-armed after a reset, so the first sample of the next
			// guiding session is logged again.
			_loggedFirstGraph = false;
			return;
		}
		// RMS fields come back in pixels → multiply by pixel_scale to reach arcsec.
		// Treat 0 as "no scale" so a freshly-attached sub doesn't silently produce
		// zeroed RMS values.
		double scale = g.PixelScale > 0 ? g.PixelScale : 1.0;
		// The cached scale only changes on a positive value, so a graph with zero scale keeps the
		// last known scale for HFD conversion.
		if (g.PixelScale > 0) _pixelScaleArcsec = g.PixelScale;
		double ra = g.RmsRa * scale;
		double dec = g.RmsDec * scale;
		double total = g.RmsTotal * scale;
		if (!_loggedFirstGraph)
		{
			_loggedFirstGraph = true;
			_ctx.Log.LogInformation(
				"ASRPC [{Telescope}] first E_GuideGraph: ra={Ra:0.000}\" dec={Dec:0.000}\" total={Total:0.000}\" pixel_scale={Scale:0.000}\"/px",
				_ctx.TelescopeName, ra, dec, total, scale);
		}
		_ctx.GuidingSink.SubmitRms(_ctx.TelescopeId, rmsRa: ra, rmsDec: dec, rmsTotal: total);
	}

	/// <summary>
	/// Star-profile diagnostic channel. Publishes the firmware's HFD, FWHM and peak
	/// from <c>E_GuideStarProfileUpdate</c> together with the raw 1-D profile array,
	/// adding HFD in arcseconds once a pixel scale is known (FRAMEWORK §6.2.1).
	/// </summary>
	private void OnGuideStarProfileUpdate(E_GuideStarProfileUpdate p, CancellationToken ct)
	{
		// Pull the profile out of the protobuf repeated-int32 container once so
		// every downstream consumer sees a real int[].
		int[] profileInts = new int[p.ProfileArray.Count];
		// The array is copied into a new int[] per event, so the cached metrics and the published
		// event never share a buffer with the protobuf message.
		for (int i = 0; i < profileInts.Length; i++) profileInts[i] = p.ProfileArray[i];
		if (!_loggedFirstStarProfile)
		{
			_loggedFirstStarProfile = true;
			_ctx.Log.LogInformation(
				"ASRPC [{Telescope}] first E_GuideStarProfileUpdate: peak={Peak} fwhm={Fwhm:0.000}px hfd={Hfd:0.000}px profile.len={Len} lockX={LockX:0.000} lockY={LockY:0.000}",
				_ctx.TelescopeName, p.Peak, p.Fwhm, p.Hfd, profileInts.Length,
				_lockX ?? double.NaN, _lockY ?? double.NaN);
		}
		// Cache the metrics so the API layer can serve a snapshot via get_guide_star_update.
		_cachedStarMetrics = new CachedStarMetrics(p.Hfd, p.Fwhm, p.Peak, profileInts);
		// E_GuideStarProfileUpdate.hfd arrives in camera pixels; convert to arcseconds
		// via the latest E_GuideGraph pixel scale to honour FRAMEWORK §6.2.1
		// ("HFD in arcseconds").
		double? hfdArcsec = _pixelScaleArcsec is { } scale && scale > 0 ? p.Hfd * scale : null;
		// Peak is divided by the 16-bit maximum and clamped. For example, a peak of 32768 gives
		// about 0.5, and anything above 65535 or below zero is clamped to 1 or 0.
		double brightness = Math.Clamp(p.Peak / 65535d, 0d, 1d); // Brightness 0..1 per spec.
		var evt = new GuideStarUpdateEvent(
			TelescopeId: _ctx.TelescopeId,
			Frame: _frame,
			PngBase64: string.Empty,
			Width: 0,
			Height: 0,
			HfdPx: p.Hfd,
			HfdArcsec: hfdArcsec,
			PeakAdu: p.Peak,
			PeakPercent: brightness,
			LockX: _lockX ?? 0,
			LockY: _lockY ?? 0,
			CropOriginX: 0,
			CropOriginY: 0,
			FwhmPx: p.Fwhm > 0 ? p.Fwhm : null,
			Profile: profileInts);
		// Fire-and-forget publish — disconnect flips the cancellation token and lets
		// the in-flight publish wind down.
		_ = _ctx.Events.Publish("GuideStarUpdate", evt, ct);
	}

	// ---- Guide-camera RTSP watchdog -----------------------------------------

	private async Task RunRtspWatchdogAsync(CancellationToken ct)
	{
		using PeriodicTimer timer = new(TimeSpan.FromSeconds(2));
		try
		{
			// The 2 s tick bounds how long it takes to react when a viewer appears or leaves.
			// Start and stop are decided only by comparing subscriber presence with whether a
			// streamer exists.
			while (await timer.WaitForNextTickAsync(ct))
			{
				bool hasSubscriber = _ctx.GuideStreamSubscribers.HasActiveSubscriber(_ctx.TelescopeId);

				if (hasSubscriber && _rtspStreamer is null)
				{
					if (!_rtspSourceConfigured)
					{
						await TryPointRtspAtGuideCameraAsync(ct);
						// The flag is set even when the command failed, so
						// CMD_CAMERA_SET_RTSP_SOURCE is attempted only once per connection
						// instance and not again after a reconnect.
						_rtspSourceConfigured = true;
					}
					var streamer = new StellaVitaRtspStreamer(_ctx, () =>
					{
						// The lock values are read into locals first so that x and y come from a
						// single read each, even if the event loop replaces them in between.
						double? x = _lockX;
						double? y = _lockY;
						return x.HasValue && y.HasValue ? (x.Value, y.Value) : null;
					}, GetNativeCameraSize, () => _cachedStarMetrics, () => _pixelScaleArcsec);
					streamer.Start();
					_rtspStreamer = streamer;
					_ctx.Log.LogInformation("ASRPC-RTSP [{Telescope}] subscriber present → starting guide-camera stream",
						_ctx.TelescopeName);
				}
				else if (!hasSubscriber && _rtspStreamer is not null)
				{
					// The field is cleared before disposing, so a failed or slow dispose never
					// leaves a dead streamer that would block a restart on the next tick.
					StellaVitaRtspStreamer streamer = _rtspStreamer;
					_rtspStreamer = null;
					_ctx.Log.LogInformation("ASRPC-RTSP [{Telescope}] no subscribers → stopping guide-camera stream",
						_ctx.TelescopeName);
					try { await streamer.DisposeAsync(); } catch { /* best-effort */ }
				}
			}
		}
		catch (OperationCanceledException)
		{
			// Normal shutdown.
		}
	}

	/// <summary>
	/// Sends CMD_CAMERA_SET_RTSP_SOURCE(GUIDE) to the StellaVita controller so its
	/// internal RTSP server serves the guide camera. Prefers the live connection's
	/// long-lived channel; a fresh one-shot channel is only the fallback for any
	/// window where the live connection is not established or is unusable.
	/// </summary>
	private async Task TryPointRtspAtGuideCameraAsync(CancellationToken ct)
	{
		RequestCommand command = new()
		{
			CommandType = CommandType.CmdCameraSetRtspSource,
			CameraSetRtspSource = new I_CameraSetRtspSource { Role = CameraRole.Guide },
		};

		// The volatile field is read once, because the run loop may null it at any time.
		CoreServiceClient? liveClient = _liveClient;
		if (liveClient is not null)
		{
			try
			{
				await liveClient.ExecuteCommandAsync(command, null, null, ct);
				_ctx.Log.LogDebug("ASRPC-RTSP [{Telescope}] CMD_CAMERA_SET_RTSP_SOURCE(GUIDE) sent (live channel)",
					_ctx.TelescopeName);
				return;
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
			{
				// The live channel raced into teardown (or the controller rejected
				// the command on it) — fall through to a one-shot rather than
				// leaving the pointer stale.
				_ctx.Log.LogDebug(ex, "ASRPC-RTSP [{Telescope}] live channel unusable for RTSP command — dialling one-shot", _ctx.TelescopeName);
			}
		}

		try
		{
			string address = $"http://{_ctx.Host}:{_port}";
			using GrpcChannel channel = GrpcChannel.ForAddress(address);
			CoreServiceClient client = new CoreServiceClient(channel);
			await client.ExecuteCommandAsync(command, null, null, ct);
			_ctx.Log.LogDebug("ASRPC-RTSP [{Telescope}] CMD_CAMERA_SET_RTSP_SOURCE(GUIDE) sent",
				_ctx.TelescopeName);
		}
		catch (Exception ex)
		{
			// Best-effort: the stream still starts; failures are logged only.
			_ctx.Log.LogDebug(ex, "ASRPC-RTSP [{Telescope}] CMD_CAMERA_SET_RTSP_SOURCE failed (non-fatal)", _ctx.TelescopeName);
		}
	}

	private async Task PushStateAsync(string state, string? firmwareVersion, string? error, CancellationToken ct)
	{
		try
		{
			await _ctx.Events.Publish(
				"TelescopeConnectionState",
				new TelescopeConnectionStateEvent(_ctx.TelescopeId, state, firmwareVersion, error),
				ct);
		}
		catch (Exception ex)
		{
			_ctx.Log.LogDebug(ex, "ASRPC [{Telescope}] state push failed", _ctx.TelescopeName);
		}
	}
}
