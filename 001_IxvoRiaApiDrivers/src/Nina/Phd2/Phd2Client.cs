using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Phd2;

// PHD2 speaks "JSON RPC over the event-notification port" on tcp/4400: a request is
// one line of JSON, a reply is one line of JSON matched by id, and on the same
// socket PHD2 pushes events (GuideStep, StateChanged, Settling, …) nobody asked for.
// https://github.com/OpenPHDGuiding/phd2/wiki/EventMonitoring
public sealed class Phd2Client : IAsyncDisposable
{
    public const int DefaultPort = 4400;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(10);

    private readonly string _host;
    private readonly int _port;
    private readonly Action<Phd2GuideStep> _onGuideStep;
    private readonly Action<bool> _onConnectionChanged;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private int _nextId;
    private volatile TcpClient? _client;
    private volatile bool _connected;
    private Task? _pump;
    private TaskCompletionSource<string?>? _settle;

    public Phd2Client(string host, int port, Action<Phd2GuideStep> onGuideStep,
        Action<bool> onConnectionChanged, ILogger log)
    {
        _host = host;
        _port = port;
        _onGuideStep = onGuideStep;
        _onConnectionChanged = onConnectionChanged;
        _log = log;
    }

    public bool IsConnected => _connected;

    public void Start()
    {
        // Idempotent: repeated calls reuse the one pump task. Not guarded against concurrent first
        // calls.
        _pump ??= Task.Run(() => PumpAsync(_cts.Token));
    }

    // The whole lifecycle lives on one task, so (re)connecting and the event stream
    // can't race each other.
    private async Task PumpAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(_host, _port, ct);
                _client = client;
                SetConnected(true);
                _log.LogInformation("PHD2 connected at {Host}:{Port}", _host, _port);

