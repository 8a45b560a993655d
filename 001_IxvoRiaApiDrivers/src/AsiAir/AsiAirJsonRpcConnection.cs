using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.AsiAir;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir;

/// <summary>
/// The shared connection to one ASIAIR controller: newline-delimited JSON-RPC over a persistent
/// TCP socket, a correlation-id map of pending one-shots, and a supervisor loop that reconnects
/// with a stepped backoff until disposed. Unsolicited frames are handed to the event callback
/// and connection-state transitions to the state callback.
/// </summary>
public sealed class AsiAirJsonRpcConnection : IAsyncDisposable
{
    private static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Indexed by the supervisor's failure count and clamped to the last entry: 0 failures waits 1
    /// s, 1 waits 5 s, 2 waits 30 s, and 3 or more wait 60 s.
    /// </summary>
    private static readonly int[] BackoffSeconds = [1, 5, 30, 60];

    private readonly Guid _telescopeId;
    private readonly string _telescopeName;
    private readonly int _port;
    private readonly Func<Guid, JsonElement, CancellationToken, Task>? _onEvent;
    private readonly Func<TelescopeConnectionStateEvent, CancellationToken, Task>? _onStateChange;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();

    // Reassigned per connect. `_connected` starts as an unsettled TCS so calls
    // made before the socket opens park instead of failing.
    private volatile TaskCompletionSource _connected = NewTcs();

    // Backoff wake: settled by ForceReconnect and DisposeAsync.
    private volatile TaskCompletionSource _wake = NewTcs();

    private int _nextRpcId;
    private volatile string _host;
    private volatile NetworkStream? _stream;
    private volatile CancellationTokenSource? _epochCts;
    private string? _firmwareVersion;
    private int _skipBackoffOnce;
    private Task? _runTask;

    public AsiAirJsonRpcConnection(
        Guid telescopeId,
        string telescopeName,
        string host,
        int port,
        ILogger log,
        Func<Guid, JsonElement, CancellationToken, Task>? onEvent = null,
        Func<TelescopeConnectionStateEvent, CancellationToken, Task>? onStateChange = null)
    {
        _telescopeId = telescopeId;
        _telescopeName = telescopeName;
        _host = host;
        _port = port;
        _log = log;
        _onEvent = onEvent;
        _onStateChange = onStateChange;
    }

    public Guid TelescopeId => _telescopeId;

    public string Host => _host;

    public int Port => _port;

    /// <summary>True while a socket is open (between connect and disconnect).</summary>
    public bool IsConnected => _stream is not null;

    /// <summary>Start the supervisor loop. Idempotent.</summary>
    public void Start()
    {
        _runTask ??= Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Re-point the connection at a new controller address. A no-op when the host is blank or
    /// unchanged; a change closes the current socket so the supervisor loop reconnects to the
    /// new address.
    /// </summary>
    public void UpdateHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)
            || string.Equals(_host, host, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _log.LogInformation(
            "AsiAir [{Telescope}:{Port}] host changed {Old} → {New} — reconnecting",
            _telescopeName, _port, _host, host);
        _host = host;
        ForceReconnect();
    }

    /// <summary>
    /// Cancel the epoch scope (kills this epoch's pinger+reader) AND settle the backoff wake so
    /// the supervisor retries without waiting out the delay. Does not cancel <see cref="_cts"/>
    /// — that would end the supervisor.
    /// </summary>
    public void ForceReconnect()
    {
        // The supervisor skips the next backoff delay and resets its attempt counter.
        Interlocked.Exchange(ref _skipBackoffOnce, 1);
        try
        {
            _epochCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The epoch finished between the read and the Cancel — the backoff wake settles
            // anyway, so the supervisor still retries promptly.
        }
        _wake.TrySetResult();
    }

