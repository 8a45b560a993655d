/*
 * Reads, moves and autofocuses an AsiAir focuser over one imager-port connection, leased in the
 * constructor and held until DisposeAsync. Moves and autofocus both finish by reading the position
 * back through GetPositionAsync, so its parsing rules apply to their results too.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation.AsiAir;

/// <summary>
/// Focuser position ops for an AsiAir, over the port 4700 imager connection —
/// the same one <see cref="AsiAirCollimationSession"/> drives its own focus through.
/// </summary>
public sealed class AsiAirFocuserOps : IFocuserOps, IAsyncDisposable
{
    private readonly AsiAirConnectionLease _lease;
    private readonly ILogger _log;

    public AsiAirFocuserOps(IAsiAirConnectionRegistry connections, WorkshopRunContext ctx, ILogger log)
    {
        _lease = connections.Acquire(ctx.ControllerId,
            AsiAirPorts.Imager, ctx.TelescopeId, ctx.TelescopeName, ctx.Host);
        _log = log;
    }

    private AsiAirJsonRpcConnection Imager => _lease.Connection;

    // Accepts either a bare number or a {"position": N} object.
    public async Task<int> GetPositionAsync(CancellationToken ct)
    {
        var response = await Imager.CallAsync("get_focuser_position", null, ct, 20000, 4);
        // Anything other than a bare number must be an object with a position member, or
        // GetProperty throws to the caller.
        return response.ValueKind == JsonValueKind.Number
            ? response.GetInt32()
            : response.GetProperty("position").GetInt32();
    }

    public async Task MoveAsync(int absolutePosition, CancellationToken ct)
    {
        await Imager.CallVoidAsync("move_focuser", new[] { absolutePosition }, ct);

        // Settle poll, capped at ~10s: read the position back rather than
        // trusting move_focuser to have landed instantly.
        for (var i = 0; i < 40; i++)
        {
            await Task.Delay(250, ct);
            // Only an exact match ends the poll early. After 40 rounds of 250 ms, about 10 s, the
            // method returns without throwing. Failed reads other than cancellation just use up a
            // round.
            try { if (await GetPositionAsync(ct) == absolutePosition) break; }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* poll again next round */ }
        }
    }

    private static readonly TimeSpan AutofocusTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The AsiAir runs the autofocus itself: this starts it, polls once a second, then returns the
    /// focuser position it reads afterwards.
    /// </summary>
    public async Task<int> AutofocusAsync(CancellationToken ct)
    {
        await Imager.CallVoidAsync("start_auto_focuse", null, ct);

        var t0 = DateTime.UtcNow;
        var sawWorking = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (DateTime.UtcNow - t0 > AutofocusTimeout)
                throw new TimeoutException(
                    $"AsiAir autofocus did not finish within {AutofocusTimeout.TotalSeconds:F0}s.");

            // A snapshot without auto_focus.is_working set to true counts as not working.
            var appState = await Imager.CallAsync("get_app_state", null, ct, 20000, 4);
            var working = appState.ValueKind == JsonValueKind.Object &&
                          appState.TryGetProperty("auto_focus", out var af) &&
                          af.ValueKind == JsonValueKind.Object &&
                          af.TryGetProperty("is_working", out var w) &&
                          w.ValueKind == JsonValueKind.True;
            // The loop ends only on a not-working snapshot that follows a working one and comes
            // more than 5 s after start. A run never seen working keeps polling until the 5-minute
            // timeout throws.
            if (working) sawWorking = true;
            else if (sawWorking && (DateTime.UtcNow - t0).TotalSeconds > 5) break;
            await Task.Delay(1000, ct);
        }

        var position = await GetPositionAsync(ct);
        _log.LogDebug("AsiAir autofocus settled at {Position}", position);
        return position;
    }

    public ValueTask DisposeAsync() => _lease.DisposeAsync();
}
