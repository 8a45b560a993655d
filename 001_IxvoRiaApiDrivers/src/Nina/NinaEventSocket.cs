using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina
{
    /// <summary>
    /// Streams NINA's events WebSocket (<c>/v2/socket</c>) to a handler: every JSON frame is
    /// delivered as it arrives. One socket is kept alive, and it reconnects with backoff while
    /// it is down.
    ///
    /// After every (re)connect the event history is fetched, and the entries not yet delivered
    /// are fed through the same handler before live frames resume. Frames arriving while the
    /// fetch is running are held behind it. Live frames that already match the tail of the
    /// backlog are delivered once, not twice. A history whose last-seen entry is no longer
    /// where it was is treated as a restarted NINA and is replayed from the top.
    /// </summary>
    public sealed class NinaEventSocket : IAsyncDisposable
    {
        /// <summary>
        /// Index is the failed-attempt count clamped to the last entry, so waits run 1s, 2s, 5s,
        /// 15s, then 30s for every later try until a connect succeeds.
        /// </summary>
        static readonly TimeSpan[] Backoff =
        {
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
        };

        readonly NinaApiClient _api;
        readonly Action<NinaEvent> _onEvent;
        readonly Action<bool> _onConnectionChanged;
        readonly ILogger _log;
        readonly CancellationTokenSource _cts = new();

        string _host;
        readonly int _port;
        Task? _pump;
        volatile bool _connected;

        // How many history entries have already been delivered, as a position in NINA's log.
        int _consumed;
        // The history length and the time of its last entry at the end of the last catch-up.
        // If that entry is no longer there with the same time, the history has started over.
        int _anchorCount;
        DateTimeOffset? _anchorTime;

        public NinaEventSocket(string host, int port, NinaApiClient api,
            Action<NinaEvent> onEvent, Action<bool> onConnectionChanged, ILogger log)
        {
            _host = host;
            _port = port;
            _api = api;
            _onEvent = onEvent;
            _onConnectionChanged = onConnectionChanged;
            _log = log;
        }

        public bool IsConnected => _connected;

        /// <summary>Starts the pump. Calling it again is a no-op — the pump already runs.</summary>
        public void Start()
        {
            _pump ??= Task.Run(() => PumpAsync(_cts.Token));
        }

        /// <summary>Points a fresh attempt at a new address; the open socket is left alone.</summary>
        public void UpdateHost(string host) => _host = host;

        async Task PumpAsync(CancellationToken ct)
        {
            int attempt = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var socket = new ClientWebSocket();
                    await socket.ConnectAsync(new Uri($"ws://{_host}:{_port}/v2/socket"), ct);
                    // Reset only once the connect succeeds, so a socket that opens and drops at
                    // once restarts the wait at 1s.
                    attempt = 0;

                    // Frames arriving during the catch-up are held by the gate; the receive loop
                    // itself keeps reading.
                    var gate = new ReplayGate();
                    // Started before the catch-up so frames keep being read off the socket while
                    // history is fetched; the gate decides whether they are delivered or held.
                    var receiving = ReceiveLoopAsync(socket, gate, ct);

                    SetConnected(true);
                    try
                    {
                        // The catch-up must finish and open the gate before awaiting the receive
                        // loop, or live frames would stay held for the whole session.
                        await CatchUpAsync(gate, ct);
                        await receiving;
                    }
                    finally
                    {
                        // Reached when the catch-up throws while the loop still runs; aborting the
                        // socket ends the pending receive so it cannot outlive this attempt, and
                        // its own exception is swallowed.
                        if (!receiving.IsCompleted)
                        {
                            socket.Abort();
                            try { await receiving; } catch { }
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // The device may simply not be serving the socket yet (NINA started after
                    // IxvoRia). Keep the socket down, note nothing as a fault, and retry.
                    _log.LogDebug(ex, "NINA event socket {Host}:{Port} dropped", _host, _port);
                }

                // No-op when already down, so the connection callback fires once per drop, not
                // once per retry.
                SetConnected(false);
                if (ct.IsCancellationRequested) break;
                // The pump is reached both after a failure and after a clean close, so a NINA that
                // closes the socket is also retried with backoff.
                TimeSpan delay = Backoff[Math.Min(attempt, Backoff.Length - 1)];
                attempt++;
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { break; }
            }
            SetConnected(false);
        }

        async Task ReceiveLoopAsync(ClientWebSocket socket, ReplayGate gate, CancellationToken ct)
        {
            byte[] buffer = new byte[64 * 1024];
            var message = new StringBuilder();
            // Text is accumulated across fragments until EndOfMessage; a frame larger than the 64
            // KiB buffer arrives in several receives.
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                // Binary frames are skipped; NINA events are read only from text frames.
                if (result.MessageType != WebSocketMessageType.Text) continue;

                // Decoding per fragment can split a multi-byte UTF-8 character that straddles two
                // receives.
                message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (!result.EndOfMessage) continue;

                string text = message.ToString();
                message.Clear();
                Deliver(text, gate);
            }
        }

        /// <summary>
        /// Replays the history entries not yet delivered, skipping those the live frames
        /// already in hand cover, then releases the held frames.
        /// </summary>
        async Task CatchUpAsync(ReplayGate gate, CancellationToken ct)
        {
            IReadOnlyList<NinaHistoricEvent>? history = null;
            try
            {
                history = await _api.GetEventHistoryAsync(ct);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "NINA event-history unavailable; continuing with live frames only");
            }

            // A failed history fetch leaves _consumed and the anchor untouched, so the next
            // successful catch-up still resumes from the same place.
            if (history is null)
            {
                // Without a backlog, the held frames are all there is to deliver.
                FlushGate(gate, Array.Empty<NinaEvent>());
                return;
            }

            // The entry the last catch-up ended on must still be there with the same time;
            // otherwise NINA's history started over and is replayed from the top.
            if (_anchorCount > 0
                && (history.Count < _anchorCount || history[_anchorCount - 1].Time != _anchorTime))
            {
                _log.LogDebug("NINA event history restarted; replaying the new run from the top");
                _consumed = 0;
            }

            var replay = new List<NinaHistoricEvent>();
            // Min guards a _consumed larger than the history, which leaves nothing to replay
            // instead of indexing past the end.
            for (int i = Math.Min(_consumed, history.Count); i < history.Count; i++) replay.Add(history[i]);

            // Frames held so far are taken before replaying so the tail they cover can be skipped;
            // null means none were held, which also opens the gate.
            var held = gate.NextBatch() ?? new List<NinaEvent>();
            // Backlog entries the held live frames already cover are delivered once, from the gate.
            int common = Overlap(replay, held);
            for (int i = 0; i < replay.Count - common; i++)
                DeliverEvent(new NinaEvent(replay[i].Event, replay[i].Time, replay[i].Raw));
            // Example: 50 entries with 3 covered by held frames gives 47; the gate then adds those
            // 3 as it delivers them. Max keeps the count from moving backwards.
            _consumed = Math.Max(_consumed, history.Count - common);
            _anchorCount = history.Count;
            _anchorTime = history.Count > 0 ? history[history.Count - 1].Time : null;

            if (replay.Count - common > 0)
                _log.LogInformation("NINA event catch-up: replayed {Count} event(s) from history", replay.Count - common);
            if (common > 0)
                _log.LogDebug("NINA event catch-up: {Count} history entry(s) superseded by the live frame already in hand", common);

            // Frames that arrive after the batch above are drained in further rounds until the
            // gate opens, keeping arrival order.
            FlushGate(gate, held);
        }

        void FlushGate(ReplayGate gate, IReadOnlyList<NinaEvent> firstBatch)
        {
            var batch = firstBatch;
            while (true)
            {
                foreach (var e in batch)
                {
                    DeliverEvent(e);
                    // Each live frame is counted as one history entry, so _consumed tracks the
                    // history position without a fresh fetch.
                    _consumed++;
                }
                var next = gate.NextBatch();
                if (next is null) break;
                batch = next;
            }
        }

        /// <summary>
        /// How many of <paramref name="pending"/>'s last entries the live frames in
        /// <paramref name="held"/> already are: the longest run matched pair-for-pair by
        /// event name and, where both carry one, time.
        /// </summary>
        static int Overlap(IReadOnlyList<NinaHistoricEvent> pending, IReadOnlyList<NinaEvent> held)
        {
            // Tries the longest run first; example: pending ends A,B,C and held starts B,C,D gives
            // 2. Matching is by name and, when both sides carry one, by time, so repeated names
            // with different times stay distinct.
            for (int n = Math.Min(pending.Count, held.Count); n > 0; n--)
            {
                bool matches = true;
                for (int i = 0; i < n && matches; i++)
                    matches = string.Equals(held[i].Event, pending[pending.Count - n + i].Event, StringComparison.Ordinal)
                        && (held[i].Time is null || pending[pending.Count - n + i].Time is null
                            || held[i].Time == pending[pending.Count - n + i].Time);
                if (matches) return n;
            }
            return 0;
        }

        void Deliver(string text, ReplayGate gate)
        {
            NinaEvent? e;
            try { e = Parse(text); }
            catch (JsonException ex)
            {
                _log.LogDebug(ex, "NINA socket frame was not JSON; dropped");
                return;
            }

            if (e is null)
            {
                _log.LogDebug("NINA socket frame carried no event name; dropped");
                return;
            }

            // A frame held here is delivered later by FlushGate, which also counts it.
            if (gate.TryHold(e)) return;
            DeliverEvent(e);
            _consumed++;
        }

        void DeliverEvent(NinaEvent e)
        {
            // Handler exceptions are logged and swallowed so one bad handler cannot tear down the
            // receive loop and force a reconnect.
            try { _onEvent(e); }
            catch (Exception ex) { _log.LogWarning(ex, "NINA event handler threw for {Event}", e.Event); }
        }

        /// <summary>
        /// Reads an event frame. The event sits on <c>Response.Event</c>, or on <c>Event</c>
        /// when the frame has no envelope.
        /// </summary>
        internal static NinaEvent? Parse(string text)
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // A Response that is not an object falls back to reading the root.
            JsonElement body = root.TryGetProperty("Response", out var response) && response.ValueKind == JsonValueKind.Object
                ? response
                : root;

            if (!body.TryGetProperty("Event", out var name) || name.ValueKind != JsonValueKind.String)
                return null;

            DateTimeOffset? time = null;
            // A time without an offset is taken as UTC; an unparseable time leaves it null rather
            // than dropping the frame.
            if (body.TryGetProperty("Time", out var t) && t.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(t.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                time = parsed;
            }

            // Cloned because the document is disposed on return; the element would otherwise point
            // at released memory.
            return new NinaEvent(name.GetString()!, time, body.Clone());
        }

        /// <summary>
        /// Holds live frames back while a catch-up is running and hands them out oldest
        /// first; the gate opens once none are left.
        /// </summary>
        sealed class ReplayGate
        {
            readonly Lock _lock = new();
            bool _open;
            List<NinaEvent> _held = new();

            public bool TryHold(NinaEvent e)
            {
                using (_lock.EnterScope())
                {
                    // Once open, the gate stays open for this connection; a new ReplayGate is made
                    // per connect.
                    if (_open) return false;
                    _held.Add(e);
                    return true;
                }
            }

            /// <summary>
            /// Takes the frames held so far, oldest first. When none are left the gate opens
            /// and the receive loop is free to deliver inline again.
            /// </summary>
            public List<NinaEvent>? NextBatch()
            {
                using (_lock.EnterScope())
                {
                    if (_held.Count == 0)
                    {
                        // Opening happens under the same lock as TryHold, so no frame can be added
                        // after the last batch is taken and then be stranded.
                        _open = true;
                        return null;
                    }
                    // The list is handed over and replaced, so the caller iterates it outside the
                    // lock while new frames go to a fresh list.
                    var batch = _held;
                    _held = new List<NinaEvent>();
                    return batch;
                }
            }
        }

        void SetConnected(bool connected)
        {
            if (_connected == connected) return;
            _connected = connected;
            try { _onConnectionChanged(connected); }
            catch (Exception ex) { _log.LogWarning(ex, "NINA connection-state handler threw"); }
        }

        public async ValueTask DisposeAsync()
        {
            if (!_cts.IsCancellationRequested) await _cts.CancelAsync();
            if (_pump is not null)
            {
                // The pump gets five seconds to stop; past that it is left running and the token
                // source is disposed anyway.
                try { await _pump.WaitAsync(TimeSpan.FromSeconds(5)); }
                catch (TimeoutException) { }
                catch (OperationCanceledException) { }
                _pump = null;
            }
            _cts.Dispose();
        }
    }
}
