/*
 * Routes AsiAir event lines for one telescope by their string "Event" property to handlers that
 * update shared per-telescope stores and sinks. Exposure, Annotate and PlateSolve events only
 * record the viewed page in AutorunStateStore. A later Sequence event reads that page to choose
 * between "plan" and "autorun" mode, stores the parsed snapshot and publishes an AutorunUpdate.
 * GuideStep payloads are deserialized and forwarded as guide samples. Lock-position events store
 * star coordinates.
 */
using System.Text.Json;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models.AsiAir;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services;

/// <summary>
/// Shared event-handling logic for the AsiAir driver.
///
/// Responsibilities per event:
///   • GuideStep                    → submit GuideSample to the guiding sink
///   • Sequence                     → refresh AutorunStateStore (running / mode / indices)
///   • Exposure/Annotate/PlateSolve → record the page the user is viewing
///   • LockPositionSet/StarSelected → record the guide-star lock position
///   • StarLost/Version             → ignored
///
/// All state stores are scoped per telescope so multi-instance deployments stay isolated.
/// </summary>
public sealed class AsiAirEventDispatcher
{
    /// <summary>
    /// These collaborators are injected once and shared by every telescope; each call passes the
    /// telescope id so the stores keep telescopes apart.
    /// </summary>
    private readonly IGuidingTelemetrySink _guidingSink;
    private readonly GuideStarStateStore _starStore;
    private readonly AutorunStateStore _autorunStore;
    private readonly ITelescopeEventSink _events;
    private readonly ILogger<AsiAirEventDispatcher> _log;

    public AsiAirEventDispatcher(
        IGuidingTelemetrySink guidingSink,
        GuideStarStateStore starStore,
        AutorunStateStore autorunStore,
        ITelescopeEventSink events,
        ILogger<AsiAirEventDispatcher> log)
    {
        _guidingSink = guidingSink;
        _starStore = starStore;
        _autorunStore = autorunStore;
        _events = events;
        _log = log;
    }

