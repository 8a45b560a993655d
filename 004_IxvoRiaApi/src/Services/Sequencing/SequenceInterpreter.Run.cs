/*
 * RunAsync loads the instance, its rig and its site in one short-lived scope, parses the stored
 * definition snapshot, and builds a RunState that holds the graph, the device accessor, the
 * variables and three tokens: host, run cancel, and a step token linked from both. It starts a
 * background watcher monitor, interprets the run, and on every exit stops and awaits the monitor,
 * disposes the devices and unregisters the cancel token. RunItemAsync loops over the attempts of
 * one item, running each action under a token linked to the step token and the current watcher
 * cancellation. When a watcher interrupts a step, RunWatcherAsync runs the handler lane by calling
 * RunItemAsync with InWatcher set, and the interrupted item then runs again from its checkpoint.
 * CurrentAction, CurrentItemId and CurrentStepRunId are shared state and are only written under
 * WatcherSync.
 */
using System.Text.Json;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing.Debugging;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The interpreter's entry point and its step runner: loading a run, executing one item with its
/// retries, and running a triggered watcher's handler lane.
/// </summary>
public sealed partial class SequenceInterpreter
{
    /// <summary>
    /// Runs (or resumes) the instance until it finishes, fails, is cancelled or pauses.
    /// </summary>
    public async Task<SequenceRunOutcome> RunAsync(
        Guid instanceId, Func<string, CancellationToken, Task>? progress, CancellationToken ct)
    {
        SequenceInstance? instance;
        SequencerRunContext? rig;
        SiteLocation? site = null;
        // The scope lives only for loading; the instance is read without tracking and used as a
        // plain copy after the scope is disposed.
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = Db(scope);
            instance = await db.SequenceInstances.AsNoTracking().FirstOrDefaultAsync(i => i.Id == instanceId, ct);
            if (instance is null)
                return SequenceRunOutcome.NotFound;
            // A terminal status returns AlreadyFinished and leaves the row unchanged.
            if (instance.Status.IsTerminal())
                return SequenceRunOutcome.AlreadyFinished;
            try
            {
                // Only an InvalidOperationException from ResolveRigAsync marks the instance
                // failed, using its message; other exception types propagate.
                rig = await ResolveRigAsync(db, instance, ct);
            }
            catch (InvalidOperationException ex)
            {
                await FailInstanceAsync(instanceId, ex.Message);
                return SequenceRunOutcome.Failed;
            }
            // The site is set only when the instance has a telescope, that row exists, both
            // coordinates are non-null and the pair passes IsPlausible; otherwise WatcherSite
            // stays null.
            if (instance.TelescopeId is { } telescopeId
                && await db.Telescopes.AsNoTracking().Where(t => t.Id == telescopeId)
                    .Select(t => new { t.SiteLatitude, t.SiteLongitude }).FirstOrDefaultAsync(ct) is { SiteLatitude: { } lat, SiteLongitude: { } lon })
            {
                var candidate = new SiteLocation(lat, lon);
                site = candidate.IsPlausible ? candidate : null;
            }
        }

        SequenceDefinitionSnapshot snapshot;
        try
        {
            // A snapshot that fails to parse with InvalidOperationException fails the instance the
            // same way a rig error does, but this runs after the scope has ended.
            snapshot = SequenceDefinitionSnapshot.Parse(instance.DefinitionSnapshotJson);
        }
        catch (InvalidOperationException ex)
        {
            await FailInstanceAsync(instanceId, ex.Message);
            return SequenceRunOutcome.Failed;
        }

