/*
 * Runs a background loop that probes the camera's RTSP stream size once with ffprobe, then starts
 * ffmpeg to decode the stream into 8-bit grayscale raw frames at Fps frames per second and reads
 * them from its stdout. Each frame that passes a row-run corruption check has the lock position
 * mapped from native camera pixels to stream pixels. A CropSize square around that point is
 * stretched, upscaled into a PNG and published with the cached star metrics. Any failure ends the
 * pass, and the loop restarts after a BackoffSeconds delay; the probed size is kept across
 * restarts. Start launches the loop once, and DisposeAsync cancels the shared token and waits
 * briefly for the loop.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.StellaVita;

/// <summary>
/// Pulls the live guide-camera RTSP feed (rtsp://host:554/), decodes it via an
/// ffmpeg subprocess, crops a 16×16 region around the user-controlled lock
/// position, renders it to a PNG, and publishes it on the
/// <c>GuideStarUpdate</c> event channel together with the cached star metrics
/// and the camera-frame→stream-frame mapping for the indicator.
/// </summary>
internal sealed class StellaVitaRtspStreamer : IAsyncDisposable
{
    private const int GuideCameraRoleId = 0;
    /// <summary>
    /// Passed to ffmpeg's fps filter, so at most this many frames per second reach ProcessFrame.
    /// </summary>
    private const int Fps = 2;

    private readonly LiveConnectionContext _ctx;
    /// <summary>
    /// Lock position in native camera pixels, or null; ProcessFrame rescales it by the
    /// stream-to-native size ratio.
    /// </summary>
    private readonly Func<(double X, double Y)?> _lockPositionAccessor;
    /// <summary>
    /// When this or the lock position is null, the crop is centred on the stream frame.
    /// </summary>
    private readonly Func<(int W, int H)?> _nativeCameraSizeAccessor;
    private readonly Func<StellaVitaGrpcLiveConnection.CachedStarMetrics> _metricsAccessor;
    private readonly Func<double?> _pixelScaleAccessor;
    private readonly CancellationTokenSource _cts = new();
    private Task? _runTask;
    /// <summary>
    /// Makes the lock mapping log appear only once per streamer instance.
    /// </summary>
    private bool _loggedLockUnits;
    /// <summary>
    /// Set by the first successful probe and never reset in this class, so reconnects skip ffprobe.
    /// </summary>
    private (int W, int H)? _cachedStreamResolution;

    /// <summary>
    /// With DisplayScale 10, the published image is 16 × 10 = 160 pixels square.
    /// </summary>
    private const int CropSize = 16;

    // Pixel-art look: every source pixel becomes a DisplayScale×DisplayScale
    // block in the final PNG.
    private const int DisplayScale = 10;

    /// <summary>
    /// Indexed by the consecutive-failure count and capped at the last entry, so failures 0, 1, 2
    /// and 3+ wait 1, 1, 3 and 10 seconds.
    /// </summary>
    private static readonly int[] BackoffSeconds = [1, 1, 3, 10];

    public StellaVitaRtspStreamer(
        LiveConnectionContext ctx,
        Func<(double X, double Y)?> lockPositionAccessor,
        Func<(int W, int H)?> nativeCameraSizeAccessor,
        Func<StellaVitaGrpcLiveConnection.CachedStarMetrics> metricsAccessor,
        Func<double?> pixelScaleAccessor)
    {
        _ctx = ctx;
        _lockPositionAccessor = lockPositionAccessor;
        _nativeCameraSizeAccessor = nativeCameraSizeAccessor;
        _metricsAccessor = metricsAccessor;
        _pixelScaleAccessor = pixelScaleAccessor;
    }

    public void Start()
    {
        // A second call is ignored, so only one loop ever runs per instance.
        if (_runTask is not null) return;
        _runTask = Task.Run(() => RunAsync(_cts.Token));
    }

    public async ValueTask DisposeAsync()
    {
        try { _cts.Cancel(); } catch { }
        if (_runTask is not null)
        {
            // After two seconds disposal goes on even if the loop is still running; the timeout
            // and loop faults are swallowed.
            try { await _runTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        _cts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_cachedStreamResolution is null)
                {
                    var resolution = await ProbeResolutionAsync(ct);
                    // Throwing sends the failure through the general catch below, so the backoff
                    // delay applies.
                    if (resolution is null) { _ctx.Log.LogWarning("ASRPC-RTSP [{Telescope}] could not probe stream resolution, retrying", _ctx.TelescopeName); throw new InvalidOperationException("probe failed"); }
                    _cachedStreamResolution = resolution;
                    var (pw, ph) = resolution.Value;
                    _ctx.Log.LogInformation("ASRPC-RTSP [{Telescope}] camera frame: {W}×{H} → cropping {C}×{C} around lock", _ctx.TelescopeName, pw, ph, CropSize);
                }
                var (streamW, streamH) = _cachedStreamResolution.Value;

                await PumpStreamAsync(streamW, streamH, ct);
                // Reached only when ffmpeg's output ends normally, so the next reconnect waits the
                // shortest delay.
                attempt = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _ctx.Log.LogDebug("ASRPC-RTSP [{Telescope}] stream loop error: {Error}", _ctx.TelescopeName, ex.Message);
            }
            if (ct.IsCancellationRequested) break;
            // Example: after three failed passes in a row, attempt is 3 and the delay is
            // BackoffSeconds[3] = 10 s.
            var delay = BackoffSeconds[Math.Min(attempt, BackoffSeconds.Length - 1)];
            attempt++;
            try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);

    private async Task<(int W, int H)?> ProbeResolutionAsync(CancellationToken ct)
    {
        // Fixed RTSP port 554 on the connection host, the same URL that PumpStreamAsync opens.
        var url = $"rtsp://{_ctx.Host}:554/";
        // The csv=p=0 output prints "width,height" per video stream, such as "1920,1080", which
        // the regex below parses.
        var psi = new ProcessStartInfo
        {
            FileName = "ffprobe",
            ArgumentList =
            {
                "-v", "error",
                "-rtsp_transport", "udp",
                "-show_entries", "stream=width,height",
                "-of", "csv=p=0",
                "-i", url
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var proc = Process.Start(psi);
        if (proc is null) return null;
        try
        {
            // A linked source lets either the caller's token or the eight-second timeout stop the
            // probe.
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(ProbeTimeout);
            // Stdout is read while the process runs so that a full pipe cannot block ffprobe
            // before it exits.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(probeCts.Token);
            await proc.WaitForExitAsync(probeCts.Token);
            var stdout = await stdoutTask;
            // Takes the first number pair only, so with several streams the first reported one
            // wins.
            var m = Regex.Match(stdout, @"(\d+)\s*,\s*(\d+)");
            return m.Success
                ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))
                : null;
        }
        finally
        {
            // Runs on timeout or error too, so a hung ffprobe does not outlive the probe.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
        }
    }

    /// <summary>
    /// Applies only to the first frame's read, because RTSP negotiation can take seconds before any
    /// data arrives.
    /// </summary>
    private static readonly TimeSpan FfmpegStartupGrace = TimeSpan.FromSeconds(6);

    private async Task PumpStreamAsync(int width, int height, CancellationToken ct)
    {
        var url = $"rtsp://{_ctx.Host}:554/";
        // The gray pixel format gives one byte per pixel, so every frame is exactly width × height
        // bytes, matching the probed size.
        var psi = new ProcessStartInfo
        {
            FileName = "ffmpeg",
            ArgumentList =
            {
                "-nostdin",
                "-loglevel", "error",
                "-fflags", "+discardcorrupt",
                "-err_detect", "aggressive",
                "-ec", "0",                    // disable error concealment
                "-buffer_size", "8388608",     // 8 MB UDP receive buffer
                "-max_delay", "500000",        // 0.5 s reorder window
                "-rtsp_transport", "udp",
                "-i", url,
                "-vf", $"fps={Fps},format=gray",
                "-f", "rawvideo",
                "-pix_fmt", "gray",
                "pipe:1"
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // A null start becomes an exception so that RunAsync retries with backoff.
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg failed to start (is it on PATH?)");

        // Drains stderr so ffmpeg cannot stall on a full pipe; known decoder noise is logged at
        // trace and all other lines as warnings.
        _ = Task.Run(async () =>
        {
            try
            {
                while (await proc.StandardError.ReadLineAsync(ct) is { } line)
                {
                    if (line.Contains("[h264 @ ", StringComparison.Ordinal)
                        || line.Contains("error while decoding", StringComparison.Ordinal)
                        || line.Contains("corrupted macroblock", StringComparison.Ordinal)
                        || line.Contains("Invalid level prefix", StringComparison.Ordinal)
                        || line.Contains("negative number of zero coeffs", StringComparison.Ordinal)
                        || line.Contains("decode_slice_header error", StringComparison.Ordinal))
                        _ctx.Log.LogTrace("ASRPC-RTSP [{Telescope}] ffmpeg: {Line}", _ctx.TelescopeName, line);
                    else
                        _ctx.Log.LogWarning("ASRPC-RTSP [{Telescope}] ffmpeg: {Line}", _ctx.TelescopeName, line);
                }
            }
            catch { }
        }, ct);

        try
        {
            using var startupCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            startupCts.CancelAfter(FfmpegStartupGrace);

            // Example: 1920×1080 gives 2,073,600 bytes; the buffer is reused for every frame.
            var frameSize = width * height;
            var buf = new byte[frameSize];
            var stdout = proc.StandardOutput.BaseStream;
            var localFrame = 0;
            var droppedFrames = 0;

            while (!ct.IsCancellationRequested)
            {
                var read = 0;
                while (read < frameSize)
                {
                    // Reads are looped because one ReadAsync can return part of a frame; frame
                    // boundaries rely on reading exactly frameSize bytes.
                    var n = await stdout.ReadAsync(buf.AsMemory(read, frameSize - read), localFrame == 0 ? startupCts.Token : ct);
                    // End of stream means ffmpeg exited; returning normally makes RunAsync
                    // reconnect.
                    if (n <= 0) return;
                    read += n;
                }

                // Counts dropped frames as well, so published Frame numbers can skip values.
                localFrame++;

                // Drop frames that look corrupted.  Cheap heuristic:
                // a corrupted frame has long horizontal runs of identical
                // pixel values along scanlines.
                if (IsLikelyCorrupt(buf, width, height))
                {
                    droppedFrames++;
                    // Logs the 1st, 11th, 21st drop and so on, to limit log volume.
                    if (droppedFrames % 10 == 1)
                        _ctx.Log.LogDebug("ASRPC-RTSP [{Telescope}] dropped frame {N} as corrupt (running={Total})", _ctx.TelescopeName, localFrame, droppedFrames);
                    continue;
                }

                ProcessFrame(buf, width, height, localFrame, ct);
            }
        }
        finally
        {
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
        }
    }

    /// <summary>
    /// Scan a few raster lines for runs of identical pixel values long enough
    /// to be a smeared corruption artifact. A healthy star+noise frame
    /// essentially never has such runs.
    /// </summary>
    private static bool IsLikelyCorrupt(byte[] frame, int width, int height)
    {
        // A short buffer is treated as not corrupt rather than indexed out of range.
        if (frame.Length < width * height) return false;
        const int MaxRun = 96;
        // At least 8 evenly spaced rows are sampled; for height 1080 it is 33 rows, with row i at
        // i × 1080 / 33, so row 1 is y = 32.
        var linesToCheck = Math.Max(8, height / 32);
        for (var i = 0; i < linesToCheck; i++)
        {
            var y = (i * height) / linesToCheck;
            var rowStart = y * width;
            var prev = frame[rowStart];
            var runLen = 1;
            for (var x = 1; x < width; x++)
            {
                var v = frame[rowStart + x];
                // Ninety-six equal neighbouring bytes in one sampled row flag the whole frame; any
                // change of value restarts the count.
                if (v == prev) { if (++runLen >= MaxRun) return true; }
                else { prev = v; runLen = 1; }
            }
        }
        return false;
    }

    private void ProcessFrame(byte[] frame, int width, int height, int frameNumber, CancellationToken ct)
    {
        var lock1 = _lockPositionAccessor();
        var lockX = lock1?.X ?? double.NaN;
        var lockY = lock1?.Y ?? double.NaN;
        var nativeSize = _nativeCameraSizeAccessor();
        double displayX, displayY;
        if (lock1 is not null && nativeSize is not null)
        {
            var (pfW, pfH) = nativeSize.Value;
            // Example: native width 4000, stream width 1000 and lockX 2000 give displayX = 2000 ×
            // 0.25 = 500.
            displayX = lockX * (width / (double)pfW);
            displayY = lockY * (height / (double)pfH);
        }
        else
        {
            displayX = width / 2.0;
            displayY = height / 2.0;
        }
        // The clamp is inclusive of width and height, so a point on the far edge can be passed to
        // CropAroundLock.
        displayX = Math.Clamp(displayX, 0, width);
        displayY = Math.Clamp(displayY, 0, height);

        if (!_loggedLockUnits && lock1 is not null && nativeSize is not null)
        {
            _loggedLockUnits = true;
            _ctx.Log.LogInformation("ASRPC-RTSP [{Telescope}] lock-position raw=({Rx:0.000},{Ry:0.000}) in {NW}×{NH} native → frame ({Px:0},{Py:0}) of {W}×{H} stream", _ctx.TelescopeName, lockX, lockY, nativeSize.Value.W, nativeSize.Value.H, displayX, displayY, width, height);
        }

        // The crop origin returned here is published as CropOriginX/Y, so the client can place the
        // lock marker inside the crop.
        var cropped = GuideStarProcessor.CropAroundLock(frame, width, height, displayX, displayY, CropSize, out var indicatorX, out var indicatorY);
        var stretched = GuideStarPreviewRenderer.Stretch(cropped!);
        // Each of the 16×16 stretched pixels becomes a 10×10 block, giving a 160×160 PNG.
        var pngBase64 = Convert.ToBase64String(GuideStarPreviewRenderer.EncodeL8Png(stretched, CropSize, CropSize, DisplayScale));

        var metrics = _metricsAccessor();
        var scale = _pixelScaleAccessor();
        var hfd = metrics?.Hfd ?? 0.0;
        // Arcseconds need a positive HFD and a positive pixel scale, for example 2.5 px × 1.2″/px
        // = 3.0″; otherwise the value is null.
        var hfdArcsec = (metrics is not null && metrics.Hfd > 0 && scale is double ps && ps > 0) ? metrics.Hfd * ps : (double?)null;
        var fwhm = (metrics is not null && metrics.Fwhm > 0) ? metrics.Fwhm : (double?)null;
        var peak = metrics?.Peak ?? 0;
        // Peak is scaled against 65535 and clamped to 0–1, so a peak of 32768 gives about 0.5.
        var peakFraction = (metrics is not null && metrics.Peak > 0) ? Math.Clamp(metrics.Peak / 65535.0, 0, 1) : 0;
        var profile = metrics?.Profile ?? [];

        var guideUpdate = new GuideStarUpdateEvent(
            TelescopeId: _ctx.TelescopeId,
            Frame: frameNumber,
            PngBase64: pngBase64,
            Width: CropSize * DisplayScale,
            Height: CropSize * DisplayScale,
            HfdPx: hfd,
            HfdArcsec: hfdArcsec,
            PeakAdu: peak,
            PeakPercent: peakFraction,
            LockX: displayX,
            LockY: displayY,
            CropOriginX: indicatorX,
            CropOriginY: indicatorY,
            FwhmPx: fwhm,
            Profile: profile);
        // One event is published per accepted frame, with the caller's token passed on.
        _ctx.Events.Publish("GuideStarUpdate", guideUpdate, ct);
    }
}
