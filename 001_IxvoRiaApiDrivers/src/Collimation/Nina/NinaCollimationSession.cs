using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IxvoRia.Api.Drivers.Nina;
using IxvoRia.Api.Services;

namespace IxvoRia.Api.Drivers.Collimation.Nina;

/// <summary>
/// One collimation check against a N.I.N.A. instance.
///
/// Frames come through the shared N.I.N.A. frame capture service, the mount
/// is nudged over N.I.N.A.'s mount WebSocket, and autofocus is N.I.N.A.'s own
/// routine, read back from its last-run result.
/// </summary>
public sealed class NinaCollimationSession : ICollimationSession, IAsyncDisposable
{
    private readonly CollimationRunContext _ctx;
    private readonly NinaApiClient _api;
    private readonly NinaFrameCaptureService _capture;

    // The measurement method, pinned once a measurement has chosen one so
    // later rounds keep using it.
    private string? _method;

    // Centre of the last crop target, handed to the analyzer for the next
    // frame.
    private (double X, double Y)? _anchor;

    // Mock frame, loaded once from the mock path; unused against a live instance.
    private ushort[]? _mockFrame;
    /// <summary>
    /// Dimensions of the mock frame, set together with it on first load.
    /// </summary>
    private int _mockW, _mockH;

    // Held across nudges so each one does not reconnect.
    private ClientWebSocket? _mountSocket;

    // The last error the autofocus poll got back. A "no AF yet" answer is
    // normal while polling, any other error means the result could not be read.
    private string? _lastPollError;

    // Rate sent with each mount move command.
    private const double NudgeRateDegPerSec = 0.05;

    // The session owns its own client, without a timeout of its own.
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Host falls back to localhost and the API client is bound to v2; the session owns the HTTP
    /// client it hands over.
    /// </summary>
    public NinaCollimationSession(CollimationRunContext ctx)
    {
        _ctx = ctx;
        _api = new NinaApiClient(_http, ctx.Host ?? "localhost", ctx.ApiPort, ctx.Log, "v2");
        _capture = new NinaFrameCaptureService(ctx.Log, null);
        // Field lines are pinned up front; any other method is left for the
        // first measurement to choose.
        _method = ctx.MeasureMethod == "fieldlines" ? "fieldlines" : null;
    }

    public async Task EnsureTrackingAsync(CancellationToken ct)
    {
        // A mock run has no mount, so tracking is not touched.
        if (_ctx.MockFramePath is not null) return;

        try
        {
            // Tracking rate 0 is what is sent to engage tracking here.
            await _api.SetTrackingAsync(0, ct);
            _ctx.Log.LogInformation("Collimation: mount tracking engaged");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // Not fatal: the check goes on without tracking.
            _ctx.Log.LogWarning("Collimation: could not engage tracking ({Reason}) — continuing untracked", e.Message);
        }
    }

