using IxvoRia.Api.Drivers.StellaVita.Wire;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using CoreService = IxvoRia.Api.Drivers.StellaVita.Wire.CoreService;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// A completion event that cannot be missed, however long the command executes.
/// <para>
/// Opened before the command is dispatched - which is the whole point: if the
/// stream is subscribed first the command's completion event simply arrives on it
/// when it happens, however long the sequence then runs. Waiting for the event from
/// after dispatch would leave a window where it could already have come and gone.
/// </para>
/// </summary>
internal sealed class StellaVitaEventWatch : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop;
    private readonly Task _pump;
    /// <summary>
    /// Both sources run continuations asynchronously so that completing them from the pump loop
    /// never runs a waiter's code inline on the stream-reading thread.
    /// </summary>
    private readonly TaskCompletionSource<ResponseEvent> _matched = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _armed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ILogger _log;
    private readonly string _telescope;

    internal StellaVitaEventWatch(
        CoreService.CoreServiceClient client,
        Func<ResponseEvent, bool> predicate,
        string telescope,
        ILogger log,
        CancellationToken ct)
    {
        _log = log;
        _telescope = telescope;
        // Linked so that either the caller's token or DisposeAsync stops the pump; disposal
        // cancels _stop, never the caller's token.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The pump starts in the constructor, so the subscription is already in flight before the
        // caller dispatches its command.
        _pump = Task.Run(() => PumpAsync(client, predicate, _stop.Token), CancellationToken.None);
    }

    /// <summary>
    /// Resolves once the server is streaming events to this watch - i.e. the
    /// subscription is established - or once <paramref name="timeout"/> elapses.
    /// </summary>
    public async Task<bool> ArmedAsync(TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // Only a timeout is swallowed here; cancellation by ct still throws
            // OperationCanceledException to the caller.
            await _armed.Task.WaitAsync(timeout, ct);
            return true;
        }
        catch (TimeoutException)
        {
            _log.LogWarning(
                "ASRPC [{Telescope}] event stream produced nothing within {Seconds:F0}s of subscribing; continuing without the head start",
                _telescope, timeout.TotalSeconds);
            return false;
        }
    }

    /// <summary>
    /// Waits for the matching event, or throws <see cref="TimeoutException"/> once
    /// <paramref name="timeout"/> has elapsed - without abandoning the stream, so a
    /// caller running a cleanup turn afterwards still has it.
    /// </summary>
    public async Task<ResponseEvent> WaitAsync(TimeSpan timeout, string timeoutMessage, CancellationToken ct)
    {
        try
        {
            // Waiting here does not stop the pump, so after a timeout the same stream keeps
            // running and a later call can still receive the match.
            return await _matched.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            // The message is replaced with the caller's wording so the failure names the command
            // rather than a generic wait.
            throw new TimeoutException(timeoutMessage);
        }
    }

    private async Task PumpAsync(
        CoreService.CoreServiceClient client,
        Func<ResponseEvent, bool> predicate,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new call per iteration: after a drop the stream is reopened from scratch, and
                // events sent while it was down are not replayed.
                using var call = client.SubscribeEvent(new Empty(), cancellationToken: ct);
                await foreach (var evt in call.ResponseStream.ReadAllAsync(ct))
                {
                    // Reaching here means the server is delivering, i.e. the
                    // subscription landed.
                    _armed.TrySetResult();

                    // The first matching event wins; the pump returns, so later events are never
                    // read.
                    if (predicate(evt))
                    {
                        _matched.TrySetResult(evt);
                        return;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "ASRPC [{Telescope}] event stream dropped while waiting for a completion; resubscribing", _telescope);
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // The pause between attempts keeps a server that refuses the stream from being
                // redialled in a tight loop.
                await Task.Delay(StellaVitaSequencerConnection.ResubscribeDelay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // The watch owner has gone (or we did). Anything still waiting can only
        // time out on its own deadline - but never leave the task pending.
        _armed.TrySetResult();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel before awaiting the pump, otherwise the await would block on an open stream.
        await _stop.CancelAsync();
        try
        {
            await _pump;
        }
        catch
        {
            // Cancellation of a stream that is already gone.
        }
        // Disposed only after the pump has finished, so the pump never reads a disposed token.
        _stop.Dispose();
    }
}
