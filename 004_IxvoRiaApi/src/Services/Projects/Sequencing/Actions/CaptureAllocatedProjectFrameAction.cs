/*
 * Takes one exposure for a frame handed in by a Project allocation loop, with durable records
 * around the shutter. ExecuteAsync checks for a stop request, then asks the execution coordinator
 * to arm a capture intent. Only after that does it open the shutter through CaptureOneAsync. A
 * background task waits for the camera's completion callback and marks the intent completed, while
 * failures other than cancellation expire it. Afterwards a fresh execution snapshot decides the
 * DitherDue output. TryRecoverAsync reads the intent state stored for an interrupted step to
 * report it as finished or safe to retry.
 */
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Sequencing;
using static IxvoRia.Api.Services.Sequencing.SequenceParameterTypes;

namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

/// <summary>
/// Captures one exposure for an atomically allocated Project frame. The durable
/// pre-exposure intent, actual Sequencer run and completion observation together form
/// the evidence needed to repair stale ledgers and never repeat a finished shutter.
/// </summary>
public sealed class CaptureAllocatedProjectFrameAction : ISequenceAction
{
    public const string ActionTypeId = "CaptureAllocatedProjectFrame";
    /// <summary>
    /// These names are the keys of the input and output dictionaries, so they must stay in step
    /// with the descriptor built in the constructor.
    /// </summary>
    public const string FrameParameter = "AllocatedFrame";
    public const string TargetNameParameter = "TargetName";
    public const string DitherEnabledParameter = "DitherEnabled";
    public const string DitherParameter = "Dither";
    public const string DitherDueParameter = "DitherDue";

    /// <summary>
    /// Shared by execution, completion persistence and recovery: snapshots, arming, marking
    /// completion, expiring and looking up a step's intent state all go through this coordinator.
    /// </summary>
    private readonly ProjectPlanExecutionCoordinator _executions;
    /// <summary>
    /// Holds a registry entry tagged with the Project execution, goal and intent ids for as long as
    /// the camera call runs.
    /// </summary>
    private readonly ActiveCaptureRegistry _captures;

    public CaptureAllocatedProjectFrameAction(
        ProjectPlanExecutionCoordinator executions,
        ActiveCaptureRegistry captures)
    {
        _executions = executions;
        _captures = captures;
        // Four required inputs and one DitherDue output; CancelAndRecover is paired with
        // OnWatcherInterruptedAsync, which aborts the exposure.
        Descriptor = new SequenceActionDescriptor(
            ActionTypeId,
            Category: "Camera",
            DisplayName: "Take Allocated Project Exposure",
            IconHint: "camera",
            Description: "Opens the shutter once for a loop-issued frame with durable Project intent and attribution.",
            Parameters: new[]
            {
                new SequenceParameterDescriptor(FrameParameter,
                    ParameterDirection.In, "ProjectAllocatedFrame", true),
                new SequenceParameterDescriptor(TargetNameParameter,
                    ParameterDirection.In, "String", true),
                new SequenceParameterDescriptor(DitherEnabledParameter,
                    ParameterDirection.In, "Bool", true),
                new SequenceParameterDescriptor(DitherParameter,
                    ParameterDirection.In, nameof(DitherSettings), true),
                new SequenceParameterDescriptor(DitherDueParameter,
                    ParameterDirection.Out, "Bool")
            },
            OutPorts: SequencePorts.Single,
            RestartPolicy: RestartPolicy.Verify,
            RequiresRig: true,
            RequiredOperation: "Camera.CaptureAndSave",
            Role: SequenceActionRole.Action,
            WatcherInterruption: WatcherInterruptionPolicy.CancelAndRecover);
    }

    public SequenceActionDescriptor Descriptor { get; }

