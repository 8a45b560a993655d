using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Streams AF points over NINA's <c>/v2/socket</c> socket as they execute, rather than only
/// reading the finished list. This lets IxvoRia draw the V-curve building up in real time.
///
/// <para>Streaming only adds information: points are deduplicated by focuser position, and
/// <see cref="EmitMissing"/> hands over anything the socket did not deliver once the finished
/// list is known. If the socket stays silent, the result is the plain polling behaviour.</para>
///
/// <para>Connections are per run and not kept open. After a drop the pump redials until the
/// stream is disposed.</para>
/// </summary>
public sealed class NinaAutofocusPointStream : IAsyncDisposable
{
    // The event NINA emits once per executed autofocus step; compared case-insensitively.
    private const string PointEvent = "AUTOFOCUS-POINT-ADDED";

    // Reconnect delay after a drop, so a restarting NINA does not spin this loop.
    private static readonly TimeSpan RedialDelay = TimeSpan.FromSeconds(2);

    private readonly string _host;
    private readonly int _port;
    private readonly Action<NinaAutofocusPoint> _onPoint;
    private readonly ILogger _log;
    private Task? _pump;

    // The seen-set is written by the listen loop and by the caller when it drains the
    // remainder, so it is only touched under _gate.
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly HashSet<int> _emitted = new();

    public NinaAutofocusPointStream(string host, int port,
        Action<NinaAutofocusPoint> onPoint, ILogger log)
    {
        _host = host;
        _port = port;
        _onPoint = onPoint;
        _log = log;
    }

    /// <summary>How many distinct points have been handed to <c>onPoint</c>.</summary>
    public int EmittedCount { get { lock (_gate) return _emitted.Count; } }

    /// <summary>
    /// Start listening. The passed callback is invoked for each distinct point in arrival order,
    /// deduplicated by position across reconnects.
    /// </summary>
    public void Start()
    {
        // Only the first call starts the loop; later calls leave the running pump alone. This
        // check is not locked, so two concurrent first calls could each start one.
        if (_pump is null) _pump = Task.Run(() => PumpAsync(_cts.Token));
    }

    /// <summary>
    /// Hand the caller every point it has not already been given. Used at the checkpoint, so
    /// that a point the socket missed still appears rather than being silently lost.
    /// </summary>
    public void EmitMissing(IEnumerable<NinaAutofocusPoint> finalPoints)
    {
        foreach (var point in finalPoints) Emit(point);
    }

    private void Emit(NinaAutofocusPoint point)
    {
        // Claiming the position under the lock before calling out means a point the socket and
        // EmitMissing both supply reaches onPoint once, and the handler never runs while _gate is
        // held.
        lock (_gate) { if (!_emitted.Add(point.Position)) return; }
        // A throwing handler is logged and swallowed so one bad callback cannot end the listen
        // loop or abort EmitMissing partway.
        try { _onPoint(point); }
        catch (Exception ex) { _log.LogWarning(ex, "Autofocus point handler threw"); }
    }

    /// <summary>Connect, read until dropped, then reconnect while the run is live.</summary>
    private async Task PumpAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                await socket.ConnectAsync(new Uri($"ws://{_host}:{_port}/v2/socket"), ct);
                await ReceiveAsync(socket, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Expected when NINA is not running or the advanced-api plugin is absent; the
                // fallback poll still finds the finished list, so this is informational.
                _log.LogDebug(ex, "Autofocus point socket {Host}:{Port} dropped", _host, _port);
            }

            // A drop that happened during cancellation skips the redial delay and exits at once.
            if (ct.IsCancellationRequested) break;
            try { await Task.Delay(RedialDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // A text message larger than 32 KiB arrives over several receives; the builder joins them
        // until EndOfMessage.
        var buffer = new byte[32 * 1024];
        var message = new StringBuilder();

        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Cancelling ct throws OperationCanceledException out of here, which PumpAsync turns
            // into a clean stop.
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // The close handshake uses None so it still completes after the run token has been
                // cancelled.
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }
            // Binary frames are skipped; only text frames are treated as events.
            if (result.MessageType != WebSocketMessageType.Text) continue;

            // Decoding each chunk on its own can split a multi-byte UTF-8 character that straddles
            // two receives.
            message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            if (!result.EndOfMessage) continue;

            var frame = message.ToString();
            message.Clear();

            try
            {
                var evt = NinaEventSocket.Parse(frame);
                if (evt is null) continue;
                if (!string.Equals(evt.Event, PointEvent, StringComparison.OrdinalIgnoreCase)) continue;

                if (TryReadPoint(evt.Payload, out var point)) Emit(point);
            }
            catch (JsonException ex)
            {
                _log.LogDebug(ex, "Autofocus point frame was not JSON; dropped");
            }
        }
    }

    /// <summary>
    /// Pull one curve point out of an event payload. Handles both shapes of the payload — flat,
    /// and nested inside ImageStatistics — and returns false rather than throwing on anything else.
    /// </summary>
    internal static bool TryReadPoint(JsonElement payload, out NinaAutofocusPoint point)
    {
        point = new NinaAutofocusPoint(0, 0d);

        // The numbers may sit directly on the payload or under ImageStatistics. For the nested
        // case the owner of Position and HFR is that object, so that is what the rest of this looks in.
        var owner = payload;
        // The flat shape wins whenever Position is present at the top level, even if
        // ImageStatistics also exists.
        if (!payload.TryGetProperty("Position", out _)
            && payload.TryGetProperty("ImageStatistics", out var stats)
            && stats.ValueKind == JsonValueKind.Object) owner = stats;

        if (!TryNumber(owner, "Position", out var position)) return false;
        if (!TryNumber(owner, "HFR", out var hfr)) return false;

        // A non-finite position or HFR is not a usable point.
        if (!double.IsFinite(position) || !double.IsFinite(hfr)) return false;

        // Positions are rounded to the nearest step, so 1234.6 becomes 1235, and that rounded
        // value is the dedup key.
        point = new NinaAutofocusPoint((int)Math.Round(position), hfr);
        return true;
    }

    private static bool TryNumber(JsonElement owner, string name, out double value)
    {
        value = 0;
        if (!owner.TryGetProperty(name, out var element)) return false;
        // A number too large for a double makes TryGetDouble fail and the point is rejected.
        if (element.ValueKind == JsonValueKind.Number) return element.TryGetDouble(out value);
        // Accept numbers written as strings rather than discarding a valid point on the
        // representation alone.
        return element.ValueKind == JsonValueKind.String
            && double.TryParse(element.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the pump leave its receive or delay; a pump still running after 3
        // seconds is abandoned rather than awaited.
        if (!_cts.IsCancellationRequested) await _cts.CancelAsync();
        if (_pump is not null)
        {
            try { await _pump.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
            _pump = null;
        }
        // Disposing the source while an abandoned pump still holds its token is possible when the
        // wait timed out.
        _cts.Dispose();
    }
}
