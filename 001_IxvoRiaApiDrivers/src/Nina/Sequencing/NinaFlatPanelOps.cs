using System.Diagnostics;
using System.Net.Http;

using IxvoRia.Api.Drivers.Sequencing;

using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
///     Moves the flat panel by driving NINA's own flat device: the cover and the light are NINA's to
///     move, and IxvoRia only sees them this way. Each move is asked with NINA's call and then watched
///     until NINA reports the panel where it was asked to be — a call NINA accepts is not the same as the
///     panel having moved.
/// </summary>
/// <remarks>
///     The HTTP connection is owned by this instance and closed in <see cref="DisposeAsync" />.
/// </remarks>
public sealed class NinaFlatPanelOps : IFlatPanelOps, IAsyncDisposable
{
    private readonly NinaApiClient _api;

    private readonly ILogger _log;

    private readonly string _telescope;

    /// <summary>
    /// These timings are init-only, so a creator in the same assembly can shorten them without
    /// changing the defaults.
    /// </summary>
    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(500);

    internal TimeSpan CoverTimeout { get; init; } = TimeSpan.FromMinutes(2);

    internal TimeSpan BrightnessTimeout { get; init; } = TimeSpan.FromSeconds(10);

    internal TimeSpan LightTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>One connection for the whole panel lifecycle.</summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public NinaFlatPanelOps(SequencerRunContext ctx, ILogger log)
    {
        _log = log;
        _telescope = ctx.TelescopeName;
        _api = new NinaApiClient(_http, ctx.Host, ctx.ApiPort, log, "v2");
    }

    public Task OpenAsync(CancellationToken ct) => MoveCoverAsync(true, ct);

    public Task CloseAsync(CancellationToken ct) => MoveCoverAsync(false, ct);

    private async Task MoveCoverAsync(bool opening, CancellationToken ct)
    {
        // NINA reports the cover state as text, compared without regard to case.
        var wanted = opening ? "Open" : "Closed";
        // ReadAsync already refuses a disconnected panel, so EnsureCan here deals only with cover
        // and light support.
        var info = await ReadAsync(ct);
        EnsureCan(
            opening ? "FlatPanel.OpenCover" : "FlatPanel.CloseCover",
            info);

        // A panel that already says it is there is not moved, so the step is safe to repeat.
        if (Is(info.CoverState, wanted))
        {
            return;
        }

        // A cover that already reports Error is refused before any command is sent, rather than
        // being driven further.
        if (Is(info.CoverState, "Error"))
        {
            throw new InvalidOperationException(CoverFault(opening));
        }

        await SendAsync(
            () => _api.SetFlatCoverAsync(!opening, ct),
            opening ? "open the flat panel cover" : "close the flat panel cover", ct);
        _log.LogInformation(
            "NINA [{Telescope}] {Verb} the flat panel cover (was {State})", _telescope, opening ? "opening" : "closing",
            info.CoverState);

        // Polling also stops at Error, so a fault ends the wait at once instead of running out the
        // full timeout.
        var (arrived, last) = await PollAsync(
            i => Is(i.CoverState, wanted) || Is(i.CoverState, "Error"),
            CoverTimeout, ct);

        // The Error check comes before the arrival check, because the poll counts Error as arrival
        // too.
        if (Is(last.CoverState, "Error"))
        {
            throw new InvalidOperationException(CoverFault(opening));
        }

        if (!arrived)
        {
            throw new InvalidOperationException(CoverStuck(opening, CoverTimeout, last));
        }
    }

