/*
 * Drives a Project capture loop. On every entry it validates the durable execution against the
 * visible inputs, records any newly finished autofocus, and, when re-entered through Continue,
 * checks that the last Body pass captured or deliberately skipped its frame. It then emits the
 * first plan entry that still has safe frames on Body, or the capture report on Done. Two kinds of
 * hidden state link the passes: a per-item checkpoint written before Body, and a per-goal skip
 * flag that Body paths set through RecordSkippedCapture.
 */
using System.Text.Json;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

/// <summary>
/// The coordinator owns the durable execution counts that every decision here reads, and the time
/// provider is used only for interval-based autofocus timing.
/// </summary>
public sealed class ProjectAllocationLoopAction(
    ProjectPlanExecutionCoordinator executions,
    TimeProvider timeProvider) : ISequenceAction
{
    public const string ActionTypeId = "ProjectAllocationLoop";
    public const string FrameParameter = "AllocatedFrame";
    public const string SelectFilterParameter = "SelectFilter";
    public const string DeviceFilterParameter = "DeviceFilter";
    public const string AutofocusDueParameter = "AutofocusDue";
    public const string LastAutofocusAtParameter = "LastAutofocusAt";
    public const string CaptureReportParameter = "CaptureReport";

    /// <summary>
    /// Only CaptureReport is written on Done, and the other four outputs are written only on Body,
    /// so wiring downstream of each port must read the matching outputs.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        "Control Flow",
        "Allocate Next Project Frame",
        "repeat",
        "Yields the next safely available Project frame; wire the capture body back to Continue.",
        [
            .. ProjectSequenceInputs.Parameters,
            new SequenceParameterDescriptor(
                LastAutofocusAtParameter, ParameterDirection.In, "DateTime", true,
                Description: "Most recent autofocus completion in this durable sequence run."),
            new SequenceParameterDescriptor(
                FrameParameter, ParameterDirection.Out, "ProjectAllocatedFrame"),
            new SequenceParameterDescriptor(
                SelectFilterParameter, ParameterDirection.Out, "Bool"),
            new SequenceParameterDescriptor(
                DeviceFilterParameter, ParameterDirection.Out, "String"),
            new SequenceParameterDescriptor(
                AutofocusDueParameter, ParameterDirection.Out, "Bool"),
            new SequenceParameterDescriptor(
                CaptureReportParameter, ParameterDirection.Out, "ProjectCaptureReport")
        ],
        ["Body", "Done"],
        RestartPolicy.Rerun,
        WatcherInterruption: WatcherInterruptionPolicy.DeferUntilComplete);

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Both IDs are needed to locate the durable allocation, and a sequence not launched from a
        // Project has neither.
        if (ctx.ProjectExecutionId is not { } executionId || ctx.TelescopeId is not { } telescopeId)
        {
            throw new InvalidOperationException(
                "Project Allocation Loop can run only inside a Project-launched telescope sequence.");
        }

        var request = ProjectSequenceInputs.Read(ctx);
        var plan = request.CapturePlan;
        var settings = request.AcquisitionSettings;
        // The validated snapshot is the single source of frame and intent counts for the rest of
        // this pass.
        var snapshot = await executions.ValidateAsync(
            ctx.InstanceId,
            executionId,
            telescopeId,
            request.TargetName,
            request.Target,
            plan,
            settings,
            ct);

        var autofocusCompletedAt = ctx.RequireInput(LastAutofocusAtParameter).AsDateTime();
        // Values at or before the Unix epoch count as "no autofocus yet". Otherwise the time is
        // recorded only when it is newer than the acknowledged time, for example an input of 10:30
        // against an acknowledged 10:00; an input of 10:00 records nothing. Re-snapshotting
        // afterwards lets ShouldAutofocus see the new time.
        if (autofocusCompletedAt > DateTimeOffset.UnixEpoch &&
            (snapshot.LastAutofocusAt is not { } acknowledgedAt || autofocusCompletedAt > acknowledgedAt))
        {
            await executions.RecordAutofocusAsync(snapshot.AssignmentId, ct);
            snapshot = await executions.SnapshotAsync(executionId, ct);
        }

        var stateKey = StateKey(ctx.ItemId);
        // Continue means a Body pass has returned, so the checkpoint written before that pass must
        // still exist.
        if (ctx.EnteredPort == "Continue")
        {
            var completed = ReadState(ctx, stateKey) ??
                            throw new InvalidOperationException(
                                "The Project allocation body returned without a durable allocation checkpoint.");
            // When the checkpoint holds an intent baseline, a rise in intents counts as a capture,
            // for example 4 before and 5 now. A checkpoint without a baseline falls back to
            // comparing safe consumed frames.
            var captureSubmitted = completed.IntentsBefore is { } intentsBefore
                ? snapshot.IntentCount(completed.GoalId) > intentsBefore
                : snapshot.SafeConsumedFrames(completed.GoalId) > completed.SafeConsumedBefore;
            var skipKey = SkippedCaptureKey(completed.GoalId);
            var captureSkipped = ctx.TryGetHiddenState(skipKey, out var skip) &&
                                 skip.ValueKind is JsonValueKind.True;
            // The skip flag is cleared as soon as it is read, so it can excuse only one pass.
            ctx.SetHiddenState(skipKey, null);
            // A pending stop excuses a missing capture, so a Body that stopped early does not fail
            // here.
            if (!snapshot.StopRequested && !captureSubmitted && !captureSkipped)
            {
                throw new InvalidOperationException(
                    "The Project allocation body returned without capturing its allocated frame. " +
                    "Every Body path must execute Capture Allocated Project Frame exactly once.");
            }
        }

        if (!snapshot.StopRequested)
        {
            // Entries are scanned in plan order and the first with remaining safe frames wins, so
            // earlier goals are drained before later ones.
            foreach (var entry in plan.Entries)
            {
                var remaining = snapshot.RemainingSafeFrames(entry.GoalId);
                if (remaining <= 0) continue;

                var safeConsumed = snapshot.SafeConsumedFrames(entry.GoalId);
                // The frame number is safe consumed plus one out of the entry's frame total; with
                // 3 of 10 consumed, this emits frame 4 of 10.
                var allocated = new ProjectAllocatedFrame(
                    1,
                    entry.GoalId,
                    entry.ChannelId,
                    entry.ChannelCode,
                    entry.SelectionMode,
                    entry.DeviceFilterName,
                    entry.ExposureSeconds,
                    entry.Gain,
                    safeConsumed + 1,
                    entry.Frames);
                // A stale skip flag is cleared before Body runs, and the checkpoint stores the
                // baselines that the next Continue entry compares against.
                ctx.SetHiddenState(SkippedCaptureKey(entry.GoalId), null);
                ctx.SetHiddenState(stateKey, new LoopState(1, entry.GoalId, safeConsumed, snapshot.IntentCount(entry.GoalId)));
                return new SequenceActionResult(new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
                {
                    [FrameParameter] = SequenceValue.FromObject(
                        "ProjectAllocatedFrame", allocated, ctx.Types),
                    [SelectFilterParameter] = SequenceValue.FromBool(
                        entry.SelectionMode == Models.Projects.ProjectChannelSelectionMode.SelectNamedFilter),
                    [DeviceFilterParameter] = SequenceValue.FromString(entry.DeviceFilterName ?? string.Empty),
                    [AutofocusDueParameter] = SequenceValue.FromBool(ShouldAutofocus(request, snapshot))
                }, "Body");
            }
        }

        // Clearing the checkpoint means any later Continue entry without a fresh Body allocation
        // throws.
        ctx.SetHiddenState(stateKey, null);
        return new SequenceActionResult(new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
        {
            [CaptureReportParameter] = SequenceValue.FromObject(
                "ProjectCaptureReport", snapshot.Report(), ctx.Types)
        }, "Done");
    }

    /// <summary>
    /// With an interval, autofocus is due when none has happened or enough minutes have passed;
    /// with 30 minutes and a last focus at 10:00, 10:29 gives false and 10:30 gives true. Without
    /// an interval, it is due only when there is no focus or the last one predates the execution,
    /// so it happens once per execution.
    /// </summary>
    private bool ShouldAutofocus(ProjectSequenceRequest request, ProjectPlanExecutionSnapshot snapshot)
    {
        if (!request.AutofocusEnabled) return false;
        var now = timeProvider.GetUtcNow();
        return request.AutofocusEveryMinutes is { } minutes
            ? snapshot.LastAutofocusAt is { } lastFocus
                ? now - lastFocus >= TimeSpan.FromMinutes(minutes)
                : true
            : snapshot.LastAutofocusAt is { } createdFocus
                ? createdFocus < snapshot.ExecutionCreatedAt
                : true;
    }

    /// <summary>
    /// The key includes the item ID, so each loop item keeps a separate checkpoint.
    /// </summary>
    private static string StateKey(Guid itemId) => $"__project-allocation:{itemId}";

    /// <summary>
    /// Lets a Body path mark its allocated frame as deliberately not captured, which satisfies the
    /// Continue check for that goal once.
    /// </summary>
    internal static void RecordSkippedCapture(SequenceActionContext ctx, Guid goalId)
    {
        ctx.SetHiddenState(SkippedCaptureKey(goalId), true);
    }

    private static string SkippedCaptureKey(Guid goalId) => $"__project-skipped-capture:{goalId}";

    /// <summary>
    /// A checkpoint that is missing, unreadable or of another version yields null, which makes a
    /// Continue entry throw instead of guessing baselines.
    /// </summary>
    private static LoopState? ReadState(SequenceActionContext ctx, string key)
    {
        if (!ctx.TryGetHiddenState(key, out var element)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<LoopState>(
                element, SequenceValueTypeRegistry.JsonOptions);
            return state?.Version == 1 ? state : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// IntentsBefore defaults to null so that checkpoints without it still deserialize and use the
    /// safe-consumed comparison.
    /// </summary>
    private sealed record LoopState(int Version, Guid GoalId, int SafeConsumedBefore, int? IntentsBefore = null);
}
