using System.Diagnostics;

using IxvoRia.Api.Drivers.Sequencing;

using Microsoft.Extensions.Logging;


namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
///     The refusals that belong to what NINA itself says about its flat panel, shared between the probe and
///     the moment a move is asked — so that a flat panel NINA reports as unable to open is not accepted at
///     one and refused at the other.
/// </summary>
internal static class NinaFlatPanelRefusal
{
    /// <summary>
    /// This is the text for a disconnected panel, used both when a step runs and by the probe.
    /// </summary>
    public const string NotConnected = "NINA has no flat panel connected. Connect it on NINA's equipment tab and run this again.";

    /// <summary>
    ///     Whether NINA reports a cover at all: the device's own SupportsOpenClose flag, and a cover state
    ///     other than NotPresent.
    /// </summary>
    public static bool HasCover(NinaFlatDeviceInfo info) =>
        info.SupportsOpenClose && !string.Equals(info.CoverState, "NotPresent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///     Whether NINA reports a light that can be switched and dimmed — the device's own SupportsOnOff flag
    ///     and a brightness range that runs somewhere.
    /// </summary>
    public static bool HasLight(NinaFlatDeviceInfo info) =>
        info.SupportsOnOff && info.MaxBrightness > info.MinBrightness;

    public static string NoCover(NinaFlatDeviceInfo info) =>
        Named(info) + " has no motorised cover, so NINA cannot open or close it — that has to be done by hand.";

    public static string NoLight(NinaFlatDeviceInfo info) =>
        Named(info) + " has no controllable light. NINA reports no calibrator on it that can be switched or "
        + "dimmed, so a flat field needs another light source.";

    /// <summary>
    ///     Why the rig cannot carry <paramref name="operationId" />, or <c>null</c> when NINA's device
    ///     can.
    /// </summary>
    public static string? For(string operationId, NinaFlatDeviceInfo info)
    {
        // Connection is checked first, so a disconnected panel always gets the not-connected
        // reason whatever the operation.
        if (!info.Connected)
        {
            return NotConnected;
        }

        // An operation id not listed here gets no refusal, so this check never blocks operations
        // it does not know.
        return operationId switch
        {
            "FlatPanel.OpenCover" or "FlatPanel.CloseCover" =>
                HasCover(info) ? null : NoCover(info),
            "FlatPanel.LightOn" or "FlatPanel.LightOff" =>
                HasLight(info) ? null : NoLight(info),
            _ => null
        };
    }

    /// <summary>How a panel is named in a refusal: by what NINA calls it.</summary>
    private static string Named(NinaFlatDeviceInfo info)
    {
        // Name is preferred and DisplayName is the fallback. When both are blank, a generic
        // wording is used.
        var name = string.IsNullOrWhiteSpace(info.Name) ? info.DisplayName : info.Name;
        return string.IsNullOrWhiteSpace(name) ? "The flat panel connected in NINA" : $"'{name.Trim()}'";
    }
}

/// <summary>
///     Names the NINA operations the provider can perform, and — unlike the camera and the mount, whose
///     capabilities are static — says which of them NINA itself can serve on the one instrument being asked
///     about, by reading what NINA's flat panel reports about its own cover and light.
/// </summary>
public sealed class NinaFlatPanelOpsProvider : IFlatPanelOpsProvider
{
    /// <summary>
    ///     How long a reading of NINA is waited on before it counts as unanswered.
    /// </summary>
    internal TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    ///     How long one answer is reused, so that several asks close together share a single query of
    ///     NINA.
    /// </summary>
    internal TimeSpan ProbeMemory { get; init; } = TimeSpan.FromSeconds(3);

    private readonly ILoggerFactory _loggers;

    /// <summary>
    ///     One query of NINA per rig at a time, shared by every ask that comes within
    ///     <see cref="ProbeMemory" />, so that queries against a satellite that is slow to answer do not
    ///     stack up behind one another.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Host names differ only in case is treated as the same NINA, so those rigs share one reading.
    /// </summary>
    private readonly Dictionary<string, Task<PanelReading>> _readings = new(StringComparer.OrdinalIgnoreCase);

    public NinaFlatPanelOpsProvider(ILoggerFactory loggers)
    {
        _loggers = loggers;
        SupportedOperations = new HashSet<string>(
        [
            "FlatPanel.OpenCover",
            "FlatPanel.CloseCover",
            "FlatPanel.LightOn",
            "FlatPanel.LightOff"
        ], StringComparer.Ordinal);
    }

    public TelescopeType Type => TelescopeType.Nina;

    public IReadOnlySet<string> SupportedOperations { get; }

    public IFlatPanelOps Create(SequencerRunContext context)
        => new NinaFlatPanelOps(context, _loggers.CreateLogger<NinaFlatPanelOps>());