                await ReadLoopAsync(client, ct);
                // EOF: PHD2 closed on us (or was quit). Fall through to the retry sleep.
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "PHD2 not reachable at {Host}:{Port}", _host, _port);
            }

            _client = null;
            SetConnected(false);
            // Done after clearing _client so no new call can register on the dead socket while the
            // old waiters are being failed.
            FailPending();

            try
            {
                // PHD2 closed on us. Retry only on a long interval: PHD2 is routinely
                // quit while it isn't being used, and a shorter retry hammers the
                // network with reconnects for the whole rest of the session.
                await Task.Delay(RetryDelay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        SetConnected(false);
    }

    private async Task ReadLoopAsync(TcpClient client, CancellationToken ct)
    {
        // leaveOpen keeps the stream alive for CallAsync writes; the TcpClient's own using closes
        // it.
        using var reader = new StreamReader(client.GetStream(), Encoding.UTF8, true, -1, leaveOpen: true);
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) return; // EOF — PHD2 went away.
            // Blank lines are skipped rather than parsed, since JsonDocument.Parse would reject
            // them.
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                Dispatch(line);
            }
            catch (JsonException)
            {
                // A malformed line is dropped without ending the connection.
                _log.LogDebug("PHD2 sent a line that wasn't JSON; dropped");
            }
        }
    }

    private void Dispatch(string line)
    {
        using var doc = JsonDocument.Parse(line);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
        var msg = doc.RootElement;

        // Reply to one of our requests.
        if (msg.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var id)
                && _pending.TryRemove(id, out var waiter))
        {
            if (msg.TryGetProperty("error", out var err))
                waiter.TrySetException(new InvalidOperationException(
                    err.TryGetProperty("message", out var m) ? m.GetString() ?? "PHD2 error" : "PHD2 error"));
            else
                waiter.TrySetResult(msg.TryGetProperty("result", out var result) ? result.Clone() : default);
            return;
        }

        // Unsolicited event.
        if (!msg.TryGetProperty("Event", out var evt) || evt.ValueKind != JsonValueKind.String) return;

        switch (evt.GetString())
        {
            case "GuideStep":
                _onGuideStep(new Phd2GuideStep(
                    Frame: ReadInt(msg, "Frame") ?? 0,
                    RaDistanceRaw: ReadDouble(msg, "RADistanceRaw") ?? 0,
                    DecDistanceRaw: ReadDouble(msg, "DECDistanceRaw") ?? 0,
                    RaDuration: ReadInt(msg, "RADuration") ?? 0,
                    DecDuration: ReadInt(msg, "DECDuration") ?? 0,
                    Snr: ReadDouble(msg, "SNR") ?? 0,
                    Hfd: ReadDouble(msg, "HFD") ?? 0,
                    StarMass: ReadDouble(msg, "StarMass") ?? 0,
                    AvgDist: ReadDouble(msg, "AvgDist") ?? 0));
                break;

            case "SettleDone":
                var badStatus = ReadInt(msg, "Status");
                var failed = badStatus is not null and not 0;
                var error = msg.TryGetProperty("Error", out var e) ? e.GetString() : null;
                // A missing Status counts as success; any nonzero Status fails, falling back to a
                // generic message when PHD2 sends no Error text.
                _settle?.TrySetResult(failed ? error ?? "PHD2 could not settle after the dither." : null);
                break;

            case "StarLost":
                _log.LogDebug("PHD2 lost the guide star (SNR {Snr})", ReadDouble(msg, "SNR"));
                break;
        }
    }

    // ---- requests ----

    // Dithers and blocks until PHD2 reports the guider has settled.
    public async Task DitherAsync(double pixels, bool raOnly, double settlePixels, double settleSeconds,
        double timeoutSeconds, CancellationToken ct)
    {
        var settled = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one settle can be awaited at a time; a second concurrent dither overwrites this
        // slot and the first one then waits until its backstop deadline.
        _settle = settled;
        try
        {
            await CallAsync("dither", new
            {
                amount = pixels,
                raOnly,
                settle = new { pixels = settlePixels, time = settleSeconds, timeout = timeoutSeconds },
            }, ct);

            // PHD2's own settle timeout normally fires SettleDone first; this is the
            // backstop for a PHD2 that accepted the dither and then never reported back.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With a 60 s settle timeout the backstop fires at 90 s, leaving PHD2 time to send its
            // own SettleDone first.
            deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds + 30));
            string? failure;
            try
            {
                failure = await settled.Task.WaitAsync(deadline.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Our own deadline — not the caller going away, but with the caller's
                // token it looks identical, so distinguish before deciding what threw.
                throw new TimeoutException(
                    "PHD2 accepted the dither but never reported that guiding had settled. " +
                    "Check PHD2 — the guide star may have been lost.");
            }

            if (failure is not null)
                throw new InvalidOperationException(failure);
        }
        finally
        {
            // Clears the shared slot only if it still holds this call's source, so a later dither
            // that already replaced it keeps its own.
            Interlocked.CompareExchange(ref _settle, null, settled);
        }
    }

    // PHD2's native pixel scale (arcsec/px), or null if it can't be read.
    public async Task<double?> GetPixelScaleAsync(CancellationToken ct)
    {
        try
        {
            var result = await CallAsync("get_pixel_scale", null, ct);
            // Any non-numeric result, including an absent one, is reported as null rather than an
            // error.
            return result.ValueKind == JsonValueKind.Number ? result.GetDouble() : null;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "PHD2 get_pixel_scale failed");
            return null;
        }
    }

    // The guiding camera's star-patch, downloaded from PHD2.
    public async Task<Phd2StarImage?> GetStarImageAsync(int size, CancellationToken ct)
    {
        JsonElement result;
        try
        {
            result = await CallAsync("get_star_image", new { size }, ct);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "PHD2 get_star_image unavailable");
            return null; // Older PHD2, or PHD2 not connected to a camera.
        }
        if (result.ValueKind != JsonValueKind.Object) return null;

        var width = ReadInt(result, "width") ?? 0;
        var height = ReadInt(result, "height") ?? 0;
        if (width <= 0 || height <= 0) return null;

        if (!result.TryGetProperty("pixels", out var pixEl) || pixEl.ValueKind != JsonValueKind.String)
            return null;

        byte[] raw;
        try
        {
            // Base64 of the frame's 16-bit pixels, little-endian.
            raw = Convert.FromBase64String(pixEl.GetString()!);
        }
        catch (FormatException)
        {
            return null;
        }

        // The payload has to carry every pixel the reply's dimensions claim.
        if ((long)width * height > raw.Length / 2) return null;

        // The check above guarantees count equals width * height here, so every slot of pixels is
        // filled; extra trailing payload bytes are ignored.
        var count = Math.Min(width * height, raw.Length / 2);
        // Each pixel is two bytes, low byte first: bytes 0x34, 0x12 give 0x1234 (4660).
        var pixels = new ushort[width * height];
        for (var i = 0; i < count; i++)
            pixels[i] = (ushort)(raw[i * 2] | (raw[i * 2 + 1] << 8));

        // star_pos is where PHD2 locked onto the star **within this patch**, not an
        // absolute frame coordinate. Without it we fall back to the patch centre.
        var starX = width / 2d;
        var starY = height / 2d;
        if (result.TryGetProperty("star_pos", out var posEl)
            && posEl.ValueKind == JsonValueKind.Array
            && posEl.GetArrayLength() >= 2)
        {
            // Elements must be numbers; a non-numeric entry makes GetDouble throw out of this
            // method.
            starX = posEl[0].GetDouble();
            starY = posEl[1].GetDouble();
        }

        return new Phd2StarImage(
            Frame: ReadInt(result, "frame") ?? 0,
            Width: width,
            Height: height,
            StarX: starX,
            StarY: starY,
            Pixels: pixels);
    }

    private async Task<JsonElement> CallAsync(string method, object? parameters, CancellationToken ct)
    {
        // Read once so a reconnect swapping _client mid-call cannot mix two sockets in one
        // request.
        var client = _client ?? throw new InvalidOperationException("PHD2 is not connected.");
        var id = Interlocked.Increment(ref _nextId);
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so a reply arriving immediately still finds its waiter.
        _pending[id] = waiter;
        try
        {
            string requestJson = parameters is null
                ? JsonSerializer.Serialize(new { method, id })
                : JsonSerializer.Serialize(new { method, @params = parameters, id });
            var bytes = Encoding.UTF8.GetBytes(requestJson + "\r\n");

            await _sendLock.WaitAsync(ct);
            try { await client.GetStream().WriteAsync(bytes, ct); }
            finally { _sendLock.Release(); }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RpcTimeout);
            // The 10 s limit covers only the wait for the reply; the write above is bounded by the
            // caller's token alone.
            return await waiter.Task.WaitAsync(timeout.Token);
        }
        finally
        {
            // Runs on success, timeout and cancellation alike, so abandoned ids never accumulate
            // in _pending.
            _pending.TryRemove(id, out _);
        }
    }

    private void FailPending()
    {
        // Snapshot the keys first; TryRemove ensures each waiter is failed once even if a reply or
        // CallAsync's cleanup races with this.
        foreach (var id in _pending.Keys.ToList())
            if (_pending.TryRemove(id, out var waiter))
                waiter.TrySetException(new InvalidOperationException("The PHD2 connection dropped."));
    }

    private void SetConnected(bool connected)
    {
        // Callers only hear about real transitions; repeated failed connect attempts do not
        // re-report false.
        if (_connected == connected) return;
        _connected = connected;
        // A throwing handler must not escape into the pump, which would otherwise treat it as a
        // connection failure.
        try { _onConnectionChanged(connected); }
        catch (Exception ex) { _log.LogWarning(ex, "PHD2 connection-state handler threw"); }
    }

    /// <summary>
    /// Non-integer numbers such as 3.5 yield null rather than being truncated.
    /// </summary>
    private static int? ReadInt(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v)
            ? v : null;

    private static double? ReadDouble(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d)) return d;
        // Numeric strings are accepted and parsed with the invariant culture, so "1.5" reads the
        // same under any locale.
        if (el.ValueKind == JsonValueKind.String
            && double.TryParse(el.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_cts.IsCancellationRequested) await _cts.CancelAsync();
        // Closing the socket unblocks a pending read so the pump can observe cancellation
        // promptly.
        _client?.Close();
        if (_pump is not null)
        {
            // Waits at most 5 s; a pump that takes longer is abandoned rather than blocking
            // disposal.
            try { await _pump.WaitAsync(TimeSpan.FromSeconds(5)); } catch { /* Already on its way out. */ }
            _pump = null;
        }
        // Fails anything still pending in case the pump never reached its own FailPending.
        FailPending();
        _cts.Dispose();
    }
}
