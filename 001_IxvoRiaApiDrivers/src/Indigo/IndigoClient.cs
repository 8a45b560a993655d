using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// A line-oriented JSON conversation with a real INDIGO server. INDIGO is not an RPC system: both
/// sides push property definitions and value updates at each other, and a "command" is nothing more
/// than writing a <c>set</c> vector with the desired targets. Completion is inferred afterwards, from
/// the vector's own state reaching Ok or Alert.
///
/// The wire format is one JSON object per line, protocol version 512, UTF-8.
/// </summary>
public sealed class IndigoClient : IAsyncDisposable
{
    public const int DefaultPort = 7624;
    private const int ProtocolVersion = 512;

    public static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(15);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _host;
    private readonly int _port;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<(string Device, string Name), IndigoPropertyVector> _cache = new();

    // Keyed by an id rather than compared for reference equality: two callers waiting for
    // the same (device, property) would otherwise both try to remove "the dict's entry for
    // that tuple", whichever of them finished first, resurrecting a watcher the other had
    // already torn down. Guid.NewGuid() is unique per registration by construction.
    private readonly ConcurrentDictionary<Guid, Watcher> _watchers = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private volatile TcpClient? _socket;
    private volatile bool _connected;
    private Task? _pump;
    private int _disposed;
    private long _lastPropertyTicks = Environment.TickCount64;

    public IndigoClient(string host, int port, ILogger log)
    {
        _host = host;
        // A zero or negative port falls back to 7624.
        _port = port > 0 ? port : DefaultPort;
        _log = log;
    }

    public bool IsConnected => _connected;

    /// <summary>Raised whenever the link to the server goes up or down.</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>Raised for every property definition and value update the server sends.</summary>
    public event Action<IndigoPropertyVector>? PropertyChanged;

    public void Start()
    {
        // Only the first call starts the pump. Later calls reuse it.
        _pump ??= Task.Run(() => PumpAsync(_cts.Token));
    }