    /// <summary>
    ///     NINA's own reading of its connected flat panel, settling whether the panel in this rig really has
    ///     the cover or the light a step asks for. A panel with no calibrator on it is not a light there is:
    ///     the satellite's static capability cannot say that, because the kind of the device said it has a
    ///     light the moment it was connected.
    /// </summary>
    public async ValueTask<RigOperationVerdict> ProbeAsync(
        string operationId, SequencerRunContext rig, CancellationToken ct)
    {
        // The shared reading is taken before the cancellation check, so a cancelled ask can still
        // have started a query that others reuse.
        var reading = ReadingFor(rig);
        ct.ThrowIfCancellationRequested();
        // WaitAsync cancels only this caller's wait. The shared query carries on for every other
        // caller.
        var outcome = await reading.WaitAsync(ct);

        // NINA could not be asked at all, so this says nothing about the panel; the verdict is left open
        // rather than refusing a panel it has not seen. A step that needs one finds out the panel really is
        // there the moment it runs, and stops with the reason if it is not.
        if (outcome.Info is not { } info)
        {
            // A failed query gives an undecided verdict rather than a refusal, carrying the reason
            // NINA could not be asked.
            return RigOperationVerdict.Undecided(outcome.CouldNotAsk);
        }

        var refusal = NinaFlatPanelRefusal.For(operationId, info);
        return refusal is null ? RigOperationVerdict.Yes : RigOperationVerdict.No(refusal);
    }

    /// <summary>
    ///     This rig's flat-panel reading, started when nothing in flight will serve it. Nothing stops the
    ///     query once started, so an abandoned one runs to its own bounded end.
    /// </summary>
    private Task<PanelReading> ReadingFor(SequencerRunContext rig)
    {
        // The host and the satellite port together say which NINA this is, so two rigs pointed at one
        // NINA share an answer.
        var key = $"{rig.Host}:{rig.ApiPort}";
        // The lock only guards choosing or storing the task. Nothing is awaited inside it.
        lock (_gate)
        {
            // A reading that has lapsed no longer speaks for the panel, so it is asked again.
            if (_readings.TryGetValue(key, out var existing) && !Lapsed(existing))
            {
                return existing;
            }

            // Task.Run keeps the query's synchronous start outside the lock.
            var reading = Task.Run(() => ReadAsync(rig));
            _readings[key] = reading;
            return reading;
        }
    }

    /// <summary>
    ///     Whether a finished reading may no longer answer. A query that failed outright gets asked again at
    ///     once, since a satellite still loading its drivers can answer the next query; one that came back
    ///     answers for the rest of its memory.
    /// </summary>
    private bool Lapsed(Task<PanelReading> reading) => reading.IsCompleted
                                                       && (!reading.IsCompletedSuccessfully
                                                           || Stopwatch.GetElapsedTime(reading.Result.TakenAt) >=
                                                           ProbeMemory);

    /// <summary>
    ///     One query of NINA's flat panel over the <c>v2</c> route, bounded by <see cref="ProbeTimeout" />. A
    ///     failure is returned as the reason nothing is known rather than thrown.
    /// </summary>
    private async Task<PanelReading> ReadAsync(SequencerRunContext rig)
    {
        // The client itself has no timeout. The only bound is the token source, which is set to
        // ProbeTimeout.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var cts = new CancellationTokenSource(ProbeTimeout);
        var api = new NinaApiClient(
            http, rig.Host, rig.ApiPort, _loggers.CreateLogger<NinaFlatPanelOpsProvider>(),
            "v2");
        try
        {
            return PanelReading.Of(await api.GetFlatDeviceInfoAsync(cts.Token));
        }
        catch (NinaApiException ex)
        {
            return PanelReading.Failed(
                $"NINA on {rig.Host}:{rig.ApiPort} answered a flat panel query with an error ({ex.Message}), so "
                + "whether a flat panel is connected there is unknown. A flat panel step finds out when it runs, and "
                + "stops with the reason if it cannot.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return PanelReading.Failed(
                $"IxvoRia could not reach NINA on {rig.Host}:{rig.ApiPort}, so whether a flat panel is connected "
                + "there is unknown. A flat panel step finds out when it runs, and stops with the reason if it cannot.");
        }
    }

    /// <summary>
    ///     What the one shared NINA query came back with: NINA's flat-panel reading, or the reason it said
    ///     nothing, and when it was taken.
    /// </summary>
    private sealed record PanelReading(
        NinaFlatDeviceInfo? Info, string? CouldNotAsk, long TakenAt)
    {
        /// <summary>
        /// TakenAt is a Stopwatch timestamp, which is what Lapsed measures the memory window
        /// against.
        /// </summary>
        public static PanelReading Of(NinaFlatDeviceInfo info)
            => new(info, null, Stopwatch.GetTimestamp());

        public static PanelReading Failed(string why)
            => new(null, why, Stopwatch.GetTimestamp());
    }
}