    /// <inheritdoc />
    /// <remarks>
    /// Aborts the running exposure when a watcher interrupts the capture.
    /// </remarks>
    public async Task OnWatcherInterruptedAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        var camera = await ctx.Devices.GetAsync<ICameraOps>();
        await camera.AbortExposureAsync(ct);
    }

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Both ids feed the arm request, so the action refuses to run outside a Project-launched
        // telescope sequence.
        if (ctx.ProjectExecutionId is not { } executionId ||
            ctx.TelescopeId is not { } telescopeId)
            throw new InvalidOperationException(
                "Capture Allocated Project Frame can run only inside a Project-launched telescope sequence.");
        var frame = ctx.RequireInput(FrameParameter).AsObject<ProjectAllocatedFrame>(ctx.Types);
        var targetName = ctx.RequireInput(TargetNameParameter).AsString().Trim();
        var ditherEnabled = ctx.RequireInput(DitherEnabledParameter).AsBool();
        // The settings are normalized before EveryFrames is used as the modulus in the dither
        // decision.
        var dither = ctx.RequireInput(DitherParameter)
            .AsObject<DitherSettings>(ctx.Types)
            .Normalized();

        // A requested stop is honoured before arming; returning here produces no camera
        // action, intent or attribution for the frame.
        var before = await _executions.SnapshotForInstanceAsync(
            ctx.InstanceId, executionId, ct);
        if (before.StopRequested)
            return NoCapture(ctx, frame.GoalId);

        // A null intent means the coordinator declined to arm this frame; it is handled exactly
        // like a stop, with no camera call.
        var intent = await _executions.TryArmAsync(new ProjectCaptureIntentArmRequest(
            executionId,
            frame.GoalId,
            telescopeId,
            ctx.ControllerId,
            ctx.InstanceId,
            ctx.StepRunId,
            frame.ChannelId,
            frame.DeviceFilterName,
            frame.ExposureSeconds,
            frame.Gain,
            targetName), ct);
        if (intent is null) return NoCapture(ctx, frame.GoalId);
        // The camera is resolved only once an intent exists, so no device work happens for a
        // skipped frame.
        var camera = await ctx.Devices.GetAsync<ICameraOps>();
        await ctx.ReportProgressAsync(
            $"Capturing {frame.ChannelCode} frame {frame.FrameOrdinal}/{frame.PlannedFrames} " +
            $"at {frame.ExposureSeconds:0.###} s…", ct);
        await CaptureOneAsync(ctx, camera, intent, frame, targetName, ct);

        // CancellationToken.None lets the post-exposure snapshot still be read when cancellation
        // arrives after the frame has been taken.
        var after = await _executions.SnapshotAsync(
            executionId, CancellationToken.None);
        // Dither is due only when no stop is pending, dithering is enabled, safe frames remain and
        // the completed count is a multiple of EveryFrames; with EveryFrames 3, 6 completed frames
        // gives true and 7 gives false.
        var ditherDue = !after.StopRequested &&
            ditherEnabled &&
            after.HasRemainingSafeFrames &&
            after.CompletedFrames % dither.EveryFrames == 0;
        return new SequenceActionResult(new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
        {
            [DitherDueParameter] = SequenceValue.FromBool(ditherDue)
        });
    }

    /// <summary>
    /// Records the skip against the allocation loop and still emits DitherDue as false, so the
    /// output is defined on every path.
    /// </summary>
    private static SequenceActionResult NoCapture(SequenceActionContext ctx, Guid goalId)
    {
        ProjectAllocationLoopAction.RecordSkippedCapture(ctx, goalId);
        return new SequenceActionResult(new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
        {
            [DitherDueParameter] = SequenceValue.FromBool(false)
        });
    }

    /// <inheritdoc />
    public async Task<RecoveryOutcome> TryRecoverAsync(
        SequenceActionRecoveryContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.ProjectExecutionId is not { } executionId)
            return RecoveryOutcome.Unknown(
                "The interrupted allocated capture has no Project execution identity.");
        var state = await _executions.CaptureStateForStepAsync(
            ctx.InstanceId, executionId, ctx.StepRunId, ct);
        // A missing or Expired intent means the step can run again. An Armed intent means the
        // shutter may have opened, so the step is reported completed rather than repeated. Any
        // other state is treated as a finished exposure.
        return state is not null && state != ProjectCaptureIntentState.Expired
            ? RecoveryOutcome.Completed(
                null,
                "Out",
                state == ProjectCaptureIntentState.Armed
                    ? "The interrupted shutter is uncertain and remains reserved; it will not be repeated."
                    : "The Project exposure completed before IxvoRia restarted.")
            : RecoveryOutcome.NotStarted(
                "No protected Project exposure remains for this step; it is safe to retry.");
    }

    private async Task CaptureOneAsync(
        SequenceActionContext ctx, ICameraOps camera,
        ProjectCaptureIntent intent, ProjectAllocatedFrame frame, string targetName,
        CancellationToken ct)
    {
        // The completion callback can race with cancellation on the camera thread, so
        // keep a single continuation and make the success write idempotent. Creating it
        // as a background continuation prevents user code from running inline there.
        var completed = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Persistence starts before the camera call but blocks on the signal, so at most one
        // completion write can follow the single TrySetResult.
        var persisted = PersistCompletionAsync(intent.Id, completed.Task);
        try
        {
            // The registry entry is disposed when the try block exits, including when the capture
            // throws.
            using var _ = _captures.Begin(ctx.TelescopeId, ctx.ControllerId,
                ctx.InstanceId, ctx.StepRunId,
                projectExecutionId: intent.ExecutionId, projectGoalId: intent.GoalId,
                projectIntentId: intent.Id);
            // Exactly one Light frame is requested; the callback only sets the signal, leaving the
            // database write to PersistCompletionAsync.
            await camera.CaptureAndSaveAsync(new CaptureSpec(
                frame.ExposureSeconds, frame.Gain, "Light", targetName, 1,
                _ => completed.TrySetResult()), ct);
            // Returning without the callback is treated as a failure, so the general catch below
            // expires the intent.
            if (!completed.Task.IsCompleted)
                throw new InvalidOperationException(
                    "The camera returned without confirming that the Project frame completed.");
            await persisted;
        }
        catch (OperationCanceledException)
        {
            // If the frame completed before cancellation, its completion is still written.
            // Otherwise the signal is cancelled, which leaves the intent Armed so recovery treats
            // the shutter as uncertain and reserved.
            if (completed.Task.IsCompletedSuccessfully) await persisted;
            else
            {
                completed.TrySetCanceled();
                await ObserveCanceledAsync(persisted);
            }

            throw;
        }
        catch
        {
            // For any other failure without a completion, the intent is expired so recovery
            // reports the step as not started and retryable.
            if (completed.Task.IsCompletedSuccessfully) await persisted;
            else
            {
                completed.TrySetCanceled();
                await ObserveCanceledAsync(persisted);
                await _executions.ExpireAsync(intent.Id, CancellationToken.None);
            }

            throw;
        }
    }

    /// <summary>
    /// If the signal is cancelled, awaiting it throws OperationCanceledException and the completion
    /// mark is skipped.
    /// </summary>
    private async Task PersistCompletionAsync(Guid intentId, Task signal)
    {
        // Wait for the single camera-completion observation before opening an async
        // transaction. Observation calls back through the camera manager; it must not
        // queue a database transaction behind that blocking callback.
        await signal;
        // CancellationToken.None keeps a confirmed exposure from going unrecorded when the
        // sequence token is cancelled.
        await _executions.MarkExposureCompletedAsync(intentId, CancellationToken.None);
    }

    private static async Task ObserveCanceledAsync(Task task)
    {
        // Only cancellation is swallowed; a failure from the completion write itself still
        // propagates.
        try { await task; } catch (OperationCanceledException) { }
    }
}