    public async Task<int> TurnLightOnAsync(int brightness, CancellationToken ct)
    {
        // Zero and negative values are refused here. Switching the light off is a separate step.
        if (brightness < 1)
        {
            throw new InvalidOperationException(
                $"The flat panel light cannot be switched on at brightness {brightness}: a brightness is "
                + "1 or more, in the panel's own units. To switch the light off, use the light-off step.");
        }

        var info = await ReadAsync(ct);
        EnsureCan("FlatPanel.LightOn", info);

        // The request is clamped to the range the panel reports. For example, with a range of
        // 1–255 a request of 300 is expected to read back as 255, and a request of 100 stays at
        // 100.
        var expected = ExpectedBrightness(brightness, info.MinBrightness, info.MaxBrightness);
        if (expected != brightness)
        {
            _log.LogInformation(
                "NINA [{Telescope}] flat panel range is {Min}–{Max}, so brightness {Requested} is applied as {Expected}",
                _telescope, info.MinBrightness, info.MaxBrightness, brightness, expected);
        }

        // A panel already where it is needs nothing; repeating the step is then harmless.
        if (IsLit(info, expected))
        {
            // The returned value is what the panel reports, not what was requested.
            return info.Brightness;
        }

        // The brightness first, then the light on.
        await SendAsync(
            () => _api.SetFlatBrightnessAsync(brightness, ct),
            $"set the flat panel brightness to {brightness}", ct);
        _log.LogInformation(
            "NINA [{Telescope}] setting the flat panel light to brightness {Brightness}", _telescope, brightness);

        // The result of this wait does not stop the step. The light is still switched on
        // afterwards, and the final poll decides success.
        var (arrived, last) = await PollAsync(i => i.Brightness == expected, BrightnessTimeout, ct);

        // This uses the latest reading, so the light-on command is only sent when NINA reports the
        // light off.
        if (!last.LightOn)
        {
            // The light is switched on only once the brightness has been sent.
            await SendAsync(() => _api.SetFlatLightAsync(true, ct), "switch the flat panel light on", ct);
        }

        // When the brightness poll already saw the light on at the expected level, no second wait
        // is needed.
        if (!IsLit(last, expected))
        {
            (arrived, last) = await PollAsync(i => IsLit(i, expected), LightTimeout, ct);
            if (!arrived)
            {
                throw new InvalidOperationException(
                    LightMismatch(brightness, expected, LightTimeout, last));
            }
        }

        // The returned brightness is the one NINA reported on arrival, which may be the clamped
        // value rather than the request.
        return last.Brightness;
    }

    public async Task TurnLightOffAsync(CancellationToken ct)
    {
        var info = await ReadAsync(ct);
        EnsureCan("FlatPanel.LightOff", info);

        // Nothing to do when it is already off, so the step is safe to repeat.
        if (!info.LightOn)
        {
            return;
        }

        // The light is switched off only when NINA reports it on, so repeating this step sends
        // nothing.
        await SendAsync(() => _api.SetFlatLightAsync(false, ct), "switch the flat panel light off", ct);
        _log.LogInformation("NINA [{Telescope}] switching the flat panel light off", _telescope);

        var (arrived, last) = await PollAsync(i => !i.LightOn, LightTimeout, ct);
        if (!arrived)
        {
            throw new InvalidOperationException(
                $"The flat panel light did not switch off within {Span(LightTimeout)}. NINA still reports it on "
                + $"at brightness {last.Brightness}.");
        }
    }

    /// <summary>
    ///     The brightness a flat panel is actually driven to for a requested one, in the panel's own units:
    ///     the request held within the range the panel reports.
    /// </summary>
    internal static int ExpectedBrightness(int requested, int min, int max) => Math.Clamp(requested, min, max);

    /// <summary>NINA's cover error, for an open or a close.</summary>
    internal static string CoverFault(bool opening)
        => "NINA reports the flat panel's cover in an error state, so it was not "
           + (opening ? "opened" : "closed") + ". Check the cover for an obstruction, clear the fault at the "
           + "panel and run this again.";

    /// <summary>Why a cover that never reported itself where it was asked to be is refused.</summary>
    internal static string CoverStuck(bool opening, TimeSpan waited, NinaFlatDeviceInfo last)
    {
        // A blank cover state is named "Unknown" in the message rather than left empty.
        var state = string.IsNullOrWhiteSpace(last.CoverState) ? "Unknown" : last.CoverState;
        var neither = Is(state, "NeitherOpenNorClosed");
        var said = $"The flat panel cover did not report itself {(opening ? "open" : "closed")} within {Span(waited)}. "
                 + $"NINA reports the cover {state}";
        return neither ? said + " — still moving, or stopped part-way." : said + ".";
    }