    /// <summary>
    /// Send one JSON-RPC request and await the <c>result</c> of its matching response.
    /// Reconnect-aware: a retryable failure forces a reconnect and the call is retried
    /// up to <paramref name="maxAttempts"/> times.
    /// </summary>
    public async Task<JsonElement> CallAsync(
        string method,
        object? @params = null,
        CancellationToken ct = default,
        int timeoutMs = 20_000,
        int maxAttempts = 4)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                return await CallOnceAsync(method, @params, ct, timeoutMs);
            }
            catch (Exception ex) when (attempt < maxAttempts && IsRetryable(ex, ct))
            {
                _log.LogInformation(
                    "AsiAir '{Method}' attempt {Attempt}/{Max} failed ({Reason}) — forcing reconnect",
                    method, attempt, maxAttempts, ex.Message);
                ForceReconnect();
                // The pause grows with the attempt number, 400 ms then 800 ms then 1200 ms, to
                // give the supervisor time to reconnect before the next try.
                await Task.Delay(400 * attempt, ct);
            }
            attempt++;
        }
    }

    /// <summary>
    /// The unit's <b>CALL SEAM</b> for calls whose result is not needed.
    /// </summary>
    public Task CallVoidAsync(string method, object? @params, CancellationToken ct)
        => CallAsync(method, @params, ct);

    /// <summary>
    /// Cancellation counts as retryable only when it came from the internal timeout or a reconnect,
    /// never from the caller's token.
    /// </summary>
    private static bool IsRetryable(Exception ex, CancellationToken ct) =>
        ex is IOException or SocketException or ObjectDisposedException or TimeoutException ||
        (ex is OperationCanceledException && !ct.IsCancellationRequested);

    private async Task<JsonElement> CallOnceAsync(
        string method,
        object? @params,
        CancellationToken outerCt,
        int timeoutMs)
    {
        // One deadline budget covering both obtaining a connection and awaiting the response.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(outerCt, _cts.Token);
        timeoutCts.CancelAfter(timeoutMs);
        var ct = timeoutCts.Token;

        // The current _connected is captured once; the read loop may swap in a fresh TCS at any
        // time, and waiting on the captured one avoids racing that swap.
        var connectedTcs = _connected;
        if (!connectedTcs.Task.IsCompleted)
        {
            try
            {
                await connectedTcs.Task.WaitAsync(ct);
            }
            catch (OperationCanceledException) when (!outerCt.IsCancellationRequested)
            {
                throw new TimeoutException($"AsiAir '{method}': not connected within {timeoutMs} ms.");
            }
        }

        var id = Interlocked.Increment(ref _nextRpcId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the write so a reply that arrives immediately still
        // finds its entry.
        _pending[id] = tcs;

        try
        {
            var request = @params is null
                ? $"{{\"id\":{id},\"method\":\"{method}\"}}\n"
                : $"{{\"id\":{id},\"method\":\"{method}\",\"params\":{JsonSerializer.Serialize(@params)}}}\n";
            var bytes = Encoding.UTF8.GetBytes(request);

            await _writeLock.WaitAsync(ct);
            try
            {
                // _stream is read under the write lock so it cannot be torn down between the null
                // check and the write from the pinger's side; a null here counts as retryable.
                var stream = _stream ?? throw new IOException($"AsiAir '{method}': connection is down.");
                await stream.WriteAsync(bytes, ct);
            }
            finally
            {
                _writeLock.Release();
            }

            try
            {
                return await tcs.Task.WaitAsync(ct);
            }
            catch (OperationCanceledException) when (!outerCt.IsCancellationRequested)
            {
                throw new TimeoutException($"AsiAir '{method}': no response within {timeoutMs} ms.");
            }
        }
        finally
        {
            // Removal is always attempted so timed-out or failed calls leave no entry behind; a
            // late reply with this id is then ignored by ProcessLineAsync.
            _pending.TryRemove(id, out _);
        }
    }

    // ---- supervisor ----

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        var firstAttempt = true;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // `connecting` is pushed once on start only; later failures land on
                // `disconnected` below.
                if (firstAttempt)
                {
                    await PushStateAsync("connecting", null, null, ct);
                }
                firstAttempt = false;

                await ConnectAndReadAsync(ct);
                // A connection that was established and later dropped starts the backoff over from
                // the shortest delay.
                attempt = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(
                    "AsiAir [{Telescope}:{Port}] disconnected: {Error}",
                    _telescopeName, _port, ex.Message);
                await PushStateAsync("disconnected", ex.Message, null, ct);
                attempt++;
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            // Backoff, but cancellable: ForceReconnect settles the wake TCS to retry now
            // instead of waiting out the delay.
            var wake = _wake = NewTcs();

            // Exchange both reads and clears the flag, so one ForceReconnect skips exactly one
            // backoff even if several calls set it.
            var skip = Interlocked.Exchange(ref _skipBackoffOnce, 0) == 1;
            if (skip)
            {
                attempt = 0;
            }
            else
            {
                var delay = TimeSpan.FromSeconds(BackoffSeconds[Math.Min(attempt, BackoffSeconds.Length - 1)]);
                await Task.WhenAny(Task.Delay(delay, ct), wake.Task);
                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        // Sent with CancellationToken.None because ct is already cancelled here and the final
        // state must still reach the callback.
        await PushStateAsync("disconnected", null, null, CancellationToken.None);
    }

    private async Task ConnectAndReadAsync(CancellationToken ct)
    {
        using var tcp = new TcpClient();
        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        try
        {
            // Keepalive tuning is best effort: platforms without these options throw.
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 30);
            tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch
        {
        }

        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectCts.CancelAfter(ConnectTimeout);
            await tcp.ConnectAsync(_host, _port, connectCts.Token);
        }
        _log.LogInformation(
            "AsiAir [{Telescope}] connected to {Host}:{Port}", _telescopeName, _host, _port);

        // From here on cancellation is epoch-scoped (the linked token dies with this connect).
        using var epochCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Published so ForceReconnect can cancel this epoch's reader and pinger without touching
        // the supervisor token.
        _epochCts = epochCts;

        using var stream = tcp.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
            bufferSize: -1, leaveOpen: true);

        _stream = stream;
        // Settling the TCS releases every call parked in CallOnceAsync while the socket was down.
        _connected.TrySetResult();
        await PushStateAsync("connected", null, _firmwareVersion, ct);

        // Keepalive pinger: an idempotent query every 10 s.
        var pinger = Task.Run(() => RunKeepaliveAsync(epochCts.Token), epochCts.Token);

        Exception? readError = null;
        try
        {
            while (true)
            {
                // A null line means the peer closed the stream; turning it into an IOException
                // sends the epoch down the same teardown path as a socket error.
                var line = await reader.ReadLineAsync(epochCts.Token)
                    ?? throw new IOException("AsiAir closed the connection (EOF)");
                await ProcessLineAsync(line, epochCts.Token);
            }
        }
        catch (Exception ex)
        {
            readError = ex;
        }

        // Mark down and fail pending waiters BEFORE surfacing the error.
        _stream = null;
        _epochCts = null;
        _connected = NewTcs();
        try
        {
            epochCts.Cancel();
        }
        catch
        {
        }

        try
        {
            // The wait is bounded so a pinger stuck in a write cannot hold up the reconnect; after
            // two seconds the epoch is abandoned regardless.
            await pinger.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Either the epoch cancellation or a write failure ends the keepalive loop.
        }

        FaultPending(new IOException("AsiAir connection lost"));

        if (readError is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace and type, so
            // the supervisor logs the real cause and IsRetryable on the caller side still sees
            // IOException or SocketException.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(readError).Throw();
        }
    }

    private async Task ProcessLineAsync(string line, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            // Malformed frames are dropped in place.
            _log.LogDebug("AsiAir [{Telescope}:{Port}]: malformed JSON dropped", _telescopeName, _port);
            return;
        }

        using (doc)
        {
            var root = doc.RootElement;

            // Correlated response: the integer id is the marker; results are valid on code 0.
            if (root.TryGetProperty("id", out var idEl)
                && idEl.ValueKind == JsonValueKind.Number
                && idEl.TryGetInt32(out var id))
            {
                // A reply whose id is not pending, such as a keepalive reply or one whose caller
                // timed out, is dropped here and never reaches the event callback.
                if (_pending.TryRemove(id, out var waiter))
                {
                    if (root.TryGetProperty("code", out var codeEl)
                        && codeEl.TryGetInt32(out var code)
                        && code != 0)
                    {
                        var method = root.TryGetProperty("method", out var methodEl) ? methodEl.GetString() : null;
                        var error = root.TryGetProperty("error", out var errEl) ? errEl.ToString() : $"code {code}";
                        waiter.TrySetException(new InvalidOperationException(
                            $"AsiAir '{method ?? "rpc"}' failed: {error}"));
                    }
                    else
                    {
                        // The result is cloned because the JsonDocument is disposed at the end of
                        // this block; a missing result yields a default element.
                        waiter.TrySetResult(
                            root.TryGetProperty("result", out var resultEl) ? resultEl.Clone() : default);
                    }
                }

                return;
            }

            // Unsolicited frame: greeting version info and other events.
            if (_firmwareVersion is null
                && root.TryGetProperty("Event", out var eventEl)
                && eventEl.ValueKind == JsonValueKind.String
                && string.Equals(eventEl.GetString(), "Version", StringComparison.Ordinal))
            {
                _firmwareVersion = TryExtractFirmwareVersion(root);
                if (_firmwareVersion is not null)
                {
                    _log.LogInformation(
                        "AsiAir [{Telescope}:{Port}] firmware: {Version}",
                        _telescopeName, _port, _firmwareVersion);
                    await PushStateAsync("connected", null, _firmwareVersion, ct);
                }
            }

            if (_onEvent is not null)
            {
                await _onEvent(_telescopeId, root, ct);
            }
        }
    }

    private void FaultPending(Exception ex)
    {
        // Keys is a snapshot, and TryRemove guards against a concurrent reply or timeout removing
        // the same id first.
        foreach (var id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var tcs))
            {
                tcs.TrySetException(ex);
            }
        }
    }

    private async Task RunKeepaliveAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(KeepaliveInterval);
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Keepalive ids share the request counter so they never collide with a pending
                // call; their replies are discarded.
                var id = Interlocked.Increment(ref _nextRpcId);
                var request = Encoding.UTF8.GetBytes($"{{\"id\":{id},\"method\":\"get_app_state\"}}\n");

                await _writeLock.WaitAsync(ct);
                try
                {
                    // Read under the lock: the read loop clears _stream on disconnect.
                    var stream = _stream;
                    if (stream is null)
                    {
                        return;
                    }

                    await stream.WriteAsync(request, ct);
                }
                finally
                {
                    _writeLock.Release();
                }

                // A dead socket surfaces via the read loop (IOException) and tears the epoch down.
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "AsiAir [{Telescope}:{Port}] keepalive failed; read loop will detect",
                _telescopeName, _port);
        }
    }

    private static string? TryExtractFirmwareVersion(JsonElement versionEvent)
    {
        try
        {
            return JsonSerializer.Deserialize<AsiAirVersionEvent>(versionEvent)?.FirmwareVerString;
        }
        catch
        {
            return null;
        }
    }

    private async Task PushStateAsync(string state, string? error, string? firmware, CancellationToken ct)
    {
        if (_onStateChange is null)
        {
            return;
        }

        try
        {
            await _onStateChange(new TelescopeConnectionStateEvent(_telescopeId, state, firmware, error), ct);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "AsiAir [{Telescope}:{Port}] state push failed", _telescopeName, _port);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            _cts.Cancel();
        }
        catch
        {
        }

        _wake.TrySetResult();

        if (_runTask is not null)
        {
            try
            {
                await _runTask.WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch
            {
            }
        }

        // Faulted after the supervisor has stopped, so any call still waiting fails with
        // ObjectDisposedException rather than hanging.
        FaultPending(new ObjectDisposedException(nameof(AsiAirJsonRpcConnection)));
        _cts.Dispose();
    }

    // Every fresh TCS is RunContinuationsAsynchronously.
    private static TaskCompletionSource NewTcs() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