        var graph = new SequenceGraph(snapshot);
        // StepToken fires on either the host token or the registered cancel token; RunItemAsync
        // tells the two apart by testing CancelToken and HostToken separately.
        var cancel = _runControl.Register(instanceId);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cancel);
        var devices = new CapabilityAccessor(_capabilities, rig, _loggerFactory.CreateLogger<CapabilityAccessor>());
        var state = new RunState
        {
            InstanceId = instanceId,
            ProjectExecutionId = instance.ProjectExecutionId,
            Graph = graph,
            Devices = devices,
            Rig = rig,
            WatcherSite = site,
            Variables = ReadJsonObject(instance.VariablesJson),
            HostToken = ct,
            CancelToken = cancel,
            StepToken = linked.Token,
            Progress = progress,
            DebugMode = instance.DebugMode,
            DebugScriptLines = SequenceDebugState.Parse(instance.DebugStateJson).ScriptBreakpoints,
            WatcherRoots = [.. graph.Snapshot.Items.Where(i =>
                _actions.TryGet(i.ActionTypeId, out var action) && action.Descriptor.Role == SequenceActionRole.WatcherRoot)],
        };

        try
        {
            await LoadWatcherAsync(state);
            // The monitor is started with CancellationToken.None, so it stops only through
            // WatcherMonitorStop in the finally block below.
            state.WatcherMonitorTask = Task.Run(() => MonitorWatcherAsync(state), CancellationToken.None);
            return await InterpretAsync(state);
        }
        finally
        {
            // The monitor is stopped and awaited first, so it has ended before the devices are
            // disposed and the cancel registration is removed.
            state.WatcherMonitorStop.Cancel();
            try
            {
                // Only OperationCanceledException and InvalidOperationException from the monitor
                // are absorbed here.
                await state.WatcherMonitorTask;
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
            {
                // The monitor ends with the run; how it stopped does not matter any more.
            }
            await devices.DisposeAllAsync();
            _runControl.Unregister(instanceId, cancel);
        }
    }

    /// <summary>
    /// Runs one item: checkpoint 1, the action, checkpoint 2, retrying after a failure as long as
    /// the item's error policy allows. <paramref name="attemptsMade"/> counts failed attempts that
    /// came before this call.
    /// </summary>
    private async Task<StepOutcome> RunItemAsync(
        RunState state,
        SequenceItemDto item,
        string enteredPort,
        int attempt,
        string? checkpoint = null,
        bool resumed = false,
        int attemptsMade = 0)
    {
        // An unknown action type fails the whole run once, before any checkpoint or attempt, and
        // is never retried.
        if (!_actions.TryGet(item.ActionTypeId, out var action))
            return StepOutcome.Stop(await FailRunAsync(state,
                $"'{Label(item)}' uses the action type '{item.ActionTypeId}', which this version of IxvoRia does not have."));

        while (true)
        {
            Dictionary<string, SequenceValue> inputs;
            try
            {
                // Inputs are resolved again on every pass of the loop, so each retry reads the run
                // state as it stands at that attempt.
                inputs = ResolveInputs(state, item, action);
            }
            catch (InvalidOperationException ex)
            {
                return StepOutcome.Stop(await FailRunAsync(state, $"'{Label(item)}' could not read its inputs: {ex.Message}"));
            }

            // The checkpoint comes from an interrupted earlier attempt, or is null on a fresh
            // retry; the returned step supplies the id used for every later mark of this attempt.
            var step = await Checkpoint1Async(state, item, attempt, inputs, checkpoint);
            // All three fields are set together under WatcherSync and cleared together in the
            // finally block, so a reader holding the lock sees either all of them set or all of
            // them null.
            lock (state.WatcherSync)
            {
                state.CurrentAction = action;
                state.CurrentItemId = item.Id;
                state.CurrentStepRunId = step.Id;
            }

            var context = BuildContext(state, item, step, inputs, attempt, resumed, checkpoint, enteredPort);
            // The action's token fires on a run cancel, a host stop or the current
            // WatcherCancellation; the catch filters below test them in that order.
            using var interruptible = CancellationTokenSource.CreateLinkedTokenSource(state.StepToken, state.WatcherCancellation.Token);
            string? failure;
            try
            {
                var result = await action.ExecuteAsync(context, interruptible.Token);
                return await Checkpoint2Async(state, item, action, step.Id, attempt, result, context.CheckpointJson, context.HiddenWrites);
            }
            catch (OperationCanceledException) when (state.CancelToken.IsCancellationRequested)
            {
                await MarkStepAsync(state, step.Id, SequenceStepStatus.Canceled, "The run was cancelled while this step was running.");
                return StepOutcome.Stop(await CancelRunAsync(state));
            }
            catch (OperationCanceledException) when (state.HostToken.IsCancellationRequested)
            {
                // IxvoRia is stopping: the step stays Starting, and the next start resolves it
                // through its restart policy.
                throw;
            }
            catch (OperationCanceledException) when (state.WatcherCancellation.IsCancellationRequested && !state.InWatcher)
            {
                // A watcher cut this step short; the action tidies up, and the item runs again
                // once the handler has resumed the sequence.
                await action.OnWatcherInterruptedAsync(context, CancellationToken.None);
                await MarkStepAsync(state, step.Id, SequenceStepStatus.Interrupted, "A watcher interrupted this step; it runs again afterwards.");
                // A cancelled source cannot be reset, so a fresh one replaces it before the next
                // attempt links to it.
                state.WatcherCancellation = new CancellationTokenSource();
                if (await RunWatcherAsync(state) is { } handlerOutcome)
                    return StepOutcome.Stop(handlerOutcome);
                // An interruption raises attempt but not attemptsMade, so it uses up none of the
                // error policy's retries; for example, attempt 1 is interrupted and attempt 2
                // resumes from the saved checkpoint while attemptsMade stays 0.
                attempt++;
                checkpoint = context.CheckpointJson;
                resumed = true;
                continue;
            }
            catch (Exception ex)
            {
                // Any other exception, including a cancellation not matched above, is kept as a
                // message and handled after the finally block.
                failure = ex.Message;
            }
            finally
            {
                lock (state.WatcherSync)
                {
                    state.CurrentAction = null;
                    state.CurrentItemId = null;
                    state.CurrentStepRunId = null;
                }
            }

            // Example: a first call with attemptsMade 0 fails and passes 1 to FailStepAsync; if
            // the policy allows a retry, attempt 2 starts fresh with the checkpoint cleared and
            // resumed false.
            attemptsMade++;
            // A failure inside a handler is never retried: the step is marked Failed, and the
            // watcher failure outcome ends the call.
            if (state.InWatcher)
            {
                await MarkStepAsync(state, step.Id, SequenceStepStatus.Failed, failure);
                return StepOutcome.Stop(await WatcherFailureOutcomeAsync(state, $"'{Label(item)}' failed: {failure}"));
            }
            // A non-null outcome from FailStepAsync ends the item; null means the loop tries
            // again.
            if (await FailStepAsync(state, item, action, step.Id, attemptsMade, failure) is { } outcome)
                return outcome;
            attempt++;
            checkpoint = null;
            resumed = false;
        }
    }

    /// <summary>
    /// Runs the triggered watcher's handler lane from its pointer to its Resume step, then hands
    /// back to the main lane. Returns a terminal outcome when the handler ends the run.
    /// </summary>
    private async Task<SequenceRunOutcome?> RunWatcherAsync(RunState state)
    {
        // Returns null and does nothing when no watcher has triggered or no root is active, so the
        // caller simply reruns the interrupted item.
        if (!state.WatcherTriggered || state.ActiveWatcherRoot is not { } root)
            return null;

        await ReportAsync(state, $"Running the handler of watcher '{Label(root)}'.");
        state.InWatcher = true;
        try
        {
            var pointer = state.WatcherHandlerPointer;
            var port = SequencePorts.In;
            var resumed = false;
            // The lane follows Next pointers; a null pointer ends the loop, and that counts as a
            // failure unless a WatcherTerminal item ran first.
            while (pointer is { } id)
            {
                var item = state.Graph.Item(id);
                if (item is null)
                    return await WatcherFailureOutcomeAsync(state, "Its next step is not in this run's stored copy of the sequence.");
                // Each handler item runs as attempt 1 with InWatcher set, so RunItemAsync neither
                // retries it nor treats a watcher cancellation as an interruption.
                var step = await RunItemAsync(state, item, port, 1);
                if (step.Terminal is { } terminal)
                {
                    // A failed run also marks the watcher run as failed, using the instance's
                    // stored state.
                    if (terminal == SequenceRunOutcome.Failed)
                        await MarkWatcherFailedFromInstanceAsync(state);
                    return terminal;
                }
                // The terminal item has already been executed when this check runs, so its action
                // takes effect before the lane stops, and the pointer is not moved past it.
                if (_actions.TryGet(item.ActionTypeId, out var action) && action.Descriptor.Role == SequenceActionRole.WatcherTerminal)
                {
                    resumed = true;
                    break;
                }
                pointer = step.Next;
                port = step.NextPort;
                // The pointer is stored after each step, so it always names the next handler item
                // to run.
                state.WatcherHandlerPointer = pointer;
            }
            if (!resumed)
                return await WatcherFailureOutcomeAsync(state, "The handler ended without reaching Resume Sequence.");

            try
            {
                // This runs only once Resume has been reached; an InvalidOperationException from
                // it becomes a watcher failure.
                await CapturePostWatcherStateAsync(state);
            }
            catch (InvalidOperationException ex)
            {
                return await WatcherFailureOutcomeAsync(state, ex.Message);
            }
        }
        finally
        {
            // InWatcher is cleared on every exit, but the watcher fields below are reset only on
            // the path that reached Resume, so a failed handler leaves them set.
            state.InWatcher = false;
        }

        state.WatcherTriggered = false;
        state.ActiveWatcherRoot = null;
        state.WatcherRunId = null;
        state.WatcherHandlerPointer = null;
        return null;
    }
}
