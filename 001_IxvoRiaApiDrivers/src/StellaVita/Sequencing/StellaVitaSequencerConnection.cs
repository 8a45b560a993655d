using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.StellaVita.Wire;
using IxvoRia.Api.Drivers.StellaVita.Wire.CoreService;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// The gRPC connection the StellaVita sequencer handlers share for the duration of one run.
/// </summary>
/// <remarks>
/// <para>
/// <b>The port is the controller's own, and there is no setting for it.</b> The controller serves its command
/// service on port 4401 over plain HTTP/2 with no TLS and no auth, and nothing configures it.
/// </para>
/// <para>
/// <b>Request ids are IxvoRia's, not copies of the controller's.</b> Each connection counts its own from zero
/// and stamps every request with the next one.
/// </para>
/// <para>
/// <b>Completion events are the waiting point.</b> An operation that waits on a completion event arms its watch
/// before the command leaves. Events carry no correlation identifier, so any event that passes the predicate ends
/// the wait.
/// </para>
/// </remarks>
internal sealed class StellaVitaSequencerConnection : IAsyncDisposable
{
    // The wire's slot fields are 1-based; IxvoRia's active role is the first slot.
    internal const int MainCameraRole = 1;

    /// <summary>
    /// Used whenever the caller passes no port; the providers always pass none.
    /// </summary>
    internal const int GrpcPort = 4401;
    /// <summary>
    /// No code shown here reads this delay.
    /// </summary>
    internal static readonly TimeSpan ResubscribeDelay = TimeSpan.FromMilliseconds(250);
    private readonly GrpcChannel _channel;
    private readonly CoreServiceClient _client;
    private readonly ILogger _log;
    /// <summary>
    /// Starts at zero and is pre-incremented, so the first request carries id 1; a uint wraps past
    /// its maximum rather than throwing.
    /// </summary>
    private uint _nextRequestId;

    /// <summary>Where the controller is and what it is called.</summary>
    /// <param name="ctx">From <see cref="SequencerRunContext.FromTelescope"/></param>
    /// <param name="log">Where this connection's exchanges are written down.</param>
    /// <param name="port">The port to reach it on; null for <see cref="GrpcPort"/></param>
    public StellaVitaSequencerConnection(SequencerRunContext ctx, ILogger log, int? port = null)
    {
        _log = log;
        TelescopeName = ctx.TelescopeName;
        // The address is plain http because the controller serves HTTP/2 without TLS; an https
        // scheme would fail the connection.
        _channel = GrpcChannel.ForAddress($"http://{ctx.Host}:{port ?? GrpcPort}");
        _client = new CoreServiceClient(_channel);
    }

    /// <summary>The configured telescope name, for naming the controller in Console logs.</summary>
    public string TelescopeName { get; }