    /// <summary>Why a light that did not reach the brightness that was asked for is refused.</summary>
    internal static string LightMismatch(int requested, int expected, TimeSpan waited, NinaFlatDeviceInfo last)
    {
        var asked = expected == requested
            ? $"brightness {requested}"
            : $"brightness {requested} ({expected} on this panel, whose range is "
              + $"{last.MinBrightness}–{last.MaxBrightness})";
        var said = $"The flat panel light was asked for {asked} and did not get there within {Span(waited)}. "
                 + $"NINA reports the light {(last.LightOn ? "on" : "off")} at brightness {last.Brightness}.";

        // An open cover may be why the light did not come on, so it is named.
        if (Is(last.CoverState, "Open"))
        {
            return said + " The cover is open, and this panel may keep its light off while the cover is open.";
        }

        return said;
    }

    private static bool IsLit(NinaFlatDeviceInfo info, int expected) => info.LightOn && info.Brightness == expected;

    private static bool Is(string coverState, string wanted)
        => string.Equals(coverState, wanted, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///     A span of time, in whole minutes or whole seconds, for an operator's message.
    /// </summary>
    private static string Span(TimeSpan span)
    {
        // Whole minutes are used only when the span is at least a minute with no leftover seconds.
        // For example, 120 s gives "2 minutes", while 90 s gives "90 seconds" and 10 s gives "10
        // seconds".
        var (amount, unit) = span.TotalSeconds >= 60 && span.Seconds == 0
            ? ((long)span.TotalMinutes, "minute")
            : ((long)Math.Round(span.TotalSeconds), "second");
        return amount == 1 ? $"1 {unit}" : $"{amount} {unit}s";
    }

    /// <summary>
    ///     Refuses the operation when NINA's own device cannot carry it. Checked again at the moment of the
    ///     move rather than trusted from an earlier reading: the panel can be disconnected in between.
    /// </summary>
    private static void EnsureCan(string operationId, NinaFlatDeviceInfo info)
    {
        var refusal = NinaFlatPanelRefusal.For(operationId, info);
        if (refusal is not null)
        {
            throw CapabilityUnavailableException.ForOperation(TelescopeType.Nina, operationId, refusal);
        }
    }

    /// <summary>
    ///     Asks until the panel's state satisfies what was asked for, or until the window closes. The state read at
    ///     the end is returned either way, so a refusal can say what NINA actually reports.
    /// </summary>
    private async Task<(bool Arrived, NinaFlatDeviceInfo Last)> PollAsync(
        Func<NinaFlatDeviceInfo, bool> arrived, TimeSpan timeout, CancellationToken ct)
    {
        // The Stopwatch timestamp is monotonic, so a change to the wall clock cannot shorten or
        // lengthen the wait.
        var started = Stopwatch.GetTimestamp();
        NinaFlatDeviceInfo last;
        do
        {
            ct.ThrowIfCancellationRequested();
            // Each check waits first, so a reading never comes straight after the command with no
            // delay.
            await Task.Delay(PollInterval, ct);
            last = await ReadAsync(ct);
            if (arrived(last))
            {
                return (true, last);
            }
        }
        while (Stopwatch.GetElapsedTime(started) < timeout);

        return (false, last);
    }

    private async Task<NinaFlatDeviceInfo> ReadAsync(CancellationToken ct)
    {
        NinaFlatDeviceInfo info;
        try
        {
            info = await _api.GetFlatDeviceInfoAsync(ct);
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException(
                $"NINA could not report the flat panel's state: {ex.Message}", ex);
        }

        // NINA answers for an unplugged panel rather than failing, so a disconnected panel must be refused
        // rather than driven as though it had moved.
        if (!info.Connected)
        {
            throw new InvalidOperationException(NinaFlatPanelRefusal.NotConnected);
        }

        return info;
    }

    private static async Task SendAsync(Func<Task> command, string what, CancellationToken ct)
    {
        // A cancelled step sends nothing, even if the cancellation arrived after the preceding
        // read.
        ct.ThrowIfCancellationRequested();
        try
        {
            await command();
        }
        catch (NinaApiException ex)
        {
            throw new InvalidOperationException($"NINA refused to {what}: {ex.Message}", ex);
        }
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
