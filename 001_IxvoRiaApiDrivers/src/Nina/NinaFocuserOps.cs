using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina
{
    /// <summary>
    /// Focuser control for the Workshop through NINA's REST API: absolute moves, position
    /// reads and NINA's own autofocus routine, each waited on until it settles.
    /// </summary>
    public sealed class NinaFocuserOps : IFocuserOps, IAsyncDisposable
    {
        const string AutofocusFinishedEvent = "AUTOFOCUS-FINISHED";

        // NINA's autofocus only finishes once the whole routine is done, so the wait has to
        // outlast slow optics.
        static readonly TimeSpan AutofocusTimeout = TimeSpan.FromMinutes(10);

        // The run's finish is stamped with NINA's clock and compared against ours, so the
        // start is moved back by this much to allow for clocks that disagree.
        static readonly TimeSpan EventClockSkew = TimeSpan.FromSeconds(30);
        static readonly TimeSpan MoveTimeout = TimeSpan.FromMinutes(2);
        static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        readonly NinaApiClient _api;
        readonly ILogger _log;
        readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public NinaFocuserOps(WorkshopRunContext ctx, ILogger log)
        {
            _log = log;
            // Pinned to the v2 API surface.
            _api = new NinaApiClient(_http, ctx.Host, ctx.ApiPort, log, "v2");
        }

        public async Task<int> GetPositionAsync(CancellationToken ct)
        {
            NinaFocuserInfo info = await _api.GetFocuserInfoAsync(ct);
            return info.Position;
        }

        public async Task MoveAsync(int absolutePosition, CancellationToken ct)
        {
            await _api.MoveFocuserAsync(absolutePosition, ct);

            // Settling counts as still busy.
            DateTime deadline = DateTime.UtcNow + MoveTimeout;
            // A deadline of two minutes from the move call; the first poll comes a second later,
            // so a move reported done at once still costs that second.
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(PollInterval, ct);

                NinaFocuserInfo info = await _api.GetFocuserInfoAsync(ct);
                if (!info.IsMoving && !info.IsSettling) return;
            }

            throw new TimeoutException($"The focuser did not reach position {absolutePosition} within {MoveTimeout.TotalMinutes:F0} minutes.");
        }

        public async Task<int> AutofocusAsync(CancellationToken ct)
        {
            // Read before starting so a stamp still equal to this one afterwards marks the old
            // run, not ours; null if no run was readable, which makes any stamped run fresh.
            string? previousRun = await TryGetLastRunTimestampAsync(ct);
            // Captured before the start call and moved back by the clock skew, so the run's
            // finish event is never read as older than the run itself.
            DateTimeOffset startedAt = DateTimeOffset.UtcNow - EventClockSkew;

            await _api.StartAutoFocusAsync(ct);
            // A cancelled wait also cancels NINA's run, so the focuser is not left moving unattended.
            using var cancelRun = ct.Register(() => _ = _api.CancelAutoFocusAsync(CancellationToken.None));

            DateTime deadline = DateTime.UtcNow + AutofocusTimeout;
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(TimeSpan.FromSeconds(5), ct);

                var run = await TryGetLastRunAsync(ct);
                // Stamps are compared by string equality; any change counts as a new run.
                bool freshRun = run?.Timestamp is not null && run.Timestamp != previousRun;

                // Only a *new* run's point counts: a leftover from an earlier run must not
                // stand in for this one.
                NinaFocusPoint? point = freshRun ? Solution(run!) : null;
                if (point is not null)
                {
                    // Rounded to the nearest step, since positions are whole steps and NINA
                    // reports a fitted value.
                    int settled = (int)Math.Round(point.Position);
                    _log.LogDebug("NINA autofocus settled at {Position} (HFR {Value:F2})", settled, point.Value);
                    return settled;
                }

                // A fresh run without a usable point is finished all the same; otherwise the
                // event history tells whether NINA reported the run finished.
                bool finished = freshRun || await FinishedSinceAsync(startedAt, ct);
                if (finished)
                {
                    // With no usable point, reading back where the focuser actually ended up
                    // beats reporting 0: every caller acts on the number.
                    int movedTo = (await _api.GetFocuserInfoAsync(ct)).Position;
                    if (freshRun)
                        _log.LogWarning("NINA's autofocus finished without a focus solution — its curve fit failed. Keeping the focuser where NINA left it, at {Position}", movedTo);
                    else
                        _log.LogInformation("NINA reported autofocus finished without a usable focus point; taking the focuser's current position {Position}", movedTo);
                    return movedTo;
                }
            }

            // Best-effort: a timed-out run may still be going inside NINA.
            try { await _api.CancelAutoFocusAsync(CancellationToken.None); } catch { }

            throw new TimeoutException($"NINA's autofocus did not finish within {AutofocusTimeout.TotalMinutes:F0} minutes.");
        }

        /// <summary>
        /// The run's calculated focus point, or <c>null</c> when the run carries none with a
        /// finite position.
        /// </summary>
        static NinaFocusPoint? Solution(NinaAutoFocusRun run)
        {
            NinaFocusPoint? point = run.CalculatedFocusPoint;
            return point is not null && double.IsFinite(point.Position) ? point : null;
        }

        /// <summary>
        /// True when NINA's event history holds a finished autofocus at or after
        /// <paramref name="startedAt"/>, or one with no time at all. An unreachable history is
        /// simply "no", leaving the timeout as the backstop.
        /// </summary>
        async Task<bool> FinishedSinceAsync(DateTimeOffset startedAt, CancellationToken ct)
        {
            try
            {
                var events = await _api.GetEventHistoryAsync(ct);
                // An event with no time cannot be excluded and so counts as this run's finish,
                // even if it came from an earlier one.
                return events.Any(e =>
                    string.Equals(e.Event, AutofocusFinishedEvent, StringComparison.OrdinalIgnoreCase)
                    && (e.Time is null || e.Time >= startedAt));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The last run's stamp, or <c>null</c> when no run is readable.
        /// </summary>
        async Task<string?> TryGetLastRunTimestampAsync(CancellationToken ct)
        {
            return (await TryGetLastRunAsync(ct))?.Timestamp;
        }

        /// <summary>
        /// The last autofocus run, or <c>null</c> when NINA refuses the read.
        /// </summary>
        async Task<NinaAutoFocusRun?> TryGetLastRunAsync(CancellationToken ct)
        {
            // Only NinaApiException is caught; transport failures and cancellation still
            // propagate.
            try { return await _api.GetLastAutoFocusAsync(ct); } catch (NinaApiException) { return null; }
        }

        public ValueTask DisposeAsync()
        {
            _http.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
