using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Drives NINA's Three Point Polar Alignment over the Advanced API plugin's WebSocket channel
/// (ws://host:port/v2/tppa): a procedure still running is stopped first, a new one is started,
/// its progress is reported, and the error it measures is returned in arcminutes. The procedure
/// is stopped again whichever way the measurement ends.
/// </summary>
internal sealed class NinaPolarAlignment
{
    private readonly string host;
    private readonly int port;
    private readonly ILogger log;

    /// <summary>The channel's start action.</summary>
    private const string StartAction = "start-alignment";

    /// <summary>The channel's stop action.</summary>
    private const string StopAction = "stop-alignment";

    /// <summary>The stop's own acknowledgement.</summary>
    private const string StoppedReply = "stopped procedure";

    public NinaPolarAlignment(string host, int port, ILogger log)
    {
        this.host = host;
        this.port = port;
        this.log = log;

        ConnectTimeout = TimeSpan.FromSeconds(10);
        StartTimeout = TimeSpan.FromMinutes(2);
        MeasureTimeout = TimeSpan.FromMinutes(10);
        RestartPause = TimeSpan.FromSeconds(2);
        StopTimeout = TimeSpan.FromSeconds(5);
        StopSettle = TimeSpan.FromSeconds(2);
    }

    /// <summary>How long the socket may take to open before the attempt is given up on.</summary>
    internal TimeSpan ConnectTimeout { get; init; }

    /// <summary>
    /// How long the plugin may take, from the start being sent, to report its first status.
    /// A start the plugin refuses stays silent, so this is how such a refusal is noticed.
    /// </summary>
    internal TimeSpan StartTimeout { get; init; }

    /// <summary>How long a measuring run may take, from the start being sent, to report the error.</summary>
    internal TimeSpan MeasureTimeout { get; init; }

    /// <summary>The pause between stopping a procedure left running and starting a new one.</summary>
    internal TimeSpan RestartPause { get; init; }

    /// <summary>How long the stop's own round trip (connecting, sending, acknowledgement) may take.</summary>
    internal TimeSpan StopTimeout { get; init; }

    /// <summary>How long NINA is given to act on a stop before the caller goes on.</summary>
    internal TimeSpan StopSettle { get; init; }