    /// <summary>Dispatch a single event payload given as a raw JSON line.</summary>
    public async Task DispatchAsync(Guid telescopeId, string jsonLine, CancellationToken ct)
    {
        // Blank or whitespace lines are skipped without logging.
        if (string.IsNullOrWhiteSpace(jsonLine)) return;

        JsonDocument doc;
        // Malformed JSON is logged at Debug and swallowed, so one bad line does not end the
        // caller's read loop.
        try { doc = JsonDocument.Parse(jsonLine); }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "AsiAir [{Telescope}]: malformed JSON dropped", telescopeId);
            return;
        }

        // The document is disposed only after the awaited dispatch finishes, because the root
        // element cannot be used once its document is disposed.
        using (doc)
        {
            await DispatchAsync(telescopeId, doc.RootElement, ct);
        }
    }

    public async Task DispatchAsync(Guid telescopeId, JsonElement root, CancellationToken ct)
    {
        // Payloads with no "Event" property, or a non-string one, are dropped silently.
        if (!root.TryGetProperty("Event", out var evtProp) || evtProp.ValueKind != JsonValueKind.String)
            return;

        var name = evtProp.GetString();
        switch (name)
        {
            case "GuideStep":
                await OnGuideStepAsync(telescopeId, root, ct);
                break;
            case "Sequence":
                await OnSequenceAsync(telescopeId, root, ct);
                break;
            case "Exposure":
            case "Annotate":
            case "PlateSolve":
                OnPagedEvent(telescopeId, root);
                break;
            case "LockPositionSet":
            case "StarSelected":
                OnLockPosition(telescopeId, root);
                break;
            case "StarLost":
            case "Version":
                break;
            default:
                // Unrecognized names are logged only at Trace, while StarLost and Version fall
                // through above with no log at all.
                _log.LogTrace("AsiAir [{Telescope}]: ignored event {Name}", telescopeId, name);
                break;
        }
    }

    /// <summary>
    /// Handle an AsiAir "Sequence" event: store the parsed snapshot and publish an autorun update.
    /// </summary>
    public async Task OnSequenceAsync(Guid telescopeId, JsonElement root, CancellationToken ct)
    {
        var snap = ParseSequenceEvent(root);
        if (snap is null) return;

        // Mode transition based on which page the user is currently on. If the user is on the
        // Plan/Create screen, stay there even when a sequence is running.
        var currentPage = _autorunStore.GetPage(telescopeId);
        // Only a recorded page of exactly "plan" keeps plan mode, and GetPage also returns "plan"
        // when no page was recorded. So a telescope with no page events stays "plan", while a last
        // page of "exposure" gives "autorun".
        var mode = currentPage == "plan"
            ? "plan"
            : "autorun";
        // This replaces the "plan" placeholder that ParseSequenceEvent always sets.
        snap = snap with { Mode = mode };

        // The store is updated before publishing, so anything reading it after receiving the
        // update sees the new snapshot.
        _autorunStore.Set(telescopeId, snap);

        var evt = new AutorunUpdateEvent(
            TelescopeId: telescopeId,
            IsRunning: snap.IsRunning,
            Mode: snap.Mode,
            FrameType: snap.FrameType,
            TargetName: snap.TargetName,
            SequenceCurrent: snap.SequenceCurrent,
            SequenceTotal: snap.SequenceTotal,
            FrameCurrent: snap.FrameCurrent,
            FrameTotal: snap.FrameTotal,
            PlanCurrent: snap.PlanCurrent,
            PlanTotal: snap.PlanTotal,
            LastEventState: snap.LastEventState);
        await _events.Publish("AutorunUpdate", evt, ct);

        _log.LogDebug(
            "Autorun [{Telescope}] mode={Mode} frame={Cur}/{Tot} seq={SC}/{ST} type={Type} state={State}",
            telescopeId, snap.Mode, snap.FrameCurrent, snap.FrameTotal,
            snap.SequenceCurrent, snap.SequenceTotal, snap.FrameType, snap.LastEventState);
    }

    private void OnPagedEvent(Guid telescopeId, JsonElement root)
    {
        if (!root.TryGetProperty("page", out var pageProp) ||
            pageProp.ValueKind != JsonValueKind.String) return;

        var page = pageProp.GetString();
        // An empty page string is ignored rather than overwriting the last known page.
        if (string.IsNullOrEmpty(page)) return;

        // Firing an AutorunUpdate here with only a few fields would clobber the indices/frame-type
        // the Sequence handler just set, so we just record the page silently.
        _autorunStore.SetPage(telescopeId, page);
    }

    /// <summary>
    /// Pure JSON → snapshot mapping for the AsiAir "Sequence" event. Returns null when the
    /// payload lacks the target / seq / frame objects.
    /// </summary>
    public static AutorunSnapshot? ParseSequenceEvent(JsonElement root)
    {
        // A missing "state" becomes an empty string and does not reject the event.
        var state = root.TryGetProperty("state", out var s) ? (s.GetString() ?? "") : "";

        // All of target, target.seq and target.seq.frame must exist. Otherwise the method returns
        // null, and OnSequenceAsync then neither stores nor publishes anything.
        if (!root.TryGetProperty("target", out var target)) return null;
        if (!target.TryGetProperty("seq", out var seq)) return null;
        if (!seq.TryGetProperty("frame", out var frame)) return null;

        // The frame type defaults to "light" when current_type is absent or not a string.
        var frameType = "light";
        if (seq.TryGetProperty("current_type", out var t) && t.ValueKind == JsonValueKind.String)
            frameType = t.GetString() ?? "light";

        string? targetName = null;
        if (target.TryGetProperty("current_name", out var tn) && tn.ValueKind == JsonValueKind.String)
            targetName = tn.GetString();

        // Any missing index or total defaults to 0, so 0/0 means the count was not reported.
        int seqCurIdx = seq.TryGetProperty("current_index", out var a) ? a.GetInt32() : 0;
        int seqTotal = seq.TryGetProperty("total", out var b) ? b.GetInt32() : 0;
        int frameCurIdx = frame.TryGetProperty("current_index", out var c) ? c.GetInt32() : 0;
        int frameTotal = frame.TryGetProperty("total", out var d) ? d.GetInt32() : 0;

        // Without progress.cur_plan, both plan counters stay 0.
        int planCur = 0, planTotal = 0;
        if (root.TryGetProperty("progress", out var progress) &&
            progress.TryGetProperty("cur_plan", out var curPlan))
        {
            // Adding 1 to lapse makes it one-based, so lapse 2 gives PlanCurrent 3.
            if (curPlan.TryGetProperty("lapse", out var lapse)) planCur = lapse.GetInt32() + 1;
            if (curPlan.TryGetProperty("total", out var ptotal)) planTotal = ptotal.GetInt32();
        }

        // Any snapshot this parser returns is marked as running. No path here produces IsRunning
        // false.
        return new AutorunSnapshot(
            IsRunning: true,
            Mode: "plan",
            FrameType: frameType,
            TargetName: targetName,
            SequenceCurrent: seqCurIdx,
            SequenceTotal: seqTotal,
            FrameCurrent: frameCurIdx,
            FrameTotal: frameTotal,
            PlanCurrent: planCur,
            PlanTotal: planTotal,
            LastEventState: state);
    }

    private void OnLockPosition(Guid telescopeId, JsonElement root)
    {
        // Both X and Y must be present and numeric. If either is missing or not a number, the lock
        // position stays unchanged.
        if (!root.TryGetProperty("X", out var xp) || !root.TryGetProperty("Y", out var yp))
            return;
        if (!xp.TryGetDouble(out var x) || !yp.TryGetDouble(out var y))
            return;
        _starStore.SetLockPosition(telescopeId, x, y);
        _log.LogDebug("AsiAir [{Telescope}] lock position → ({X:0.0}, {Y:0.0})", telescopeId, x, y);
    }

    /// <summary>
    /// Property matching is case-sensitive, so JSON names must match GuideStepEvent's mapping
    /// exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// The work is synchronous. It returns a completed Task so the dispatcher can await it like the
    /// Sequence handler.
    /// </summary>
    private Task OnGuideStepAsync(Guid telescopeId, JsonElement root, CancellationToken ct)
    {
        GuideStepEvent? step;
        try
        {
            // Deserialization starts from the root element that was already parsed, not from the
            // raw text.
            step = JsonSerializer.Deserialize<GuideStepEvent>(root, JsonOpts);
        }
        catch (JsonException ex)
        {
            // A failed deserialize is logged at Debug and the step is dropped, so no guide sample
            // is submitted.
            _log.LogDebug(ex, "AsiAir [{Telescope}]: GuideStep deserialize failed", telescopeId);
            return Task.CompletedTask;
        }
        // A null result, for example from a JSON null, is also dropped.
        if (step is null) return Task.CompletedTask;

        // Each field is copied from the step into the sample one to one. The raw RA and Dec
        // distances fill the arcsecond error fields.
        _guidingSink.Submit(telescopeId, new GuideSample(
            Frame:         step.Frame,
            Time:          step.Time,
            RaErrorArcsec: step.RaDistanceRaw,
            DecErrorArcsec: step.DecDistanceRaw,
            AvgDistArcsec: step.AvgDist,
            Snr:           step.Snr,
            IsSettle:      step.IsSettle,
            IsDither:      step.IsDither));

        _log.LogDebug("AsiAir [{Telescope}] GuideStep frame={Frame} RA={Ra:0.000}\" DEC={Dec:0.000}\"",
            telescopeId, step.Frame, step.RaDistanceRaw, step.DecDistanceRaw);
        return Task.CompletedTask;
    }
}