    /// <summary>
    /// Returns the focus position and HFR of a new autofocus run, streaming samples to onSample as
    /// they arrive; on a mock run the fixed curve's minimum (4800, 2.2) is returned.
    /// </summary>
    public async Task<AutofocusResult> AutofocusAsync(Action<FocusSample>? onSample, CancellationToken ct)
    {
        if (_ctx.MockFramePath is not null)
        {
            // A fixed focus curve stands in for N.I.N.A.'s routine on a mock run.
            var samples = new List<FocusSample>();
            (int Position, double Hfr)[] curve =
            {
                (4600, 4.8), (4700, 3.1), (4800, 2.2), (4900, 3.0), (5000, 4.6),
            };

            foreach (var (position, hfr) in curve)
            {
                ct.ThrowIfCancellationRequested();
                var sample = new FocusSample(position, hfr);
                samples.Add(sample);
                onSample?.Invoke(sample);
                // Spaces the mock samples out, so the five points take about 1.25 seconds in all.
                await Task.Delay(250, ct);
            }

            return new AutofocusResult(4800, 2.2, samples);
        }

        // The timestamp of the run before this one, or null if none could be read, so the poll
        // below can tell a fresh result from a stale one.
        var timestamp = (await TryGetLastRunAsync(ct))?.Timestamp;

        // Without this the result only arrives once at the very end — a curve
        // that is somehow wrong would look exactly like a hang until it had
        // played out in full.
        await using var stream = new NinaAutofocusPointStream(
            _ctx.Host ?? "localhost", _ctx.ApiPort, p => onSample?.Invoke(new FocusSample(p.Position, p.Hfr)), _ctx.Log);
        // Started before autofocus so the first points are not missed.
        stream.Start();

        _ctx.Log.LogInformation("Collimation autofocus: starting on {Host}", _ctx.Host);

        // Cancellation before this point leaves NINA untouched; after it, a cancel or a timeout
        // also cancels NINA's run.
        await _api.StartAutoFocusAsync(ct);
        using var cancelRun = ct.Register(() => _ = _api.CancelAutoFocusAsync(CancellationToken.None));

        var deadline = DateTime.UtcNow + AutofocusTimeout;

        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();

            await Task.Delay(TimeSpan.FromSeconds(2), ct);

            // Poll errors are recorded rather than thrown, so one failed read does not end the
            // wait.
            var last = await TryGetLastRunAsync(ct);

            // A run counts as finished once a new one has a focus point.
            if (last is not null &&
                last.Timestamp != timestamp &&
                last.CalculatedFocusPoint is { } point)
            {
                var pos = point.Position;
                // A failed curve fit shows up as a non-finite position rather than an error.
                if (!double.IsFinite(pos))
                {
                    throw new InvalidOperationException(
                        "NINA's autofocus finished without a focus solution — its curve fit failed. " +
                        "Focus the telescope and run the check again.");
                }

                // Prefer NINA's own definitive list over whatever the
                // stream managed to capture — if the socket bailed partway
                // through, this guarantees the chart and the saved run both
                // hold every point.
                var rawPoints = last.MeasurePoints ?? Array.Empty<NinaFocusPoint>();
                var definitive = rawPoints
                    .Select(p => new NinaAutofocusPoint((int)Math.Round(p.Position), p.Value))
                    .ToList();
                // Sends onSample only the points the stream did not already deliver, so the chart
                // gets no duplicates.
                stream.EmitMissing(definitive);

                return new AutofocusResult(
                    (int)Math.Round(pos),
                    point.Value,
                    definitive.Select(p => new FocusSample(p.Position, p.Hfr)).ToList());
            }
        }

        // Stop NINA's run before giving up on it.
        try { await _api.CancelAutoFocusAsync(CancellationToken.None); } catch (Exception) { }

        // A last poll that failed with anything but "No AF available" means a result may exist but
        // was unreadable, which is reported apart from a plain timeout.
        var pollError = _lastPollError;
        if (pollError is not null && !pollError.Contains("No AF available", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Autofocus may well have finished, but its result could not be read: " + pollError);
        }

        throw new TimeoutException(
            $"NINA's autofocus did not finish within {AutofocusTimeout.TotalMinutes:F0} minutes.");
    }

    /// <summary>
    /// Returns null when NINA answers with an API error; only NinaApiException is caught, other
    /// failures propagate.
    /// </summary>
    private async Task<NinaAutoFocusRun?> TryGetLastRunAsync(CancellationToken ct)
    {
        try
        {
            var run = await _api.GetLastAutoFocusAsync(ct);
            // Cleared on success so a stale error cannot colour the timeout message.
            _lastPollError = null;
            return run;
        }
        catch (NinaApiException e)
        {
            _lastPollError = e.Message;
            return null;
        }
    }