    /// <summary>
    /// Stamps the request with the next IxvoRia-owned id, sends it, and returns the controller's reply
    /// — failing with words the run can show if the call fails or is refused.
    /// </summary>
    /// <remarks>
    /// The failure wording leads with the controller's name and says only what the failure means for the operation.
    /// Anything deeper belongs to <see cref="ILogger"/>: the caller decides where a failure is reported once, not here.
    /// </remarks>
    public async Task<ResponseCommand> ExecuteAsync(RequestCommand request, string what, CancellationToken ct)
    {
        // A cancelled run stops here before an id is used up.
        ct.ThrowIfCancellationRequested();
        // Not synchronised: concurrent calls on one connection could be stamped with the same id.
        request.Id = ++_nextRequestId;
        try
        {
            return await _client.ExecuteCommandAsync(request, cancellationToken: ct);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Unavailable)
        {
            // Unavailable is caught first because it means no answer at all; every other status, except
            // the run's own cancellation, is reported as a refusal with the controller's own detail.
            throw new InvalidOperationException(
                $"The StellaVita controller did not answer, so IxvoRia could not {what}. Check that it is " +
                $"powered on and reachable on the network.", ex);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled && ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ex.Message, ex, ct);
        }
        catch (RpcException ex)
        {
            throw new InvalidOperationException(
                $"The StellaVita controller refused to {what} ({ex.StatusCode}): {ex.Status.Detail}", ex);
        }
    }

    /// <summary>
    /// <see cref="ExecuteAsync(RequestCommand,string,CancellationToken)"/> plus a null guard on the typed payload —
    /// a reply without the expected sub-message means the firmware does not implement the command.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(RequestCommand request, string what,
        Func<ResponseCommand, T?> payload, CancellationToken ct) where T : class
    {
        var response = await ExecuteAsync(request, what, ct);
        // A reply without the expected sub-message is treated as an unsupported command, not as an
        // empty result.
        return payload(response) ?? throw new InvalidOperationException(
            $"The StellaVita controller answered the request to {what} with an empty payload, which usually " +
            $"means this firmware does not implement that command.");
    }

    /// <summary>
    /// Polls until the controller's reply satisfies <paramref name="settled"/>, or throws words the caller provided.
    /// </summary>
    /// <param name="read">Reads the state to test</param>
    /// <param name="settled">The state the operation is waiting for</param>
    /// <param name="interval">Wait between polls</param>
    /// <param name="timeout">How long the controller gets before the operation is reported stuck</param>
    /// <param name="delayFirst">True when <paramref name="read"/> may still read the state the waited-for transition leaves</param>
    /// <param name="timeoutMessage">What to say about the controller on failure</param>
    /// <param name="ct">Aborts the wait</param>
    /// <param name="consecutive">How many polls in a row must read as settled — the controller's own flag can twitch to it once mid-move</param>
    public async Task PollUntilAsync<T>(Func<CancellationToken, Task<T>> read, Func<T, bool> settled,
        TimeSpan interval, TimeSpan timeout, bool delayFirst, string timeoutMessage, CancellationToken ct, int consecutive = 1)
    {
        // The deadline counts from the call, so the initial delay uses up part of the timeout.
        var deadline = DateTime.UtcNow + timeout;
        // Skipping the first read stops a stale state, such as a not-yet-raised slewing flag, from
        // ending the wait at once.
        if (delayFirst) await DelayAsync(interval, deadline, ct);

        var agreed = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // A single disagreeing read resets the count: with consecutive 2, settled, unsettled,
            // settled is not enough, and it takes two settled reads in a row.
            if (settled(await read(ct)))
            {
                // A consecutive of zero or one returns on the first settled read.
                if (++agreed >= consecutive) return;
            }
            else
            {
                agreed = 0;
            }

            // The deadline is checked after a read, so the last read still counts even when it
            // lands just past the timeout.
            if (DateTime.UtcNow >= deadline) throw new TimeoutException(timeoutMessage);
            await DelayAsync(interval, deadline, ct);
        }
    }

    private static Task DelayAsync(TimeSpan interval, DateTime deadline, CancellationToken ct)
    {
        var left = deadline - DateTime.UtcNow;
        // A deadline already past gives a zero delay, not a negative one, which Task.Delay would
        // reject.
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // The last wait is cut to the time left before the deadline, so the final read still happens on time.
        return Task.Delay(left < interval ? left : interval, ct);
    }

    /// <summary>Starts watching the controller's events for one that passes <paramref name="predicate"/>.</summary>
    public StellaVitaEventWatch Watch(Func<ResponseEvent, bool> predicate, CancellationToken ct) =>
        new(_client, predicate, TelescopeName, _log, ct);

    /// <summary>Closes the channel opened in <see cref="StellaVitaSequencerConnection"/>'s ctor.</summary>
    public ValueTask DisposeAsync()
    {
        // Only the channel is disposed; any watch still running has to be disposed by its caller.
        _channel.Dispose();
        return ValueTask.CompletedTask;
    }
}