    /// <summary>
    /// Resolves once the link to the server is up, or returns false when the timeout elapses first.
    /// </summary>
    public async Task<bool> WaitUntilReadyAsync(TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!_connected && DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(100, ct);
        }
        return _connected;
    }

    public IReadOnlyList<string> Devices =>
        [.. _cache.Keys.Select(k => k.Device).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];

    public IndigoPropertyVector? Get(string device, string property)
        => _cache.GetValueOrDefault((device, property));

    public IReadOnlyList<IndigoPropertyVector> PropertiesOf(string device) =>
        [.. _cache.Where(kv => string.Equals(kv.Key.Device, device, StringComparison.Ordinal))
                  .Select(kv => kv.Value)];

    /// <summary>
    /// Waits for the INDIGO stream to go quiet: <paramref name="quietPeriod"/> elapses without any
    /// new def/set property arriving from the server. Used to let the def-for-every-property burst
    /// from a freshly connected device driver finish before asking which values a vector accepts.
    /// </summary>
    public async Task<bool> WaitForQuietAsync(TimeSpan quietPeriod, TimeSpan timeout,
                                              CancellationToken ct = default)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        // Interlocked.Read, not a bare long load: a 64-bit tick count isn't atomic on 32-bit
        // platforms, and the write side (Handle's Interlocked.Exchange) already treats it this way.
        while (Environment.TickCount64 < deadline)
        {
            // With a 500 ms quiet period, returns true once 500 ms have passed since the last
            // stored property, checking every 25 ms until the deadline.
            if (Environment.TickCount64 - Interlocked.Read(ref _lastPropertyTicks) >= (long)quietPeriod.TotalMilliseconds)
                return true;
            await Task.Delay(25, ct);
        }
        return false;
    }

    /// <summary>
    /// Writes a <c>set</c> vector and waits for the server to report it Ok or Alert. Registers the
    /// completion watcher before sending, so a fast device cannot finish between the write and the
    /// subscription.
    /// </summary>
    public async Task<IndigoPropertyVector> SetAsync(
        string device,
        string property,
        IReadOnlyDictionary<string, object?> items,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Registered before the send so a terminal update that arrives straight after the write
        // still completes this watch.
        using var watch = Watch(v =>
            string.Equals(v.Device, device, StringComparison.Ordinal)
            && string.Equals(v.Name, property, StringComparison.Ordinal)
            && v.IsTerminal);

        await SendAsync(NewVectorMessage(device, property, items), ct);

        IndigoPropertyVector vector;
        try
        {
            vector = await watch.WaitAsync(timeout ?? DefaultCommandTimeout, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException(
                $"The INDIGO server did not report '{property}' on '{device}' as finished. " +
                $"It is {Describe(Get(device, property))}. The device may be busy, or it may not have " +
                "accepted the change at all.");
        }

        // Alert counts as a finished state, so it completes the watch and is turned into an
        // exception here. The device message is used when one is present.
        if (vector.State == IndigoState.Alert)
        {
            throw new IndigoException(device, property,
                string.IsNullOrWhiteSpace(vector.Message)
                    ? $"The INDIGO server refused '{property}' on '{device}'."
                    : vector.Message);
        }
        return vector;
    }

    /// <summary>Writes a <c>set</c> vector without waiting for it to settle.</summary>
    public Task SendChangeAsync(string device, string property,
                                IReadOnlyDictionary<string, object?> items,
                                CancellationToken ct = default)
        => SendAsync(NewVectorMessage(device, property, items), ct);

    /// <summary>
    /// Connects a device — drivers and virtual devices are disconnected until asked otherwise — and
    /// waits for the property that only exists once its driver is up.
    /// </summary>
    public async Task ConnectDeviceAsync(string device, string expectedProperty,
                                         TimeSpan? timeout = null,
                                         CancellationToken ct = default)
    {
        var budget = timeout ?? TimeSpan.FromSeconds(30);

        // Already published means the driver is up, so no CONNECTION change is sent.
        if (Get(device, expectedProperty) is not null)
            return;

        // Registered before CONNECTION is set, because the expected property can be defined while
        // SetAsync is still waiting.
        using var appeared = Watch(v => string.Equals(v.Device, device, StringComparison.Ordinal)
                                        && string.Equals(v.Name, expectedProperty, StringComparison.Ordinal));

        await SetAsync(device, "CONNECTION", new Dictionary<string, object?> { ["CONNECTED"] = true },
                       budget, ct);

        // The property may have arrived during SetAsync and matched the watch already. The cache
        // check covers that without waiting.
        if (Get(device, expectedProperty) is not null)
            return;

        try
        {
            await appeared.WaitAsync(budget, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException(
                $"'{device}' connected, but never published '{expectedProperty}'. Either it is a " +
                "different kind of device than expected, or its driver failed to start.");
        }
    }

    /// <summary>
    /// Registers interest in a property vector, and resolves on the next matching update.
    /// The subscription is released automatically when the returned task completes or when the
    /// returned disposable is disposed.
    /// </summary>
    public IndigoWatch Watch(Func<IndigoPropertyVector, bool> predicate)
    {
        var watcher = new Watcher(predicate);
        _watchers[watcher.Id] = watcher;
        return new IndigoWatch(watcher, () => _watchers.TryRemove(watcher.Id, out _));
    }

    /// <summary>
    /// Waits for a vector to arrive or already satisfy <paramref name="predicate"/>.
    /// Throws <see cref="TimeoutException"/> if neither happens within the timeout.
    /// </summary>
    public async Task<IndigoPropertyVector> WaitForAsync(
        string device,
        string property,
        Func<IndigoPropertyVector, bool> predicate,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The watch is registered before the cache is read, so an update landing between the two
        // is not lost.
        using var watch = Watch(v =>
            string.Equals(v.Device, device, StringComparison.Ordinal)
            && string.Equals(v.Name, property, StringComparison.Ordinal)
            && predicate(v));

        var existing = Get(device, property);
        if (existing is not null && predicate(existing))
            return existing;

        return await watch.WaitAsync(timeout, ct);
    }

    /// <summary>
    /// Asks the server to deliver a BLOB property's bytes by URL rather than over the INDIGO
    /// channel.
    /// </summary>
    public Task EnableBlobsAsync(string device, string property, CancellationToken ct = default)
        => SendAsync(
            $"{{ \"enableBLOB\": {{ \"device\": {Quote(device)}, \"name\": {Quote(property)}, \"value\": \"URL\" }} }}",
            ct);

    /// <summary>
    /// Fetches a BLOB by the URL found in its vector item. A URL that is not absolute refers to the
    /// same server, so it is resolved against it.
    /// </summary>
    public async Task DownloadBlobAsync(string pathOrUrl, Stream destination, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pathOrUrl);
        ArgumentNullException.ThrowIfNull(destination);

        var url = pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? pathOrUrl
            : $"http://{_host}:{_port}{(pathOrUrl.StartsWith('/') ? "" : "/")}{pathOrUrl}";

        // Reads headers only, then streams the body into destination, so large images are never
        // buffered whole.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await response.Content.CopyToAsync(destination, ct);
    }

    private async Task PumpAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var socket = new TcpClient();
                await socket.ConnectAsync(_host, _port, ct);
                // SendAsync reads _socket, so it must be set before getProperties is written.
                _socket = socket;

                await SendAsync(
                    $"{{ \"getProperties\": {{ \"version\": {ProtocolVersion}, \"client\": \"IxvoRia\" }} }}",
                    ct);

                // Reported as connected only after the getProperties request has been sent
                // successfully.
                SetConnected(true);
                await ReadLoopAsync(socket, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                _log.LogDebug(e, "INDIGO {Host}:{Port} not reachable", _host, _port);
            }
            finally
            {
                _socket = null;
                SetConnected(false);
                // The cache is cleared on every disconnect. After a reconnect, the server's new
                // def messages rebuild it.
                _cache.Clear();
            }

            // A server that is merely absent is not exceptional: wait before trying again.
            try { await Task.Delay(ReconnectDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReadLoopAsync(TcpClient socket, CancellationToken ct)
    {
        var stream = socket.GetStream();
        var buffer = new byte[64 * 1024];
        var pending = new StringBuilder();

        while (!ct.IsCancellationRequested)
        {
            var read = await stream.ReadAsync(buffer, ct);
            // A zero-length read means the server closed the link. The pump then reconnects.
            if (read <= 0) return; // server closed

            pending.Append(Encoding.UTF8.GetString(buffer, 0, read));

            foreach (var message in Drain(pending))
                Handle(message);
        }
    }

    /// <summary>
    /// INDIGO frames are JSON objects, but a single socket read can carry half of one or several
    /// whole ones. Framing lives here, not in the callers, so partial reads are never handed to
    /// the parser.
    /// </summary>
    private static IEnumerable<string> Drain(StringBuilder pending)
    {
        // Braces are counted only outside string literals, so a brace inside a quoted value never
        // closes a frame. For the input {"a":"}"}{"b" this yields {"a":"}"} and leaves {"b" for
        // the next read.
        var text = pending.ToString();
        var consumed = 0;
        var depth = 0;
        var start = -1;
        var inString = false;
        var escaped = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (inString)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                case '"': inString = true; break;
                case '{': if (depth++ == 0) start = i; break;
                case '}':
                    // The depth check drops a stray closing brace instead of letting depth go
                    // negative and misframing every later object.
                    if (depth > 0 && --depth == 0 && start >= 0)
                    {
                        yield return text[start..(i + 1)];
                        consumed = i + 1;
                        start = -1;
                    }
                    break;
            }
        }

        // Only text up to the end of the last complete object is removed, so a trailing partial
        // object stays buffered. Any text between objects before that point is discarded.
        pending.Remove(0, consumed);
    }

    private void Handle(string message)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(message);
        }
        catch (JsonException)
        {
            _log.LogDebug("INDIGO sent something unparseable ({Length} chars); ignored", message.Length);
            return;
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object) return;

            // The first property of the root object is the message tag, such as "defSwitchVector"
            // or "deleteProperty".
            var tag = document.RootElement.EnumerateObject().FirstOrDefault();
            switch (tag.Name)
            {
                case "deleteProperty": Delete(tag.Value); return;
                case var name when !name.StartsWith("def", StringComparison.Ordinal)
                                   && !name.StartsWith("set", StringComparison.Ordinal): return;
            }

            var incoming = TryReadVector(tag.Name, tag.Value);
            if (incoming is null) return;

            // A set vector names no type and carries only the items it is updating.
            var vector = tag.Name.StartsWith("def", StringComparison.Ordinal)
                ? incoming
                : Merge(_cache.GetValueOrDefault((incoming.Device, incoming.Name)), incoming);

            // Cache is written before watchers are notified, so a predicate that calls Get sees
            // this same vector.
            _cache[(vector.Device, vector.Name)] = vector;
            // Every stored def or set restarts the quiet period measured by WaitForQuietAsync.
            Interlocked.Exchange(ref _lastPropertyTicks, Environment.TickCount64);
            Notify(vector);
        }
    }

    /// <summary>
    /// <c>def</c> carries limits but no value, because a freshly announced property has not been
    /// given one yet. <c>set</c> carries the value but sends limits only when they change, usually
    /// never. Merging keeps whichever half this particular message omitted.
    /// </summary>
    private static double? Bound(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;

    private static IndigoPropertyVector Merge(IndigoPropertyVector? existing, IndigoPropertyVector update)
    {
        // With no cached definition, the update is stored as it stands, including the type parsed
        // from its own tag.
        if (existing is null) return update;

        var items = new Dictionary<string, IndigoItem>(existing.Items, StringComparer.Ordinal);
        foreach (var (name, incoming) in update.Items)
        {
            var known = items.GetValueOrDefault(name);
            items[name] = incoming with
            {
                Min = incoming.Min ?? known?.Min,
                Max = incoming.Max ?? known?.Max,
            };
        }
        // Type always comes from the cached definition. Permission and each item's Min/Max fall
        // back to the cached values when this update omits them. Cached items the update leaves
        // out are kept unchanged.
        return update with { Type = existing.Type, Permission = update.Permission ?? existing.Permission, Items = items };
    }

    private void Delete(JsonElement body)
    {
        var device = body.TryGetProperty("device", out var d) ? d.GetString() : null;
        if (device is null) return;

        var name = body.TryGetProperty("name", out var n) ? n.GetString() : null;
        // Without a name, every cached property of the device is removed. A message without a
        // device is ignored.
        if (name is null)
        {
            foreach (var key in _cache.Keys.Where(k => string.Equals(k.Device, device, StringComparison.Ordinal)))
                _cache.TryRemove(key, out _);
        }
        else
        {
            _cache.TryRemove((device, name), out _);
        }
    }

    private static IndigoPropertyVector? TryReadVector(string kind, JsonElement body)
    {
        var device = body.TryGetProperty("device", out var d) ? d.GetString() : null;
        var name = body.TryGetProperty("name", out var n) ? n.GetString() : null;
        if (device is null || name is null) return null;

        // Strips the three-letter def/set prefix and the "Vector" suffix, so "defNumberVector"
        // gives "Number". Unknown middles are read as Text.
        var type = kind[3..^6] switch
        {
            "Text" => IndigoPropertyType.Text,
            "Number" => IndigoPropertyType.Number,
            "Switch" => IndigoPropertyType.Switch,
            "Light" => IndigoPropertyType.Light,
            "BLOB" => IndigoPropertyType.Blob,
            _ => IndigoPropertyType.Text
        };

        var items = new Dictionary<string, IndigoItem>(StringComparer.Ordinal);
        if (body.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in itemsElement.EnumerateArray())
            {
                if (item.TryGetProperty("name", out var itemName) is false || itemName.GetString() is not { } itemNameValue) continue;

                items[itemNameValue] = new IndigoItem(
                    itemNameValue,
                    item.TryGetProperty("value", out var v) ? v.Clone() : default,
                    item.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetDouble() : null,
                    Bound(item, "min"),
                    Bound(item, "max"));
            }
        }

        return new IndigoPropertyVector(
            device,
            name,
            type,
            ParseState(body.TryGetProperty("state", out var s) ? s.GetString() : null),
            body.TryGetProperty("perm", out var p) ? p.GetString() : null,
            body.TryGetProperty("message", out var m) ? m.GetString() : null,
            items);
    }

    private static IndigoState ParseState(string? state) => state switch
    {
        "Ok" => IndigoState.Ok,
        "Busy" => IndigoState.Busy,
        "Alert" => IndigoState.Alert,
        _ => IndigoState.Idle,
    };

    private void Notify(IndigoPropertyVector vector)
    {
        foreach (var watcher in _watchers.Values)
        {
            // A watcher completes once and is removed immediately, so later updates never reach
            // it.
            if (watcher.TrySatisfy(vector))
                _watchers.TryRemove(watcher.Id, out _);
        }

        // A throwing subscriber is logged, so it cannot stop the read loop.
        try { PropertyChanged?.Invoke(vector); }
        catch (Exception e) { _log.LogWarning(e, "An INDIGO property subscriber threw for {Device}.{Property}", vector.Device, vector.Name); }
    }

    private static string NewVectorMessage(string device, string property, IReadOnlyDictionary<string, object?> items)
    {
        // A dictionary of bools becomes a Switch vector, all strings become Text, and anything
        // else becomes Number. An empty dictionary counts as all bools and becomes Switch.
        var kind = items.Values.All(v => v is bool) ? "Switch" :
                   items.Values.All(v => v is string) ? "Text" : "Number";

        var rendered = string.Join(", ", items.Select(kv =>
            $"{{ \"name\": {Quote(kv.Key)}, \"value\": {Literal(kv.Value)} }}"));

        return $"{{ \"new{kind}Vector\": {{ \"device\": {Quote(device)}, \"name\": {Quote(property)}, \"items\": [{rendered}] }} }}";
    }

    private async Task SendAsync(string message, CancellationToken ct)
    {
        var socket = _socket
            ?? throw new IndigoException("", "", $"Not connected to the INDIGO server at {_host}:{_port}.");

        var bytes = Encoding.UTF8.GetBytes(message + "\n");
        await _sendLock.WaitAsync(ct);
        try { await socket.GetStream().WriteAsync(bytes, ct); }
        finally { _sendLock.Release(); }
    }

    private static string Literal(object? value) => value switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        string s => Quote(s),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "null"
    };

    /// <summary>
    /// Serialising the string produces a quoted JSON literal with escapes, so device and item names
    /// cannot break the hand-built message.
    /// </summary>
    private static string Quote(string value) => JsonSerializer.Serialize(value, Json);

    private static string Describe(IndigoPropertyVector? vector)
        => vector is null ? "not published at all" : $"still {vector.State}";

    private void SetConnected(bool connected)
    {
        // Repeated calls with an unchanged state raise no event.
        if (_connected == connected) return;
        _connected = connected;
        try { ConnectionChanged?.Invoke(connected); }
        catch (Exception e) { _log.LogWarning(e, "An INDIGO connection subscriber threw"); }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes. Later calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        await _cts.CancelAsync();
        // Closing the socket unblocks a pending read, in addition to the cancellation.
        _socket?.Close();

        if (_pump is not null)
        {
            // Waits at most three seconds for the pump to finish.
            try { await _pump.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch { /* reconnect loop unwinds on cancellation */ }
        }

        _http.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// One pending predicate awaiting a matching update from the server.
    /// Internal so that callers use <see cref="IndigoWatch"/> (and its cleanup guarantee)
    /// rather than holding on to the raw task completion source.
    /// </summary>
    internal sealed class Watcher
    {
        private readonly Func<IndigoPropertyVector, bool> _predicate;
        private readonly TaskCompletionSource<IndigoPropertyVector> _completion;

        public Watcher(Func<IndigoPropertyVector, bool> predicate)
        {
            _predicate = predicate;
            // Continuations run off the read loop, so awaiting code cannot stall message handling.
            _completion = new TaskCompletionSource<IndigoPropertyVector>(TaskCreationOptions.RunContinuationsAsynchronously);
            Id = Guid.NewGuid();
        }

        public Guid Id { get; }

        public Task<IndigoPropertyVector> Task => _completion.Task;

        public bool TrySatisfy(IndigoPropertyVector vector)
        {
            bool match;
            // A predicate that throws is treated as no match and leaves the watcher pending.
            try { match = _predicate(vector); }
            catch { return false; }
            return match && _completion.TrySetResult(vector);
        }
    }
}
