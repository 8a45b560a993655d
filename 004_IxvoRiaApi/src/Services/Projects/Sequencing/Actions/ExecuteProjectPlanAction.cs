/*
 * Runs one Project capture allocation as a sequence action on a bound telescope. It checks its
 * inputs with the execution coordinator and confirms device capabilities. It then works through a
 * fixed series of preparation phases, then loops over the plan entries and captures frames while
 * the coordinator still reports safe frames for each goal. After each phase it writes a small
 * checkpoint through the context and takes a fresh coordinator snapshot, returning that snapshot's
 * report early if a stop was requested. Each frame is armed as an intent with the coordinator
 * before capture and marked completed only when the camera's frame-completed callback fires;
 * recovery relies on the coordinator snapshot rather than the checkpoint.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

public sealed class ExecuteProjectPlanAction
{
    /// <summary>
    /// These names are shared by the descriptor built in the constructor and by the input and
    /// output lookups in ExecuteAsync, so renaming one changes the port contract for every sequence
    /// that binds them.
    /// </summary>
    public const string ActionTypeId = "ExecuteProjectPlan";
    public const string TargetNameParameter = "TargetName";
    public const string TargetParameter = "Target";
    public const string CapturePlanParameter = "CapturePlan";
    public const string AcquisitionSettingsParameter = "AcquisitionSettings";
    public const string CaptureReportParameter = "CaptureReport";

    /// <summary>
    /// The coordinator is the authority for frame counts, stop requests and capture intents; every
    /// decision below is based on its snapshots, not on local counters.
    /// </summary>
    private ProjectPlanExecutionCoordinator _executions;
    private ActiveCaptureRegistry _captures;
    /// <summary>
    /// Used only by ShouldAutofocus to measure the interval since the last autofocus.
    /// </summary>
    private TimeProvider _timeProvider;

    public ExecuteProjectPlanAction(ProjectPlanExecutionCoordinator executions, ActiveCaptureRegistry captures, TimeProvider timeProvider)
    {
        _executions = executions;
        _captures = captures;
        _timeProvider = timeProvider;
        // RequiredOperation names the same Camera.CaptureAndSave operation that
        // RequireCapabilities checks again at run time.
        Descriptor = new SequenceActionDescriptor(
            ActionTypeId, "Camera", "Execute Project Plan", "telescope",
            "Runs one capability-checked Project capture allocation on the bound telescope.",
            [
                new(TargetNameParameter, ParameterDirection.In, "String"),
                new(TargetParameter, ParameterDirection.In, "ObjectCoordinates"),
                new(CapturePlanParameter, ParameterDirection.In, "ProjectCapturePlan"),
                new(AcquisitionSettingsParameter, ParameterDirection.In, "ProjectAcquisitionSettings"),
                new(CaptureReportParameter, ParameterDirection.Out, "ProjectCaptureReport", false)
            ],
            SequencePorts.Single, RestartPolicy.Verify, RequiresRig: true,
            RequiredOperation: "Camera.CaptureAndSave", Role: SequenceActionRole.Action,
            WatcherInterruption: WatcherInterruptionPolicy.DeferUntilComplete);
    }

    public SequenceActionDescriptor Descriptor { get; }

    /// <summary>
    /// Returns the report from the coordinator snapshot at the point it stops, whether that is an
    /// early stop, no remaining frames, or the end of all entries. It throws
    /// InvalidOperationException when the run has no Project execution or telescope, or when a
    /// capability or filter check fails.
    /// </summary>
    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // A missing ProjectExecutionId means the step was not started by a Project, so nothing can
        // be charged against an allocation.
        var executionId = ctx.ProjectExecutionId ?? throw new InvalidOperationException(
            "Execute Project Plan can run only from a Project-launched sequence. Choose this action through Projects rather than adding it to a user sequence.");
        var telescopeId = ctx.TelescopeId ?? throw new InvalidOperationException("A Project acquisition must be bound to a telescope.");
        // The trimmed name is reused in the slew message, the arm request and the capture spec, so
        // all three see the same value.
        var targetName = ctx.RequireInput(TargetNameParameter).AsString().Trim();
        var target = ctx.RequireInput(TargetParameter).AsObject<ObjectCoordinates>(ctx.Types);
        var plan = ctx.RequireInput(CapturePlanParameter).AsObject<ProjectCapturePlan>(ctx.Types);
        var settings = ctx.RequireInput(AcquisitionSettingsParameter).AsObject<ProjectAcquisitionSettings>(ctx.Types);
        // The checkpoint is read before validation; a missing, unreadable or wrong-version
        // checkpoint becomes a fresh one at phase None with zero frames.
        var checkpoint = ReadCheckpoint(ctx.CheckpointJson);
        var snapshot = await _executions.ValidateAsync(ctx.InstanceId, executionId, telescopeId, targetName, target, plan, settings, ct);
        // When nothing is left or a stop is pending, the report is returned before any capability
        // check or device action.
        if (snapshot.StopRequested || !snapshot.HasRemainingSafeFrames) return Result(ctx, snapshot.Report());
        // Checking capabilities before cooling or slewing means a missing operation fails the step
        // before the rig has moved.
        RequireCapabilities(ctx, plan, settings);

        // Every phase ends the same way: it records the phase name and confirmed frame count,
        // takes a new snapshot and returns early on a stop. The phases run again on a resumed
        // attempt; only the preparation autofocus consults the checkpoint.
        checkpoint = await FinishPhaseAsync(ctx, checkpoint, PreparationPhase.Readiness, snapshot.CompletedFrames, ct);
        snapshot = await _executions.SnapshotAsync(executionId, ct); if (snapshot.StopRequested) return Result(ctx, snapshot.Report());

        IFilterWheelOps? wheel = null;
        // Each distinct named filter must appear in the wheel's reported names under ordinal
        // comparison, so "Ha" and "HA" are different filters; the error lists what is installed.
        if (plan.Entries.Any(x => x.SelectionMode == ProjectChannelSelectionMode.SelectNamedFilter))
        {
            wheel = await ctx.Devices.GetAsync<IFilterWheelOps>();
            var names = await wheel.GetFilterNamesAsync(ct);
            foreach (var filter in plan.Entries.Where(x => x.SelectionMode == ProjectChannelSelectionMode.SelectNamedFilter).Select(x => x.DeviceFilterName).Distinct(StringComparer.Ordinal))
                if (!names.Contains(filter, StringComparer.Ordinal)) throw new InvalidOperationException($"Project filter '{filter}' is not installed on this telescope. Available filters: {string.Join(", ", names)}.");
        }
        // With no target temperature, cooling is skipped but the Cooling phase is still recorded.
        if (settings.CameraTemperatureC is { } temperature)
        {
            await ctx.ReportProgressAsync($"Cooling the Project camera to {temperature:0.#} °C…", ct);
            var cooling = await ctx.Devices.GetAsync<ICameraOps>();
            await cooling.CoolToAsync(temperature, 0.2, TimeSpan.FromMinutes(15), ct);
        }
        checkpoint = await FinishPhaseAsync(ctx, checkpoint, PreparationPhase.Cooling, snapshot.CompletedFrames, ct);
        snapshot = await _executions.SnapshotAsync(executionId, ct); if (snapshot.StopRequested) return Result(ctx, snapshot.Report());

        IGuidingOps? guiding = null;
        // Guiding is stopped only when the rig supports it, and the resolved instance is kept so
        // later starts and dithers reuse it.
        if (ctx.Devices.RunSupports("Guiding.Stop"))
        {
            await ctx.ReportProgressAsync("Stopping guiding before the Project slew…", ct);
            guiding = await ctx.Devices.GetAsync<IGuidingOps>(); await guiding.StopAsync(ct);
        }
        checkpoint = await FinishPhaseAsync(ctx, checkpoint, PreparationPhase.GuidingStopped, snapshot.CompletedFrames, ct);
        snapshot = await _executions.SnapshotAsync(executionId, ct); if (snapshot.StopRequested) return Result(ctx, snapshot.Report());

        await ctx.ReportProgressAsync($"Slewing to Project target {targetName}…", ct);
        var mount = await ctx.Devices.GetAsync<IMountOps>();
        await mount.SlewAsync(target, settings.Centering, ct);
        checkpoint = await FinishPhaseAsync(ctx, checkpoint, PreparationPhase.Slewed, snapshot.CompletedFrames, ct);
        snapshot = await _executions.SnapshotAsync(executionId, ct); if (snapshot.StopRequested) return Result(ctx, snapshot.Report());

        // A policy other than Disabled runs autofocus only where the rig supports it; a Required
        // policy has already been enforced by RequireCapabilities.
        var autofocusAvailable = settings.AutofocusPolicy != ProjectSubsystemPolicy.Disabled
            && ctx.Devices.RunSupports("Focuser.Autofocus");
        if (autofocusAvailable)
        {
            // On a resumed attempt whose checkpoint already reached Autofocused or a later phase,
            // the preparation autofocus is not repeated.
            if (ShouldAutofocus(snapshot, settings, preparation: true, resumedAutofocusAlreadyCompleted: ctx.IsResumedAttempt && PhaseAtLeast(checkpoint, PreparationPhase.Autofocused)))
            {
                await RunAutofocusAsync(ctx, snapshot.AssignmentId, ct);
                snapshot = await _executions.SnapshotAsync(executionId, ct);
            }
        }
        checkpoint = await FinishPhaseAsync(ctx, checkpoint, PreparationPhase.Autofocused, snapshot.CompletedFrames, ct);
        snapshot = await _executions.SnapshotAsync(executionId, ct); if (snapshot.StopRequested) return Result(ctx, snapshot.Report());

        var guidingAvailable = settings.GuidingPolicy != ProjectSubsystemPolicy.Disabled
            && ctx.Devices.RunSupports("Guiding.Start");
        if (guidingAvailable)
        {
            await ctx.ReportProgressAsync("Starting guiding for Project acquisition…", ct);
            guiding ??= await ctx.Devices.GetAsync<IGuidingOps>();
            await guiding.StartAsync(ct);
        }
        checkpoint = await FinishPhaseAsync(ctx, checkpoint, PreparationPhase.GuidingStarted, snapshot.CompletedFrames, ct);
        snapshot = await _executions.SnapshotAsync(executionId, ct); if (snapshot.StopRequested) return Result(ctx, snapshot.Report());

        // The selected filter is tracked only within this call, so the first named-filter entry
        // always issues a select even if the wheel is already there.
        string? selectedFilter = null;
        ICameraOps? captureCamera = null;
        // The inner loop captures frames for one entry until its goal has no safe frames left, a
        // stop is requested, or arming fails; in the last case the next entry is tried.
        foreach (var entry in plan.Entries)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                snapshot = await _executions.SnapshotAsync(executionId, ct);
                // The snapshot is refreshed every pass because the coordinator's counts can change
                // between frames.
                if (snapshot.StopRequested || snapshot.RemainingSafeFrames(entry.GoalId) == 0) break;
                if (entry.SelectionMode == ProjectChannelSelectionMode.SelectNamedFilter && !string.Equals(selectedFilter, entry.DeviceFilterName, StringComparison.Ordinal))
                {
                    wheel ??= await ctx.Devices.GetAsync<IFilterWheelOps>();
                    await ctx.ReportProgressAsync($"Selecting the {entry.DeviceFilterName} filter for {entry.ChannelCode}…", ct);
                    await wheel.SelectAsync(entry.DeviceFilterName, ct);
                    selectedFilter = entry.DeviceFilterName;
                }
                // With preparation false, only the interval rule can trigger autofocus here;
                // without an interval this never fires.
                if (autofocusAvailable && ShouldAutofocus(snapshot, settings, false, false))
                {
                    await RunAutofocusAsync(ctx, snapshot.AssignmentId, ct);
                    snapshot = await _executions.SnapshotAsync(executionId, ct);
                    if (snapshot.StopRequested) break;
                }
                // For example, with EveryFrames 5, 10 completed frames and a last dither at 5, it
                // dithers and records 10. Saving that with CancellationToken.None keeps the record
                // after cancellation, so a resume does not dither again at 10.
                if (settings.Dither.Enabled && snapshot.CompletedFrames > 0
                    && snapshot.CompletedFrames % settings.Dither.EveryFrames == 0
                    && checkpoint.LastDitherAfterFrames < snapshot.CompletedFrames)
                {
                    guiding ??= await ctx.Devices.GetAsync<IGuidingOps>();
                    await ctx.ReportProgressAsync($"Dithering after {snapshot.CompletedFrames} completed Project frames…", ct);
                    await guiding.DitherAsync(settings.Dither, ct);
                    checkpoint = checkpoint with { LastDitherAfterFrames = snapshot.CompletedFrames, CompletedFrames = snapshot.CompletedFrames };
                    await ctx.SetCheckpointAsync(checkpoint, CancellationToken.None);
                    snapshot = await _executions.SnapshotAsync(executionId, ct);
                    if (snapshot.StopRequested) break;
                }
                captureCamera ??= await ctx.Devices.GetAsync<ICameraOps>();
                // A last snapshot just before arming narrows the window in which a stop could
                // arrive after the prior checks.
                snapshot = await _executions.SnapshotAsync(executionId, ct);
                if (snapshot.StopRequested) break;
                var intent = await _executions.TryArmAsync(new ProjectCaptureIntentArmRequest(
                    executionId, entry.GoalId, ctx.TelescopeId, ctx.ControllerId, ctx.InstanceId,
                    ctx.StepRunId, entry.ChannelId, entry.DeviceFilterName,
                    entry.ExposureSeconds, entry.Gain, targetName), ct);
                // A null intent means the coordinator refused another frame for this goal, so this
                // entry ends.
                if (intent is null) break;
                await ctx.ReportProgressAsync($"Capturing {entry.ChannelCode} frame at {entry.ExposureSeconds:0.###} s…", ct);
                checkpoint = await CaptureOneAsync(ctx, captureCamera, intent, entry, targetName, checkpoint, ct);
                // Cancellation is not passed here so the count just recorded by CaptureOneAsync is
                // still observed; the next pass checks the token.
                snapshot = await _executions.SnapshotAsync(executionId, CancellationToken.None);
                if (snapshot.StopRequested) break;
                // Requiring remaining safe frames avoids a dither after the final frame, and the
                // LastDitherAfterFrames guard stops the pre-capture branch from dithering again at
                // the same count.
                if (settings.Dither.Enabled && snapshot.HasRemainingSafeFrames
                    && snapshot.CompletedFrames % settings.Dither.EveryFrames == 0
                    && checkpoint.LastDitherAfterFrames < snapshot.CompletedFrames)
                {
                    guiding ??= await ctx.Devices.GetAsync<IGuidingOps>();
                    await ctx.ReportProgressAsync($"Dithering after {snapshot.CompletedFrames} completed Project frames…", ct);
                    await guiding.DitherAsync(settings.Dither, ct);
                    checkpoint = checkpoint with { LastDitherAfterFrames = snapshot.CompletedFrames, CompletedFrames = snapshot.CompletedFrames };
                    await ctx.SetCheckpointAsync(checkpoint, CancellationToken.None);
                }
            }
            // A stop ends all remaining entries, not just the current one.
            if (snapshot.StopRequested) break;
        }
        snapshot = await _executions.SnapshotAsync(executionId, CancellationToken.None);
        return Result(ctx, snapshot.Report());
    }

    /// <summary>
    /// Recovery reports Completed when the coordinator shows nothing left or a stop, so the step is
    /// not rerun. Otherwise NotStarted lets ExecuteAsync run again, with the coordinator limiting
    /// it to frames that are still safe.
    /// </summary>
    public async Task<RecoveryOutcome> TryRecoverAsync(SequenceActionRecoveryContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.ProjectExecutionId is not { } executionId)
            return RecoveryOutcome.Unknown("The interrupted Execute Project Plan step has no Project execution identity.");
        var snapshot = await _executions.SnapshotForInstanceAsync(ctx.InstanceId, executionId, ct);
        var output = Output(ctx.Types, snapshot.Report());
        if (!snapshot.HasRemainingSafeFrames || snapshot.StopRequested)
            return RecoveryOutcome.Completed(output, "Out", snapshot.StopRequested
                ? "The Project requested a graceful stop while IxvoRia was unavailable."
                : "Every allocation is confirmed or protected by an uncertain capture intent; no frame will be repeated.");
        return RecoveryOutcome.NotStarted($"{snapshot.CompletedFrames} frame(s) are confirmed; the Project action will resume only the safely available allocation.");
    }

    /// <summary>
    /// Persistence is started before capture and waits on a completion signal that the camera's
    /// OnFrameCompleted callback sets. RunContinuationsAsynchronously keeps that persistence work
    /// off the callback's thread. The registration stays open until persistence finishes on
    /// success, and it is disposed before either catch block runs.
    /// </summary>
    private async Task<Checkpoint> CaptureOneAsync(SequenceActionContext ctx, ICameraOps camera, ProjectCaptureIntent intent,
        ProjectCapturePlanEntry entry, string targetName, Checkpoint checkpoint, CancellationToken ct)
    {
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var persisted = PersistCompletionAsync(ctx, intent.Id, checkpoint, completed.Task);
        try
        {
            using var registration = _captures.Begin(
                ctx.TelescopeId, ctx.ControllerId, ctx.InstanceId, ctx.StepRunId,
                intent.ExecutionId, intent.GoalId, intent.Id);
            await camera.CaptureAndSaveAsync(new CaptureSpec(
                entry.ExposureSeconds, entry.Gain, "Light", targetName, 1,
                OnFrameCompleted: _ => completed.TrySetResult()), ct);
            // A camera that returns without the callback has not confirmed the frame, so this
            // throws into the general failure path, which expires the intent.
            if (!completed.Task.IsCompleted)
                throw new InvalidOperationException("The camera returned without confirming that the Project frame completed.");
            return await persisted;
        }
        catch (OperationCanceledException)
        {
            // On cancellation, an already confirmed frame is still persisted. Otherwise the signal
            // is cancelled and the intent is left as it is; the intent is not expired as in the
            // general path below.
            if (completed.Task.IsCompletedSuccessfully) await persisted;
            else { completed.TrySetCanceled(); await ObserveCanceledAsync(persisted); }
            throw;
        }
        catch
        {
            if (completed.Task.IsCompletedSuccessfully) await persisted;
            else
            {
                completed.TrySetCanceled();
                await ObserveCanceledAsync(persisted);
                // Expiry ignores the caller's token so an unconfirmed intent is released even
                // while the step is failing.
                await _executions.ExpireAsync(intent.Id, CancellationToken.None);
            }
            throw;
        }
    }

    /// <summary>
    /// Cancelling the signal makes this await throw OperationCanceledException, which
    /// ObserveCanceledAsync absorbs. Once the frame is confirmed, all writes use
    /// CancellationToken.None so the count cannot be lost halfway. ProjectExecutionId relies on the
    /// check made at the start of ExecuteAsync.
    /// </summary>
    private async Task<Checkpoint> PersistCompletionAsync(SequenceActionContext ctx, Guid intentId, Checkpoint checkpoint, Task signal)
    {
        await signal;
        await _executions.MarkExposureCompletedAsync(intentId, CancellationToken.None);
        var completed = await _executions.SnapshotAsync(ctx.ProjectExecutionId!.Value, CancellationToken.None);
        var updated = checkpoint with { CompletedFrames = completed.CompletedFrames };
        await ctx.SetCheckpointAsync(updated, CancellationToken.None);
        return updated;
    }

    private async Task RunAutofocusAsync(SequenceActionContext ctx, Guid assignmentId, CancellationToken ct)
    {
        await ctx.ReportProgressAsync("Running Project autofocus…", ct);
        var focuser = await ctx.Devices.GetAsync<IFocuserOps>();
        await focuser.AutofocusAsync(ct);
        // The autofocus time is recorded only after the focuser returns, so a failed or cancelled
        // run leaves the previous time in place.
        await _executions.RecordAutofocusAsync(assignmentId, CancellationToken.None);
    }

    /// <summary>
    /// Without an interval, autofocus happens only during preparation, when there has been none yet
    /// or the last one came before this execution was created. With an interval the preparation
    /// flag is ignored: with 30 minutes and a last autofocus 31 minutes ago, 31 ≥ 30 gives true.
    /// </summary>
    private bool ShouldAutofocus(ProjectPlanExecutionSnapshot snapshot, ProjectAcquisitionSettings settings, bool preparation, bool resumedAutofocusAlreadyCompleted)
    {
        if (resumedAutofocusAlreadyCompleted) return false;
        if (settings.AutofocusEveryMinutes is not { } minutes)
            return preparation && snapshot.LastAutofocusAt is not { } last
                ? true
                : preparation && snapshot.LastAutofocusAt is { } initial && initial < snapshot.ExecutionCreatedAt;
        return snapshot.LastAutofocusAt is not { } previous
            || _timeProvider.GetUtcNow() - previous >= TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Guiding.Start is required whenever dithering is enabled, even if the guiding policy is not
    /// Required. Autofocus is demanded only under the Required policy.
    /// </summary>
    private static void RequireCapabilities(SequenceActionContext ctx, ProjectCapturePlan plan, ProjectAcquisitionSettings settings)
    {
        void Require(string operation, string purpose)
        {
            if (!ctx.Devices.RunSupports(operation))
                throw new InvalidOperationException($"This telescope cannot {purpose} because '{operation}' is unavailable.");
        }

        Require("Camera.CaptureAndSave", "capture and save Project frames");
        Require("Mount.Slew", "slew to the Project target");
        if (settings.CameraTemperatureC is not null) Require("Camera.CoolTo", "cool the Project camera");
        if (settings.Centering.Enabled) Require("Mount.Center", "plate-solve and centre the Project target");
        if (plan.Entries.Any(x => x.SelectionMode == ProjectChannelSelectionMode.SelectNamedFilter))
        {
            Require("FilterWheel.Select", "select the Project filters");
            Require("FilterWheel.GetFilterNames", "verify the installed Project filters");
        }
        if (settings.GuidingPolicy == ProjectSubsystemPolicy.Required || settings.Dither.Enabled) Require("Guiding.Start", "start guiding for Project acquisition");
        if (settings.Dither.Enabled) Require("Guiding.Dither", "dither between Project frames");
        if (settings.AutofocusPolicy == ProjectSubsystemPolicy.Required) Require("Focuser.Autofocus", "run Project autofocus");
    }

    /// <summary>
    /// Unlike the other checkpoint writes, this passes the caller's token, so a phase record can be
    /// lost to cancellation.
    /// </summary>
    private static async Task<Checkpoint> FinishPhaseAsync(SequenceActionContext ctx, Checkpoint checkpoint, PreparationPhase phase, int completedFrames, CancellationToken ct)
    {
        var updated = checkpoint with { CompletedPreparationPhase = phase.ToString(), CompletedFrames = completedFrames };
        await ctx.SetCheckpointAsync(updated, ct); return updated;
    }

    /// <summary>
    /// Relies on the enum's declaration order; an unparseable phase name counts as not reached.
    /// </summary>
    private static bool PhaseAtLeast(Checkpoint checkpoint, PreparationPhase phase)
        => Enum.TryParse(checkpoint.CompletedPreparationPhase, out PreparationPhase completed) && completed >= phase;

    /// <summary>
    /// Only version 1 is accepted; any other version, a null result or malformed JSON falls back to
    /// a fresh checkpoint. Frame durability is left to the coordinator.
    /// </summary>
    private static Checkpoint ReadCheckpoint(string json)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var checkpoint = JsonSerializer.Deserialize<Checkpoint>(json, SequenceValueTypeRegistry.JsonOptions);
                if (checkpoint is { Version: 1 }) return checkpoint;
            }
            catch (JsonException)
            {
                // A corrupt advisory checkpoint cannot justify repeating capture durability.
            }
        }
        return new Checkpoint(1, PreparationPhase.None.ToString(), 0, 0);
    }

    /// <summary>
    /// Every path in ExecuteAsync leaves through the single "Out" port with the report as its only
    /// output.
    /// </summary>
    private static SequenceActionResult Result(SequenceActionContext ctx, ProjectCaptureReport report)
        => new(Output(ctx.Types, report), "Out");

    /// <summary>
    /// The ordinal key is CaptureReportParameter, matching the Out parameter declared in the
    /// descriptor.
    /// </summary>
    private static IReadOnlyDictionary<string, SequenceValue> Output(SequenceValueTypeRegistry types, ProjectCaptureReport report)
        => new Dictionary<string, SequenceValue>(StringComparer.Ordinal) { [CaptureReportParameter] = SequenceValue.FromObject("ProjectCaptureReport", report, types) };

    /// <summary>
    /// Only cancellation is absorbed; any other exception from persistence still propagates to the
    /// caller.
    /// </summary>
    private static async Task ObserveCanceledAsync(Task task)
    {
        try { await task; }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The member order defines phase progress for PhaseAtLeast, so new phases must be inserted in
    /// run order.
    /// </summary>
    private enum PreparationPhase { None, Readiness, Cooling, GuidingStopped, Slewed, Autofocused, GuidingStarted }
    /// <summary>
    /// Version must stay 1 for ReadCheckpoint to accept a stored checkpoint; changing the shape
    /// without changing that check would load old data as new.
    /// </summary>
    private sealed record Checkpoint(int Version, string CompletedPreparationPhase, int CompletedFrames, int LastDitherAfterFrames);
}