    public async Task DefocusAsync(int steps, CancellationToken ct)
    {
        if (_ctx.MockFramePath is not null)
        {
            // A token pause in place of an actual move.
            await Task.Delay(400, ct);
            return;
        }

        var info = await _api.GetFocuserInfoAsync(ct);
        var outward = _ctx.Defocus == DefocusDirection.Outward;
        // Outward adds steps to the current position, inward subtracts, e.g. 5000 with 300 steps
        // outward gives 5300.
        var target = info.Position + (outward ? steps : -steps);

        _ctx.Log.LogInformation(
            "Collimation defocus ({Dir}): move focuser {Current} -> {Target}",
            outward ? "outward" : "inward", info.Position, target);

        await _api.MoveFocuserAsync(target, ct);

        // A defocus that stopped part-way would still look plausible to every
        // measurement that follows, so not reaching the target is an error.
        for (var i = 0; i < 60; i++)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(500, ct);

            var now = await _api.GetFocuserInfoAsync(ct);
            // Within 2 steps of the target, not moving and not settling counts as arrived.
            if (now is not null && !now.IsMoving && !now.IsSettling && Math.Abs(now.Position - target) <= 2)
                return;
        }

        throw new TimeoutException(
            $"The focuser did not reach {target} — it may be at the end of its travel. Try fewer " +
            $"defocus steps, or defocus {(outward ? "inward" : "outward")} instead.");
    }

    public async Task<StarShot?> LocateStarAsync(Action<CollimationFramePreview>? onPreview, CancellationToken ct)
    {
        var (px, w, h) = await CaptureAsync(ct);

        // Uses the pinned method and the last anchor, so the star found here follows the same
        // rules as the measurements.
        var analysis = DonutCollimationAnalyzer.Analyze(
            px, w, h,
            14,
            _method,
            _anchor);

        CollimationPreviewEmitter.Emit(analysis, px, w, h, onPreview, _ctx.Log, _ctx.AutoCenter);

        var s = analysis.CropTarget;
        // Null when no crop target was found; otherwise the target's centre along with the frame
        // size.
        return s is null ? null : new StarShot(s.X + s.W / 2d, s.Y + s.H / 2d, w, h);
    }

    public async Task<CollimationMeasurement> MeasureAsync(int round, Action<CollimationFramePreview>? onPreview, CancellationToken ct)
    {
        var (px, w, h) = await CaptureAsync(ct);

        var analysis = DonutCollimationAnalyzer.Analyze(px, w, h, 14, _method, _anchor);

        CollimationPreviewEmitter.Emit(analysis, px, w, h, onPreview, _ctx.Log, _ctx.AutoCenter);

        // A check that can only say "no" silently is indistinguishable from a
        // function that never ran at all.
        if (analysis.Measurement is null)
            throw new InvalidOperationException(analysis.FailureReason!);

        // Pins the method the analyzer chose, so later rounds measure the same way.
        _method = analysis.Measurement.Method;

        var target = analysis.CropTarget;
        if (target is not null)
            _anchor = (target.X + target.W / 2d, target.Y + target.H / 2d);

        // The mock frame never changes between rounds, so its error is decayed
        // per round to let the loop converge.
        if (_ctx.MockFramePath is not null && round > 0)
        {
            // Round 1 scales the error by 0.55, round 2 by 0.3025, round 3 by about 0.166; round 0
            // keeps it as is.
            var converged = Math.Pow(0.55, round);
            return analysis.Measurement with { Error = Math.Round(analysis.Measurement.Error * converged, 4) };
        }

        return analysis.Measurement;
    }

    private async Task<(ushort[] Pixels, int Width, int Height)> CaptureAsync(CancellationToken ct)
    {
        if (_ctx.MockFramePath is { } path)
        {
            // Loaded once and then reused every round.
            if (_mockFrame is null)
            {
                (_mockFrame, _mockW, _mockH) = FitsUShortReader.Read(path);

                _ctx.Log.LogInformation("Collimation MOCK frame {Path} ({W}x{H})", path, _mockW, _mockH);
            }

            // Paced like a real exposure.
            await Task.Delay(1500, ct);

            return (_mockFrame, _mockW, _mockH);
        }

        try
        {
            // Without a controller id, Guid.Empty is passed in its place.
            return await _capture.SnapAsync(
                _ctx.ControllerId ?? Guid.Empty,
                _ctx.TelescopeId,
                _ctx.TelescopeName,
                _ctx.Host ?? "localhost",
                _ctx.ApiPort,
                _ctx.ExposureMs,
                ct);
        }
        catch (NinaApiException e) when (e.StatusCode == 500)
        {
            throw new InvalidOperationException(
                "NINA could not deliver the frame. The most likely cause is something else capturing at the " +
                "same time — Touch'N'Stars' live view, a running sequence, or NINA's own imaging tab. Close the " +
                "other client and try again.", e);
        }
    }

    /// <summary>
    ///    Nudges the NINA mount via its WebSocket mount endpoint.
    /// </summary>
    public async Task<bool> NudgeMountAsync(MoveDirection direction, int durationMs, CancellationToken ct)
    {
        // False means no nudge was made; the mock run has no mount.
        if (_ctx.MockFramePath is not null) return false;

        var dir = direction switch
        {
            MoveDirection.North => "north",
            MoveDirection.South => "south",
            MoveDirection.East => "east",
            _ => "west",
        };

        try
        {
            var socket = await EnsureMountSocketAsync(ct);

            // The stop message is the same direction at rate 0.
            var move = JsonSerializer.Serialize(new { direction = dir, rate = NudgeRateDegPerSec });
            var stop = JsonSerializer.Serialize(new { direction = dir, rate = 0.0 });

            var deadline = DateTime.UtcNow.AddMilliseconds(durationMs);

            try
            {
                // The move command is re-sent at the keep-alive interval until
                // the nudge's duration is up.
                do
                {
                    // Sent at least once even when durationMs is zero or negative.
                    await SendAsync(socket, move, ct);

                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero) break;

                    // Sleeps whichever is shorter, the keep-alive or the time left, so the nudge
                    // does not overrun its deadline by a whole interval.
                    await Task.Delay(remaining < NudgeKeepAlive ? remaining : NudgeKeepAlive, ct);
                }
                while (DateTime.UtcNow < deadline);
            }
            finally
            {
                // Stop goes out even after cancellation or a send error, with its own uncancelled
                // token, so the mount is not left moving.
                try { await SendAsync(socket, stop, CancellationToken.None); }
                catch (Exception) { /* best effort */ }
            }

            return true;
        }
        catch (Exception e)
        {
            // Any failure drops the socket, so the next nudge opens a fresh connection.
            _ctx.Log.LogWarning(e, "Collimation: mount nudge failed; dropping the channel");
            await DropMountSocketAsync();
            return false;
        }
    }

    private static readonly TimeSpan AutofocusTimeout = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan NudgeKeepAlive = TimeSpan.FromMilliseconds(600);

    private async Task<ClientWebSocket> EnsureMountSocketAsync(CancellationToken ct)
    {
        // Only an open socket is reused; one that is closed or faulted is replaced.
        if (_mountSocket is { State: WebSocketState.Open })
            return _mountSocket;

        await DropMountSocketAsync();

        var socket = new ClientWebSocket();
        var host = _ctx.Host ?? "localhost";

        await socket.ConnectAsync(new Uri($"ws://{host}:{_ctx.ApiPort}/v2/mount"), ct);

        _mountSocket = socket;
        return socket;
    }

    private static Task SendAsync(ClientWebSocket socket, string payload, CancellationToken ct) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(payload)), WebSocketMessageType.Text, true, ct);

    private async Task DropMountSocketAsync()
    {
        if (_mountSocket is null) return;

        try { _mountSocket.Dispose(); }
        catch (Exception) { }

        _mountSocket = null;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Closes the mount socket before the HTTP client the API client uses.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DropMountSocketAsync();
        _http.Dispose();
    }
}