    /// <summary>
    /// Stops any procedure still running, starts a new one and waits for the error it measures.
    /// The procedure is stopped again afterwards, whether the measurement succeeded or not.
    /// </summary>
    public async Task<PolarAlignmentMeasurement> MeasureAsync(IProgress<string>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        using var socket = await ConnectAsync(ct);
        using var pumpStop = new CancellationTokenSource();

        var frames = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });

        // The pump starts before anything is sent, so replies to the first stop are already
        // queued. PumpAsync never throws; it only completes the writer.
        var pumping = PumpAsync(socket, frames.Writer, pumpStop.Token);

        try
        {
            // A procedure left running would refuse the start in silence, so it is stopped
            // first, and whatever it said before the start goes out is dropped.
            await SendAsync(socket, StopAction, ct);
            await Task.Delay(RestartPause, ct);
            // Frames from the procedure that was stopped are dropped here. A late status or error
            // from it cannot then pass for the new run's reply.
            Drain(frames.Reader);

            await SendAsync(socket, new
            {
                Action = StartAction,
                AutoReplyToDialogs = false,
                MoveLeft = false
            }, ct);

            log.LogInformation("NINA polar alignment started on {Host}:{Port}", host, port);
            return await AwaitErrorAsync(frames.Reader, progress, ct);
        }
        finally
        {
            // StopAsync catches and logs its own failures, so the stop always runs here.
            // Cancellation or a failed measurement cannot skip it, and nothing it throws replaces
            // the exception already in flight.
            await StopAsync(socket, frames.Reader);

            // The pump is stopped and the socket aborted only after the stop. The stop needs the
            // pump to deliver its acknowledgement.
            pumpStop.Cancel();
            socket.Abort();

            // By now the pump has recorded its ending fault in the channel. Awaiting it here makes
            // sure it has finished before the socket is disposed.
            try { await pumping; } catch (Exception) { }
        }
    }

    /// <summary>
    /// Waits for the plugin's first status and then for the error itself, each on its own budget,
    /// reporting every new status on the way.
    /// </summary>
    private async Task<PolarAlignmentMeasurement> AwaitErrorAsync(ChannelReader<string> frames, IProgress<string>? progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var alive = false;
        string? lastStatus = null;

        for (; ; )
        {
            var elapsed = DateTime.UtcNow - started;

            // Until the plugin has answered, only the start's budget applies; once it has,
            // the whole of the measurement's.
            var left = (alive ? MeasureTimeout : Min(StartTimeout, MeasureTimeout)) - elapsed;
            if (left <= TimeSpan.Zero)
                throw new InvalidOperationException(alive ? NoReading(lastStatus) : NotStarted());

            string raw;
            using (var received = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                received.CancelAfter(left);

                try
                {
                    raw = await frames.ReadAsync(received.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    continue;
                }
                catch (ChannelClosedException e)
                {
                    throw new InvalidOperationException(
                        $"The connection to NINA's polar alignment on {host}:{port} was lost before " +
                        "it reported an error, so the polar alignment was not measured." +
                        (lastStatus is null ? "" : $" Its last status was \"{lastStatus}\"."),
                        e.InnerException ?? e);
                }
            }

            switch (Parse(raw))
            {
                case NinaTppaFrame.Progress { Status: var status }:
                    alive = true;
                    // Any status, even an empty or repeated one, shows the plugin is alive. Only a
                    // new, non-empty status is passed on to the caller.
                    if (status.Length == 0 || status == lastStatus) break;
                    lastStatus = status;
                    progress?.Report(status);
                    break;

                // An error frame whose total is not finite is skipped, and the wait goes on. The
                // azimuth and altitude may still be null, so one of them can be missing without
                // the measurement being lost.
                case NinaTppaFrame.Error error when double.IsFinite(error.TotalDegrees):
                {
                    // NINA reports degrees; the measurement is kept in arcminutes.
                    var measurement = new PolarAlignmentMeasurement(
                        Math.Abs(error.TotalDegrees) * 60,
                        double.IsFinite(error.AzimuthDegrees) ? error.AzimuthDegrees * 60 : null,
                        double.IsFinite(error.AltitudeDegrees) ? error.AltitudeDegrees * 60 : null);

                    log.LogInformation("NINA polar alignment on {Host}:{Port} measured a total error of {Total:F2}′",
                        host, port, measurement.TotalErrorArcminutes);
                    return measurement;
                }

                case NinaTppaFrame.Failed { Reason: var reason }:
                    throw new InvalidOperationException($"NINA's polar alignment reported a failure: {reason}");
            }
        }
    }

    private string NotStarted() =>
        $"NINA accepted the request, but its Three Point Polar Alignment did not start " +
        $"within {StartTimeout.TotalSeconds:F0} seconds. The plugin refuses without saying so when " +
        "the camera is not connected or is busy, when the mount is not connected or is parked, and when " +
        "no site latitude and longitude are set in NINA; a plugin older than 2.2.4.1 also reports nothing. " +
        "Check those in NINA and press Ready again.";

    private string NoReading(string? lastStatus) =>
        $"NINA's Three Point Polar Alignment did not report an error within {MeasureTimeout.TotalMinutes:F0} minutes, " +
        "so the polar alignment was not measured." +
        (lastStatus is null ? "" : $" Its last status was \"{lastStatus}\".") +
        " It retries a failed exposure or plate solve for ever: check that the cover is open, the sky " +
        "is clear and NINA's plate solver works at this position, then press Ready again.";

    /// <summary>
    /// Stops the procedure: on the measuring socket while it is still open, waiting for the
    /// acknowledgement there, and otherwise on a second connection. NINA is then given
    /// <see cref="StopSettle"/> to act on it. A stop that cannot be delivered is logged.
    /// </summary>
    private async Task StopAsync(ClientWebSocket socket, ChannelReader<string> frames)
    {
        // One deadline covers the connect, the send and the acknowledgement together. It is not
        // linked to the caller's token, so the stop still runs after the caller has cancelled.
        using var deadline = new CancellationTokenSource(StopTimeout);
        ClientWebSocket? second = null;

        try
        {
            // If the measuring socket has closed, a fresh connection carries the stop. That
            // connection sends no wait for an acknowledgement, since nothing is reading it.
            if (socket.State == WebSocketState.Open)
            {
                await SendAsync(socket, StopAction, deadline.Token);

                if (!await AcknowledgedAsync(frames, deadline.Token))
                    log.LogWarning("NINA polar alignment on {Host}:{Port} did not acknowledge the stop", host, port);
            }
            else
            {
                second = await ConnectAsync(deadline.Token);
                await SendAsync(second, StopAction, deadline.Token);
                await second.CloseAsync(WebSocketCloseStatus.NormalClosure, null, deadline.Token);
            }

            // The settle pause ignores every token, so NINA always gets StopSettle before the
            // caller goes on.
            await Task.Delay(StopSettle, CancellationToken.None);
        }
        catch (Exception e)
        {
            log.LogWarning(e, "NINA polar alignment on {Host}:{Port} may still be running: the stop could not be delivered",
                host, port);
        }
        finally
        {
            second?.Abort();
            second?.Dispose();
        }
    }

    /// <summary>Reads frames until the stop's acknowledgement arrives or the deadline passes.</summary>
    private static async Task<bool> AcknowledgedAsync(ChannelReader<string> frames, CancellationToken deadline)
    {
        try
        {
            while (await frames.WaitToReadAsync(deadline))
            {
                while (frames.TryRead(out var frame))
                {
                    // Only this exact text counts as the acknowledgement. Other frames, a late
                    // status among them, are read and dropped.
                    if (Parse(frame) is NinaTppaFrame.Acknowledged { Text: StoppedReply })
                        return true;
                }
            }
        }
        catch (Exception) { }

        return false;
    }

    /// <summary>Opens NINA's polar alignment channel within <see cref="ConnectTimeout"/>.</summary>
    private async Task<ClientWebSocket> ConnectAsync(CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(ConnectTimeout);

        try
        {
            await socket.ConnectAsync(new Uri($"ws://{host}:{port}/v2/tppa"), deadline.Token);
            return socket;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            socket.Dispose();
            throw new InvalidOperationException(
                $"NINA's polar alignment channel on {host}:{port} did not answer within " +
                $"{ConnectTimeout.TotalSeconds:F0} seconds.", new TimeoutException($"No answer from {host}:{port}."));
        }
        catch (WebSocketException e)
        {
            socket.Dispose();
            throw new InvalidOperationException(
                $"IxvoRia could not open NINA's polar alignment channel on {host}:{port}: {e.Message} " +
                $"It needs the Advanced API plugin 2.2.10.0 or newer.", e);
        }
        catch (Exception)
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pumps the channel's text messages into <paramref name="frames"/> until the socket closes,
    /// then completes the writer, with the fault that ended it if there was one.
    /// </summary>
    private static async Task PumpAsync(ClientWebSocket socket, ChannelWriter<string> frames, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        Exception? ended = null;

        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (part.MessageType == WebSocketMessageType.Close) break;

                // Binary messages are skipped, and any fragments of them are never added to the
                // text being built.
                if (part.MessageType != WebSocketMessageType.Text) continue;

                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;

                // The pump is the only writer, and the channel is unbounded, so TryWrite always
                // succeeds while the channel is open. Each frame holds exactly the bytes of one
                // whole text message.
                frames.TryWrite(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception e)
        {
            ended = e;
        }
        finally
        {
            frames.TryComplete(ended);
        }
    }

    private static Task SendAsync(ClientWebSocket socket, string action, CancellationToken ct) =>
        SendAsync(socket, new { Action = action }, ct);

    private static Task SendAsync(ClientWebSocket socket, object payload, CancellationToken ct) =>
        socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(payload)),
            WebSocketMessageType.Text, endOfMessage: true, ct);

    /// <summary>Drops what has arrived unread.</summary>
    private static void Drain(ChannelReader<string> frames)
    {
        while (frames.TryRead(out _)) { }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a <= b ? a : b;

    internal static NinaTppaFrame? Parse(string text)
    {
        JsonDocument document;

        try
        {
            // Text that is not valid JSON, or whose root is not an object, gives null. The wait
            // loop then skips it.
            document = JsonDocument.Parse(WithoutNonFiniteLiterals(text));
        }
        catch (JsonException)
        {
            return null;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            return Parse(root);
        }
    }

    private static NinaTppaFrame? Parse(JsonElement root)
    {
        // An explicit Success of false wins over any Response the same frame also carries. A
        // missing or blank Error becomes a fixed reason.
        if (root.TryGetProperty("Success", out var success) && success.ValueKind == JsonValueKind.False)
            return new NinaTppaFrame.Failed(root.TryGetProperty("Error", out var error)
                        && error.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(error.GetString())
                ? error.GetString()!
                : "NINA gave no reason.");

        if (!root.TryGetProperty("Response", out var response)) return null;

        if (response.ValueKind == JsonValueKind.String)
            return new NinaTppaFrame.Acknowledged(response.GetString() ?? "");

        if (response.ValueKind != JsonValueKind.Object) return null;

        // A frame with TotalError is an error frame even if it also has a Status. A missing or
        // unreadable value becomes NaN.
        if (response.TryGetProperty("TotalError", out var total))
            return new NinaTppaFrame.Error(Number(response, "AzimuthError"), Number(response, "AltitudeError"), Number(total));

        if (response.TryGetProperty("Status", out var status))
            return new NinaTppaFrame.Progress(status.ValueKind == JsonValueKind.String
                ? status.GetString()?.Trim() ?? "" : "");

        return null;
    }

    /// <summary>
    /// The non-finite number tokens a reply may carry, which a strict JSON reader refuses.
    /// "-Infinity" is tried before "Infinity" so that the sign goes with it.
    /// </summary>
    private static readonly string[] NonFiniteTokens = ["NaN", "-Infinity", "Infinity"];

    /// <summary>
    /// Rewrites the NaN, Infinity and -Infinity tokens outside strings as null, so that a reply
    /// carrying them can still be read; text inside strings, escapes included, is left as it is.
    /// </summary>
    internal static string WithoutNonFiniteLiterals(string text)
    {
        static bool Starts(string s, int index, string literal) =>
            string.CompareOrdinal(s, index, literal, 0, literal.Length) == 0;

        StringBuilder? typed = null;
        var inString = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (inString)
            {
                // An escaped character, such as \" or \\, is copied with its backslash and
                // skipped, so an escaped quote never ends the string. For example, "a\"NaN" stays
                // a single string and its NaN is kept.
                if (c == '\\' && i + 1 < text.Length)
                {
                    typed?.Append(c).Append(text[i + 1]);
                    i++;
                    continue;
                }
                if (c == '"') inString = false;
                typed?.Append(c);
                continue;
            }

            if (c == '"')
            {
                inString = true;
                typed?.Append(c);
                continue;
            }

            // The tokens are matched anywhere outside a string, not only where a whole value
            // stands. "-Infinity" comes before "Infinity" in the list, so that "-Infinity" becomes
            // null rather than "-null".
            var token = NonFiniteTokens.FirstOrDefault(literal => Starts(text, i, literal));
            if (token == null)
            {
                typed?.Append(c);
                continue;
            }

            // The copy starts only at the first non-finite token: the text before it, which held
            // none, is copied once, and every later character is appended as it is read. Text with
            // no such token is returned as it is, with no copy made.
            typed ??= new StringBuilder(text, 0, i, text.Length);
            typed.Append("null");
            // The loop adds one more, so i lands just past the token. For "NaN", i moves on by 3
            // in all.
            i += token.Length - 1;
        }

        return typed?.ToString() ?? text;
    }

    private static double Number(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) ? Number(value) : double.NaN;

    /// <summary>
    /// Reads a number written either as a JSON number or as an invariant-culture string;
    /// anything else reads as NaN.
    /// </summary>
    private static double Number(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String when double.TryParse(
                value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                return parsed;

            case JsonValueKind.Number:
                return value.GetDouble();

            default:
                return double.NaN;
        }
    }
}
