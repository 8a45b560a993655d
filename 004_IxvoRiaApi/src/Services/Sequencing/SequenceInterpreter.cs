/*
 * Drives one stored run of a sequence graph to an outcome. InterpretAsync first settles any step
 * row left in the Starting state, then loads the run's next-item pointer and loops over items. At
 * each item boundary it checks the instance's desired state and debug breakpoints before handing
 * the item to RunItemAsync. An item's step row is saved as Starting first (Checkpoint1Async), and
 * its outputs, variable writes, out-port and next pointer are committed together in one
 * SaveChanges afterwards (Checkpoint2Async), so a restarted run resumes from what the database
 * holds rather than from memory. Failures go through FailStepAsync, which applies the item's
 * retry, continue or stop policy, while MonitorWatcherAsync polls the mount for meridian-flip
 * watchers, stores a watcher run when one fires and may cancel the current action so a handler
 * lane can take over.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing.Actions;
using IxvoRia.Api.Services.Sequencing.Debugging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Walks a pinned sequence from Start to End, one action at a time.
///
/// Restart safety is the point of this class, so these rules are not
/// suggestions:
///
/// - Every item that actually starts leaves a step row before its action
///   opens (checkpoint 1), and its outcome, variable writes, chosen port
///   and final checkpoint are committed in one transaction afterwards
///   (checkpoint 2). A crash between those two points is the only
///   ambiguity, and the interpreter resolves it through the action itself.
/// - Variable writes carried by a single action are all-or-nothing: they
///   are committed together or not at all, so a restart never sees half
///   of an action's writes.
/// - Nothing is ever re-run just because IxvoRia restarted. A step that
///   was mid-flight is verified against the hardware when it can be, and
///   otherwise retried or failed according to the item's restart policy.
/// - Pausing never constructs a half-action: the interpreter only checks
///   for a pause between items.
/// </summary>
public sealed partial class SequenceInterpreter
{
    /// <summary>
    /// Each database touch below creates its own scope from this factory and resolves a fresh
    /// IxvoRiaDbContext through Db, so no tracked entity outlives the call that loaded it.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Maps an item's ActionTypeId to its ISequenceAction; when TryGet finds no action for an
    /// interrupted step, ResolveInterruptedAsync fails the run.
    /// </summary>
    private readonly SequenceActionRegistry _actions;
    /// <summary>
    /// Passed to every SequenceValue conversion and to action contexts; inputs, outputs and
    /// variable writes are all checked against it.
    /// </summary>
    private readonly SequenceValueTypeRegistry _valueTypes;
    private readonly SequencerCapabilities _capabilities;
    private readonly SequenceRunControl _runControl;
    /// <summary>
    /// Publishes step, instance and watcher rows; each publish in this class follows the
    /// SaveChanges or the read that produced the row.
    /// </summary>
    private readonly SequenceRunEvents _events;
    /// <summary>
    /// The clock for watcher work: hour-angle sampling, poll delays and watcher timestamps. Step
    /// and instance timestamps read DateTimeOffset.UtcNow directly.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<SequenceInterpreter> _logger;

    /// <summary>
    /// Full constructor; the TimeProvider it receives is the clock every watcher path in this class
    /// reads.
    /// </summary>
    public SequenceInterpreter(
        IServiceScopeFactory scopeFactory,
        SequenceActionRegistry actions,
        SequenceValueTypeRegistry valueTypes,
        SequencerCapabilities capabilities,
        SequenceRunControl runControl,
        SequenceRunEvents events,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        ILogger<SequenceInterpreter> logger)
    {
        _scopeFactory = scopeFactory;
        _actions = actions;
        _valueTypes = valueTypes;
        _capabilities = capabilities;
        _runControl = runControl;
        _events = events;
        _timeProvider = timeProvider;
        _loggerFactory = loggerFactory;
        _logger = logger;
    }

    /// <summary>
    /// Same as the full constructor, with TimeProvider.System as the clock.
    /// </summary>
    public SequenceInterpreter(
        IServiceScopeFactory scopeFactory,
        SequenceActionRegistry actions,
        SequenceValueTypeRegistry valueTypes,
        SequencerCapabilities capabilities,
        SequenceRunControl runControl,
        SequenceRunEvents events,
        ILoggerFactory loggerFactory,
        ILogger<SequenceInterpreter> logger)
        : this(scopeFactory, actions, valueTypes, capabilities, runControl, events, TimeProvider.System, loggerFactory, logger)
    {
    }

    /// <summary>
    /// Runs one run until it finishes, fails, pauses or is cancelled, and returns that outcome. The
    /// order matters: the intent check, then BeginAsync, then resolving any interrupted step, and
    /// only then the item loop.
    /// </summary>
    private async Task<SequenceRunOutcome> InterpretAsync(RunState state)
    {
        // The first intent check runs with no pointer, so only a pending Cancel or Pause can stop
        // the run here; breakpoints and stepping are considered only once the loop knows which
        // item comes next.
        if (await CheckIntentAsync(state) is { } settled)
        {
            return settled;
        }

        // Marks the instance Running before any step is resolved; on a resumed run StartedAt keeps
        // its first value.
        await BeginAsync(state);

        // Attempt number for the first item the loop reaches. Only a pointer restored through
        // ResumeAttemptAsync can start it above 1.
        var firstAttempt = 1;
        // A step left mid-flight by a previous process is resolved before
        // anything else runs: its outcome decides where the run goes next.
        var midFlight = await LoadMidFlightStepAsync(state);
        Guid? pointer;
        string enteredPort;
        if (midFlight is not null)
        {
            // A watcher-lane step was interrupted. It is resolved with InWatcher set, so
            // Checkpoint2Async moves the watcher row's handler pointer rather than the main
            // NextItemId.
            if (midFlight.ExecutionLane == SequenceExecutionLane.Watcher)
            {
                state.InWatcher = true;
                var interruption = await ResolveInterruptedAsync(state, midFlight);
                state.InWatcher = false;
                if (interruption.Terminal is { } terminal)
                {
                    return terminal;
                }

                // The resolved step's successor becomes the handler's next item, and
                // RunWatcherAsync continues the handler from there; a non-null result ends the
                // run.
                state.WatcherHandlerPointer = interruption.Next;
                if (await RunWatcherAsync(state) is { } handlerOutcome)
                {
                    return handlerOutcome;
                }

                // After the handler, the main lane picks up from its stored pointer, just as a run
                // with no interrupted step does.
                pointer = await LoadPointerAsync(state);
                enteredPort = pointer is not null ? await ResolveEnteredPortAsync(state, pointer.Value) : "In";
                firstAttempt = await ResumeAttemptAsync(state, pointer);
            }
            else
            {
                // Main-lane interruption: ResolveInterruptedAsync has already committed, rerun or
                // failed the step, so its StepOutcome names the next item and the port it is
                // entered on. firstAttempt stays 1 because the interrupted item has been dealt
                // with.
                var interruption = await ResolveInterruptedAsync(state, midFlight);
                if (interruption.Terminal is { } terminal)
                {
                    return terminal;
                }
                pointer = interruption.Next;
                enteredPort = interruption.NextPort;
            }
        }
        else
        {
            // Clean start or clean resume: the stored pointer, or Start's Out successor when none
            // is stored, entered on the port recovered from step history.
            pointer = await LoadPointerAsync(state);
            enteredPort = pointer is not null ? await ResolveEnteredPortAsync(state, pointer.Value) : "In";
            firstAttempt = await ResumeAttemptAsync(state, pointer);
        }

        while (true)
        {
            // A watcher that fired while the previous item ran takes over here, between items. The
            // main lane therefore yields only at a boundary and never in the middle of an action.
            if (state.WatcherTriggered && !state.InWatcher && await RunWatcherAsync(state) is { } handlerTerminal)
            {
                return handlerTerminal;
            }

            // Visible to a pause at this item's boundary, before its first step row.
            state.PendingAttempt = firstAttempt;

            // Boundary check with the pointer known. Cancel, Pause, a pending debug step or a
            // breakpoint on this item returns an outcome before any step row exists for the item.
            if (await CheckIntentAsync(state, pointer) is { } boundary)
            {
                return boundary;
            }

            // A null pointer means the previous step's chosen port led nowhere, or the graph has
            // no Start item or its Out port is unconnected.
            if (pointer is not { } id)
            {
                return await FailRunAsync(
                    state,
                    "The sequence has nowhere to go from the step that just finished — an out-port is not connected to anything.");
            }

            // Items are looked up in state.Graph, the run's stored copy. An id it does not contain
            // fails the run rather than skipping ahead.
            var item = state.Graph.Item(id);
            if (item is null)
            {
                return await FailRunAsync(
                    state,
                    "This run points at an item that is not in its stored copy of the sequence, so it cannot continue.");
            }

            // Reaching End is the only way this loop succeeds, and the End item itself gets no
            // step row.
            if (state.Graph.IsEnd(item))
            {
                return await FinishAsync(state);
            }

            // After the call the attempt number goes back to 1, so only the first item reached
            // after a resume uses a carried-over attempt.
            var step = await RunItemAsync(state, item, enteredPort, firstAttempt);
            firstAttempt = 1;
            if (step.Terminal is { } terminalOutcome)
            {
                return terminalOutcome;
            }

            pointer = step.Next;
            enteredPort = step.NextPort;
        }
    }

    /// <summary>
    /// Opens checkpoint 1: one fresh row recording that this item's action
    /// is about to run here.
    /// </summary>
    private async Task<SequenceStepRun> Checkpoint1Async(
        RunState state,
        SequenceItemDto item,
        int attempt,
        IReadOnlyDictionary<string, SequenceValue>? inputs,
        string? checkpoint)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        // Seq is one past the highest Seq for this instance. The nullable cast makes MaxAsync
        // return null when the instance has no steps yet, so the first row gets Seq 1.
        var sequence = (await db.SequenceStepRuns
            .Where(x => x.InstanceId == state.InstanceId)
            .MaxAsync(x => (int?)x.Seq, state.HostToken)) ?? 0;

        // Status Starting is what LoadMidFlightStepAsync looks for after a restart. The lane and
        // watcher run id let a restarted process send the step back to the right lane, and the
        // stored inputs let a recovery probe rebuild them.
        var step = new SequenceStepRun
        {
            InstanceId = state.InstanceId,
            Seq = sequence + 1,
            ItemId = item.Id,
            ActionTypeId = item.ActionTypeId,
            DisplayName = Label(item),
            Attempt = attempt,
            Status = SequenceStepStatus.Starting,
            ExecutionLane = state.InWatcher ? SequenceExecutionLane.Watcher : SequenceExecutionLane.Main,
            WatcherRunId = state.InWatcher ? state.WatcherRunId : null,
            InputsJson = inputs is null ? null : EncodeValues(inputs),
            CheckpointJson = checkpoint,
            StartedAt = DateTimeOffset.UtcNow,
        };

        db.SequenceStepRuns.Add(step);
        // The row is committed before this method returns, so a crash after this point leaves a
        // Starting row for the next process to resolve.
        await db.SaveChangesAsync(state.HostToken);

        await ReportAsync(state, $"Step {step.Seq}: {step.DisplayName}");
        await _events.StepUpdatedAsync(SequenceRunDtoMapper.ToDto(step), state.HostToken);
        return step;
    }

    /// <summary>
    /// Closes checkpoint 2: the step's outcome, variable writes, chosen port
    /// and final checkpoint are saved together with the run's next pointer.
    /// </summary>
    private async Task<StepOutcome> Checkpoint2Async(
        RunState state,
        SequenceItemDto item,
        ISequenceAction action,
        Guid stepId,
        int attempt,
        SequenceActionResult result,
        string? checkpoint,
        IReadOnlyDictionary<string, JsonElement?>? hiddenWrites = null)
    {
        Dictionary<string, JsonElement> writes;
        Dictionary<string, JsonElement> outputs;
        // Output mapping runs before any database work. When a value does not fit its variable,
        // the step fails with attemptsMade set to int.MaxValue, which leaves no retry under any
        // RetryCount, so Continue or stop decides what follows.
        try
        {
            (writes, outputs) = MapOutputs(state, item, action, result);
        }
        catch (Exception ex)
        {
            return await FailStepAsync(state, item, action, stepId, int.MaxValue, ex.Message)
                   ?? StepOutcome.Stop(SequenceRunOutcome.Failed);
        }

        // An action that returns no port leaves by Out. The link supplies both the next item and
        // the port that item is entered on.
        var port = string.IsNullOrEmpty(result.OutPort) ? "Out" : result.OutPort;
        var link = state.Graph.SuccessorLink(item.Id, port);
        var next = link?.Item1;

        using (var scope = _scopeFactory.CreateScope())
        {
            var db = Db(scope);
            // The step row and instance are reloaded with CancellationToken.None, so a cancel that
            // arrives now cannot stop the outcome from being committed.
            var step = await db.SequenceStepRuns.FirstAsync(x => x.Id == stepId, CancellationToken.None);
            var instance = await db.SequenceInstances
                .Include(x => x.ProjectExecution)
                .FirstAsync(x => x.Id == state.InstanceId, CancellationToken.None);

            // Writes are applied to a copy of the in-memory variables. state.Variables is replaced
            // only after SaveChanges succeeds, which keeps memory in line with the stored
            // VariablesJson.
            var updated = new Dictionary<string, JsonElement>(state.Variables, StringComparer.Ordinal);
            foreach (var (name, value) in writes)
            {
                updated[name] = value;
            }

            var recordedWrites = writes;
            // Hidden writes change variables too, and a null value deletes one. The deletion is
            // recorded as a JSON null so the step row still shows it. Example: a hidden write of
            // key k with null removes k from updated and records k as null.
            if (hiddenWrites is { Count: > 0 })
            {
                recordedWrites = new Dictionary<string, JsonElement>(writes, StringComparer.Ordinal);
                foreach (var (name, value) in hiddenWrites)
                {
                    if (value is { } present)
                    {
                        updated[name] = present;
                        recordedWrites[name] = present;
                    }
                    else
                    {
                        updated.Remove(name);
                        recordedWrites[name] = NullElement;
                    }
                }
            }

            // Outcome, writes, port, final checkpoint, variables and the pointer are all set on
            // tracked entities and saved by the single SaveChanges below, so a restart sees either
            // all of them or none.
            step.Status = SequenceStepStatus.Succeeded;
            step.OutputsJson = outputs.Count == 0 ? null : Serialize(outputs);
            step.VariableWritesJson = recordedWrites.Count == 0 ? null : Serialize(recordedWrites);
            step.ChosenOutPort = port;
            step.CheckpointJson = checkpoint;
            step.CompletedAt = DateTimeOffset.UtcNow;
            instance.VariablesJson = Serialize(updated);

            // Main-lane steps move the run's NextItemId. Watcher-lane steps move the watcher row's
            // HandlerNextItemId instead and leave the main pointer where the interrupted item left
            // it.
            if (!state.InWatcher)
            {
                instance.NextItemId = next;
            }
            else if (state.WatcherRunId is { } watcherId)
            {
                var watcher = await db.SequenceWatcherRuns.FirstAsync(x => x.Id == watcherId, CancellationToken.None);
                watcher.HandlerNextItemId = next;
                // A WatcherTerminal action closes its watcher run as Succeeded in the same commit
                // as the step.
                if (action.Descriptor.Role == SequenceActionRole.WatcherTerminal)
                {
                    watcher.Phase = SequenceWatcherPhase.Succeeded;
                    watcher.CompletedAt = _timeProvider.GetUtcNow();
                }
            }

            await db.SaveChangesAsync(CancellationToken.None);
            state.Variables = updated;

            await _events.StepUpdatedAsync(SequenceRunDtoMapper.ToDto(step), CancellationToken.None);
            await _events.InstanceUpdatedAsync(SequenceRunDtoMapper.ToDto(instance, null), CancellationToken.None);
        }

        // A missing successor is accepted only after End or a WatcherTerminal action. Any other
        // unconnected port fails the run, after the step itself has already been stored as
        // Succeeded.
        if (next is not null || state.Graph.IsEnd(item) || action.Descriptor.Role == SequenceActionRole.WatcherTerminal)
        {
            return StepOutcome.Advance(next, link?.Item2 ?? "In");
        }

        return StepOutcome.Stop(await FailRunAsync(
            state,
            $"The '{port}' port of '{Label(item)}' is not connected to anything, so the sequence cannot continue."));
    }

    /// <summary>
    /// Returns the newest step row only when it is still Starting, meaning its process stopped
    /// between the two checkpoints.
    /// </summary>
    private async Task<SequenceStepRun?> LoadMidFlightStepAsync(RunState state)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        // Only the newest step can be mid-flight: a row still starting means
        // its process went away before checkpoint 2.
        var last = await db.SequenceStepRuns
            .AsNoTracking()
            .Where(x => x.InstanceId == state.InstanceId)
            .OrderByDescending(x => x.Seq)
            .FirstOrDefaultAsync(state.HostToken);

        // Example: if the newest row, Seq 12, is Succeeded, this returns null even when an older
        // row is still Starting.
        return last is not null && last.Status == SequenceStepStatus.Starting ? last : null;
    }

    /// <summary>
    /// Returns the stored NextItemId. When none is stored, it returns what Start's Out port
    /// connects to, or null when there is no Start item or Out is unconnected.
    /// </summary>
    private async Task<Guid?> LoadPointerAsync(RunState state)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var next = await db.SequenceInstances
            .AsNoTracking()
            .Where(i => i.Id == state.InstanceId)
            .Select(i => i.NextItemId)
            .FirstOrDefaultAsync(state.HostToken);
        if (next is not null)
        {
            return next;
        }

        var start = state.Graph.StartItem;
        return start is not null ? state.Graph.Successor(start.Id, "Out") : null;
    }

    /// <summary>
    /// Recovers the port an item is entered on from the newest main-lane step that chose an
    /// out-port. If that port's link lands on itemId, the link's target port is returned, otherwise
    /// In. Example: the newest step chose Out, and Out links to this item's port B, so B comes
    /// back.
    /// </summary>
    private async Task<string> ResolveEnteredPortAsync(RunState state, Guid itemId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        // Watcher-lane rows are excluded so a handler step is never taken as the main lane's
        // predecessor. Starting rows have no chosen port, so an interrupted step is skipped too.
        var predecessor = await db.SequenceStepRuns
            .AsNoTracking()
            .Where(x => x.InstanceId == state.InstanceId
                        && x.ExecutionLane == SequenceExecutionLane.Main
                        && x.ChosenOutPort != null)
            .OrderByDescending(x => x.Seq)
            .Select(x => new { x.ItemId, x.ChosenOutPort })
            .FirstOrDefaultAsync(state.HostToken);

        if (predecessor?.ChosenOutPort is not { } port)
        {
            return "In";
        }

        var link = state.Graph.SuccessorLink(predecessor.ItemId, port);
        return link is { } found && found.Item1 == itemId ? found.Item2 : "In";
    }

    /// <summary>
    /// The attempt a resumed item is on: one past the newest step when that
    /// step is a failure of the same item.
    ///
    /// A resumed run needs this number back or it restarts at attempt 1
    /// and a retried item could run far more often than RetryCount
    /// allows.
    /// </summary>
    private async Task<int> ResumeAttemptAsync(RunState state, Guid? pointer)
    {
        if (pointer is not { } id)
        {
            return 1;
        }

        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var last = await db.SequenceStepRuns
            .AsNoTracking()
            .Where(x => x.InstanceId == state.InstanceId)
            .OrderByDescending(x => x.Seq)
            .Select(x => new { x.Status, x.ItemId, x.Attempt })
            .FirstOrDefaultAsync(state.HostToken);

        // Example: the newest row is a Failed attempt 2 of the pointer's item, so the item resumes
        // at attempt 3. A Succeeded row, or a failure of another item, gives 1.
        return last is not null && last.Status == SequenceStepStatus.Failed && last.ItemId == id
            ? last.Attempt + 1
            : 1;
    }

    /// <summary>
    /// Decides what to do with a step that a process exited part-way
    /// through, and returns where the run goes next.
    ///
    /// Verify covers BOTH directions: the command came back not-started,
    /// so run it again; or the hardware confirms it completed, so its
    /// outcome is committed like any other step. Each action decides what
    /// its own hardware can prove.
    /// </summary>
    private async Task<StepOutcome> ResolveInterruptedAsync(RunState state, SequenceStepRun midFlight)
    {
        // Both the stored graph and the action registry must still know the step. Otherwise the
        // row is marked Failed and the run ends.
        var item = state.Graph.Item(midFlight.ItemId);
        if (item is null || !_actions.TryGet(midFlight.ActionTypeId, out var action))
        {
            await MarkStepAsync(
                state,
                midFlight.Id,
                SequenceStepStatus.Failed,
                "This step was interrupted by an IxvoRia restart, and the item it ran is no longer part of the run's stored sequence.");

            return StepOutcome.Stop(await FailRunAsync(state, "A step that was interrupted by a restart can no longer be matched to an item in this run's stored copy of the sequence."));
        }

        // Computed from the newest main-lane step with a chosen port. The interrupted Starting row
        // has none, so this looks at the step before it.
        var enteredPort = await ResolveEnteredPortAsync(state, item.Id);
        // The effective restart policy comes from the action, given this item's config. Verify is
        // narrowed below to Rerun or Fail unless recovery proves the command completed.
        var restartPolicy = action.GetEffectiveRestartPolicy(item.ConfigJson);
        _logger.LogInformation(
            "Sequence run {InstanceId}: step {Seq} ('{Item}') was interrupted; restart policy is {Policy}",
            state.InstanceId,
            midFlight.Seq,
            midFlight.DisplayName,
            restartPolicy);
        if (restartPolicy == RestartPolicy.Verify)
        {
            // Only Verify consults the action's own probe. A probe that throws comes back as
            // Unknown through TryRecoverAsync.
            var recovery = await TryRecoverAsync(state, item, action, midFlight);
            switch (recovery.Status)
            {
                case RecoveryStatus.Completed:
                    // The hardware confirms the interrupted command produced its outcome,
                    // so it is committed exactly as a normal checkpoint 2 would commit it.
                    return await Checkpoint2Async(
                        state,
                        item,
                        action,
                        midFlight.Id,
                        midFlight.Attempt,
                        new SequenceActionResult(recovery.Outputs, recovery.OutPort, null),
                        midFlight.CheckpointJson);

                case RecoveryStatus.NotStarted:
                    // The hardware confirms the command never started, so it is run again.
                    restartPolicy = RestartPolicy.Rerun;
                    break;

                // Unknown: no proof either way, so the step is treated as unsafe to repeat.
                default:
                    restartPolicy = RestartPolicy.Fail;
                    break;
            }
        }

        // Rerun closes the interrupted row as Interrupted and runs the item again one attempt
        // higher, from the row's last checkpoint. Example: interrupted at attempt 2, the rerun is
        // attempt 3.
        if (restartPolicy == RestartPolicy.Rerun)
        {
            await MarkStepAsync(
                state,
                midFlight.Id,
                SequenceStepStatus.Interrupted,
                "IxvoRia restarted while this step was running, so it was started again.");

            return await RunItemAsync(
                state,
                item,
                enteredPort,
                midFlight.Attempt + 1,
                midFlight.CheckpointJson,
                true);
        }

        // Fail: the step may already have moved something, so it counts as a
        // failed attempt and the item's error policy decides what follows.
        return await FailStepAsync(
                   state,
                   item,
                   action,
                   midFlight.Id,
                   1,
                   "This step was interrupted by an IxvoRia restart, and it is not safe to repeat automatically.")
               ?? await RunItemAsync(state, item, enteredPort, midFlight.Attempt + 1, null, false, 1);
    }

    /// <summary>
    /// Builds a recovery context from the interrupted row and asks the action what its hardware
    /// shows. Stored inputs are decoded inside the try, so malformed InputsJson also ends as
    /// Unknown, which ResolveInterruptedAsync turns into the Fail policy.
    /// </summary>
    private async Task<RecoveryOutcome> TryRecoverAsync(
        RunState state,
        SequenceItemDto item,
        ISequenceAction action,
        SequenceStepRun midFlight)
    {
        try
        {
            var context = new SequenceActionRecoveryContext
            {
                InstanceId = state.InstanceId,
                ProjectExecutionId = state.ProjectExecutionId,
                StepRunId = midFlight.Id,
                Inputs = DecodeStoredInputs(item, action, midFlight.InputsJson),
                Devices = state.Devices,
                Log = _logger,
                ConfigJson = item.ConfigJson,
                Types = _valueTypes,
                CheckpointJson = midFlight.CheckpointJson,
                StartedAt = midFlight.StartedAt,
                Attempt = midFlight.Attempt,
            };

            return await action.TryRecoverAsync(context, state.StepToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so a stopping run is not treated as an inconclusive probe.
            throw;
        }
        catch (Exception ex)
        {
            // A probe that cannot be completed is "unknown", not an error
            // in its own right — it settles on whatever the step's restart
            // policy says.
            _logger.LogWarning(
                ex,
                "Recovery probe for '{Item}' failed on run {InstanceId}",
                Label(item),
                state.InstanceId);

            return RecoveryOutcome.Unknown(ex.Message);
        }
    }

    /// <summary>
    /// Records a failed attempt and decides what follows: another attempt
    /// after the item's delay while attempts remain, carrying on along Out
    /// when the item is set to continue and has a single way onward,
    /// otherwise the end of the run. Returns null when another attempt is
    /// due.
    /// </summary>
    private async Task<StepOutcome?> FailStepAsync(
        RunState state,
        SequenceItemDto item,
        ISequenceAction action,
        Guid stepId,
        int attemptsMade,
        string message)
    {
        // Example with OnError set to Retry and RetryCount 3: attemptsMade of 1 or 2 leaves a
        // retry and 3 does not. A RetryCount of 0 counts as 1, so no retry follows the first
        // failure.
        var retriesRemaining = item.OnError == SequenceItemErrorPolicy.Retry
                               && attemptsMade < Math.Max(1, item.RetryCount);
        // Continue needs exactly one way onward. An action with more than one out-port fails the
        // run, with a message naming its ports, rather than picking a branch.
        var branching = action.Descriptor.OutPorts.Count > 1;
        var continueBlocked = !retriesRemaining && item.OnError == SequenceItemErrorPolicy.Continue && branching;
        var continues = !retriesRemaining && item.OnError == SequenceItemErrorPolicy.Continue && !branching;
        // A continuing step always follows its Out link, whatever port it would have chosen.
        var link = continues ? state.Graph.SuccessorLink(item.Id, "Out") : null;
        var next = link?.Item1;
        var runMessage = continueBlocked
            ? $"'{Label(item)}' is set to carry on after a failure, but it has more than one outgoing branch ({string.Join(" / ", action.Descriptor.OutPorts)}), so there is no single way onward. Set it to stop the sequence or to retry instead. The failure was: {message}"
            : $"'{Label(item)}' failed: {message}";

        using (var scope = _scopeFactory.CreateScope())
        {
            var db = Db(scope);
            var step = await db.SequenceStepRuns.FirstOrDefaultAsync(x => x.Id == stepId, CancellationToken.None);
            var instance = await db.SequenceInstances
                .Include(x => x.ProjectExecution)
                .FirstOrDefaultAsync(x => x.Id == state.InstanceId, CancellationToken.None);

            // A found step row is closed as Failed. Only a continuing step also records Out as its
            // chosen port, so ResolveEnteredPortAsync can treat it as the next item's predecessor.
            if (step is not null)
            {
                step.Status = SequenceStepStatus.Failed;
                step.ErrorMessage = message;
                step.CompletedAt = DateTimeOffset.UtcNow;
                if (continues)
                {
                    step.ChosenOutPort = "Out";
                }
            }

            // The instance is left alone while retries remain, moves its pointer on Continue, and
            // is otherwise failed with the run message. All of these go through the one
            // SaveChanges below.
            if (instance is not null && continues)
            {
                instance.NextItemId = next;
            }
            else if (instance is not null && !retriesRemaining)
            {
                instance.Status = SequenceInstanceStatus.Failed;
                instance.ErrorMessage = runMessage;
                instance.CompletedAt = DateTimeOffset.UtcNow;
            }

            await db.SaveChangesAsync(CancellationToken.None);

            if (step is not null)
            {
                await _events.StepUpdatedAsync(SequenceRunDtoMapper.ToDto(step), CancellationToken.None);
            }

            if (instance is not null)
            {
                await _events.InstanceUpdatedAsync(SequenceRunDtoMapper.ToDto(instance, null), CancellationToken.None);
            }
        }

        // The backoff runs only after the failure is committed. It waits on StepToken, so
        // cancelling the step ends the wait with an exception instead of another attempt.
        if (retriesRemaining)
        {
            await DelayForRetryAsync(state, item, attemptsMade);
            return null;
        }

        if (continues)
        {
            _logger.LogInformation(
                "Sequence run {InstanceId}: '{Item}' failed but is set to continue",
                state.InstanceId,
                Label(item));
            return StepOutcome.Advance(next, link?.Item2 ?? "In");
        }

        _logger.LogWarning(
            "Sequence run {InstanceId} failed: {Message}",
            state.InstanceId,
            runMessage);

        return StepOutcome.Stop(SequenceRunOutcome.Failed);
    }

    /// <summary>Upper bound on the doubling wait between retry attempts.</summary>
    private static readonly TimeSpan MaxRetryBackoff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Used by MapOutputs when a result carries no VariableWrites, so the write loop runs over
    /// nothing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JsonElement> EmptyWrites =
        new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    /// <summary>
    /// A standalone JSON null, cloned so it does not depend on the document it was parsed from.
    /// Checkpoint2Async records it for hidden variables that were removed.
    /// </summary>
    private static readonly JsonElement NullElement = JsonDocument.Parse("null").RootElement.Clone();

    /// <summary>
    /// Doubles the item's delay for each earlier attempt, capped at MaxRetryBackoff. Example:
    /// RetryDelaySeconds 10 gives 10 s after attempt 1, 20 s after 2 and 40 s after 3; at attempt
    /// 7, 640 s is cut to 300 s. A zero or negative delay retries at once.
    /// </summary>
    private static Task DelayForRetryAsync(RunState state, SequenceItemDto item, int attemptsMade)
    {
        if (item.RetryDelaySeconds <= 0)
        {
            return Task.CompletedTask;
        }

        var seconds = item.RetryDelaySeconds * Math.Pow(2, Math.Max(0, attemptsMade - 1));
        var delay = TimeSpan.FromSeconds(Math.Min(seconds, MaxRetryBackoff.TotalSeconds));
        return Task.Delay(delay, state.StepToken);
    }

    /// <summary>
    /// Collects only Output-scope variables that hold a value. An output that was never written is
    /// left out of OutputValuesJson rather than stored as null.
    /// </summary>
    private async Task<SequenceRunOutcome> FinishAsync(RunState state)
    {
        var outputs = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var variable in state.Graph.Variables)
        {
            if (variable.Scope == SequenceVariableScope.Output
                && state.Variables.TryGetValue(variable.Name, out var value))
            {
                outputs[variable.Name] = value;
            }
        }

        // Any error message left on the instance is cleared, so a successful run carries none.
        await UpdateInstanceAsync(state, instance =>
        {
            instance.Status = SequenceInstanceStatus.Succeeded;
            instance.OutputValuesJson = Serialize(outputs);
            instance.CompletedAt = DateTimeOffset.UtcNow;
            instance.ErrorMessage = null;
        });

        _logger.LogInformation("Sequence run {InstanceId} finished", state.InstanceId);
        return SequenceRunOutcome.Succeeded;
    }

    /// <summary>
    /// Ends the run at instance level only; no step row is changed here.
    /// </summary>
    private async Task<SequenceRunOutcome> FailRunAsync(RunState state, string message)
    {
        await UpdateInstanceAsync(state, instance =>
        {
            instance.Status = SequenceInstanceStatus.Failed;
            instance.ErrorMessage = message;
            instance.CompletedAt = DateTimeOffset.UtcNow;
        });

        _logger.LogWarning("Sequence run {InstanceId} failed: {Message}", state.InstanceId, message);
        return SequenceRunOutcome.Failed;
    }

    /// <summary>
    /// Any Starting row is closed as Canceled in one set-based update, so a cancelled run leaves no
    /// Starting row behind. ExecuteUpdateAsync writes straight to the database without loading the
    /// rows.
    /// </summary>
    private async Task<SequenceRunOutcome> CancelRunAsync(RunState state)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            await Db(scope).SequenceStepRuns
                .Where(x => x.InstanceId == state.InstanceId && x.Status == SequenceStepStatus.Starting)
                .ExecuteUpdateAsync(
                    s => s
                        .SetProperty(x => x.Status, SequenceStepStatus.Canceled)
                        .SetProperty(x => x.CompletedAt, DateTimeOffset.UtcNow)
                        .SetProperty(x => x.ErrorMessage, "The run was cancelled before this interrupted step could be resolved."),
                    CancellationToken.None);
        }

        await UpdateInstanceAsync(state, instance =>
        {
            instance.Status = SequenceInstanceStatus.Canceled;
            instance.CompletedAt = DateTimeOffset.UtcNow;
        });

        _logger.LogInformation("Sequence run {InstanceId} was cancelled", state.InstanceId);
        return SequenceRunOutcome.Canceled;
    }

    /// <summary>
    /// Outside debug mode only the status changes, and a resume continues from the stored
    /// NextItemId. In debug mode the pointer is stored as NextItemId, so a resume re-enters the
    /// paused item, and a DebugPause records the reason; a pause with no pointer records
    /// Guid.Empty.
    /// </summary>
    private async Task<SequenceRunOutcome> PauseRunAsync(
        RunState state,
        Guid? pointer = null,
        DebugPauseReason reason = DebugPauseReason.User,
        bool debugMode = false,
        string? itemName = null,
        int? attempt = null)
    {
        await UpdateInstanceAsync(state, instance =>
        {
            instance.Status = SequenceInstanceStatus.Paused;
            if (!debugMode)
            {
                return;
            }

            if (pointer is { } at)
            {
                instance.NextItemId = at;
            }

            var debug = SequenceDebugState.Parse(instance.DebugStateJson);
            instance.DebugStateJson = debug.WithPause(new DebugPause(
                DebugPauseKind.Item,
                pointer ?? Guid.Empty,
                reason,
                0,
                DateTimeOffset.UtcNow,
                null,
                itemName,
                attempt)).Serialize();
        });

        _logger.LogInformation("Sequence run {InstanceId} paused ({Reason})", state.InstanceId, reason);
        return SequenceRunOutcome.Paused;
    }

    /// <summary>
    /// Reads the instance's desired state and debug settings without tracking. Cancel wins over
    /// Pause; without debug mode or a pointer nothing else is checked, and a missing instance
    /// returns null.
    /// </summary>
    private async Task<SequenceRunOutcome?> CheckIntentAsync(RunState state, Guid? pointer = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var intent = await db.SequenceInstances
            .AsNoTracking()
            .Where(i => i.Id == state.InstanceId)
            .Select(i => new { i.DesiredState, i.DebugMode, i.DebugStateJson })
            .FirstOrDefaultAsync(state.HostToken);
        if (intent is null)
        {
            return null;
        }

        if (intent.DesiredState == SequenceDesiredState.Cancel)
        {
            return await CancelRunAsync(state);
        }

        if (intent.DesiredState == SequenceDesiredState.Pause)
        {
            return await PauseRunAsync(state, pointer, DebugPauseReason.User, intent.DebugMode);
        }

        if (!intent.DebugMode || pointer is not { } at)
        {
            return null;
        }

        // A pending Resume is used once. It is cleared in the database and, when it was Step, sets
        // StepPending. Returning null lets the current item run even when it has a breakpoint,
        // which is how a resume moves past the breakpoint it stopped on.
        var debug = SequenceDebugState.Parse(intent.DebugStateJson);
        if (debug.Resume is { } resume)
        {
            await ClearResumeAsync(state, debug);
            state.StepPending = resume == DebugResume.Step;
            return null;
        }

        // Step mode pauses at the next item reached whether or not it has a breakpoint, except End
        // and Start. The flag is cleared first, so each Step pauses once.
        if (state.StepPending)
        {
            state.StepPending = false;
            var stepped = state.Graph.Item(at);
            if (stepped is not null && !state.Graph.IsEnd(stepped) && stepped.ActionTypeId != "Start")
            {
                return await PauseRunAsync(state, at, DebugPauseReason.Step, true, stepped.DisplayName, state.PendingAttempt);
            }
        }

        // End and Start never stop on a breakpoint. An item missing from the graph is left to the
        // main loop, which fails the run.
        var item = state.Graph.Item(at);
        if (item is null || state.Graph.IsEnd(item) || item.ActionTypeId == "Start")
        {
            return null;
        }

        if (!debug.BreaksAt(at))
        {
            return null;
        }

        return await PauseRunAsync(state, at, DebugPauseReason.Breakpoint, true, item.DisplayName, state.PendingAttempt);
    }

    /// <summary>
    /// Writes the debug state back without its Resume flag so the same resume is not acted on
    /// twice. No event is published for this change.
    /// </summary>
    private async Task ClearResumeAsync(RunState state, SequenceDebugState debug)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var instance = await db.SequenceInstances
            .Include(i => i.ProjectExecution)
            .FirstOrDefaultAsync(i => i.Id == state.InstanceId, CancellationToken.None);
        if (instance is null)
        {
            return;
        }

        instance.DebugStateJson = (debug with { Resume = null }).Serialize();
        await db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// In debug mode a leftover script pause is dropped. The ReferenceEquals check skips rewriting
    /// the JSON when WithoutStaleScriptPause returned the same object.
    /// </summary>
    private async Task BeginAsync(RunState state)
    {
        await UpdateInstanceAsync(state, instance =>
        {
            instance.Status = SequenceInstanceStatus.Running;
            instance.StartedAt ??= DateTimeOffset.UtcNow;
            instance.ErrorMessage = null;
            if (!instance.DebugMode)
            {
                return;
            }

            var debug = SequenceDebugState.Parse(instance.DebugStateJson);
            var cleaned = debug.WithoutStaleScriptPause();
            if (!ReferenceEquals(cleaned, debug))
            {
                instance.DebugStateJson = cleaned.Serialize();
            }
        });
    }

    /// <summary>
    /// Loads the instance, lets apply change it, saves with CancellationToken.None and publishes
    /// the result. A missing instance makes the whole call do nothing, event included.
    /// </summary>
    private async Task UpdateInstanceAsync(RunState state, Action<SequenceInstance> apply)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var instance = await db.SequenceInstances
            .Include(i => i.ProjectExecution)
            .FirstOrDefaultAsync(i => i.Id == state.InstanceId, CancellationToken.None);
        if (instance is null)
        {
            return;
        }

        apply(instance);
        await db.SaveChangesAsync(CancellationToken.None);
        await _events.InstanceUpdatedAsync(SequenceRunDtoMapper.ToDto(instance, null), CancellationToken.None);
    }

    /// <summary>
    /// Closes one step row with a status and message; ResolveInterruptedAsync uses it for
    /// interrupted rows that are not closed by a checkpoint or FailStepAsync.
    /// </summary>
    private async Task MarkStepAsync(RunState state, Guid stepId, SequenceStepStatus status, string message)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var step = await db.SequenceStepRuns.FirstOrDefaultAsync(x => x.Id == stepId, CancellationToken.None);
        if (step is null)
        {
            return;
        }

        step.Status = status;
        step.ErrorMessage = message;
        step.CompletedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(CancellationToken.None);
        await _events.StepUpdatedAsync(SequenceRunDtoMapper.ToDto(step), CancellationToken.None);
    }

    /// <summary>
    /// Rebuilds watcher state from stored watcher runs. Every root that has triggered on this
    /// instance is latched so MonitorWatcherAsync skips it, and the earliest unfinished run by
    /// TriggeredAt becomes the active one.
    /// </summary>
    private async Task LoadWatcherAsync(RunState state)
    {
        if (state.WatcherRoots.Count == 0)
        {
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var runs = await Db(scope).SequenceWatcherRuns
            .AsNoTracking()
            .Where(x => x.InstanceId == state.InstanceId)
            .OrderBy(x => x.TriggeredAt)
            .ToListAsync(state.HostToken);

        state.WatcherLatchedItemIds.UnionWith(runs.Select(x => x.WatcherItemId));
        var row = runs.FirstOrDefault(x => x.Phase is not (SequenceWatcherPhase.Succeeded or SequenceWatcherPhase.Failed));
        if (row is null)
        {
            return;
        }

        // The stored graph must still contain the root. Otherwise this throws rather than leaving
        // a handler with nothing to start from.
        state.ActiveWatcherRoot = state.WatcherRoots.FirstOrDefault(x => x.Id == row.WatcherItemId);
        if (state.ActiveWatcherRoot is null)
        {
            throw new InvalidOperationException("A durable watcher run refers to a root missing from the pinned sequence.");
        }

        state.WatcherRunId = row.Id;
        // When the row holds no handler pointer, the handler is pointed at the root's Triggered
        // successor.
        state.WatcherHandlerPointer = row.HandlerNextItemId ?? state.Graph.Successor(state.ActiveWatcherRoot.Id, "Triggered");
        state.WatcherTriggered = true;
        await _events.WatcherUpdatedAsync(SequenceRunDtoMapper.ToDto(row), CancellationToken.None);
    }

    /// <summary>
    /// Background polling loop for meridian-flip watchers. It returns when WatcherMonitorStop or
    /// HostToken is cancelled, and at once when there are no watcher roots or no rig.
    /// </summary>
    private async Task MonitorWatcherAsync(RunState state)
    {
        if (state.WatcherRoots.Count == 0 || state.Rig is null)
        {
            return;
        }

        // Roots are filtered once, up front. Non-meridian roots are kept, as are meridian roots
        // whose Enabled is bound to a variable and roots whose inputs cannot be resolved yet; only
        // a meridian root whose Enabled resolves to false is dropped for the whole run.
        var enabledRoots = state.WatcherRoots
            .Where(root =>
            {
                if (root.ActionTypeId != "MeridianFlipWatcher")
                {
                    return true;
                }

                // An Enabled input bound to a variable can change while the run goes on, so it is
                // re-read on every poll below instead of being settled here.
                if (state.Graph.BindingsFor(root.Id).Any(b =>
                        b.Direction == SequenceBindingDirection.In && b.ParameterName == "Enabled" && b.VariableId is not null))
                {
                    return true;
                }

                try
                {
                    var resolved = ResolveInputs(state, root, _actions.Get(root.ActionTypeId));
                    return !resolved.TryGetValue("Enabled", out var enabledValue) || enabledValue.AsBool();
                }
                catch (Exception)
                {
                    // Inputs that cannot be resolved yet are evaluated again on each poll.
                    return true;
                }
            })
            .ToList();
        if (enabledRoots.Count == 0)
        {
            return;
        }

        var site = state.WatcherSite;
        if (site is null)
        {
            _logger.LogWarning("Meridian watcher on {InstanceId} has no observing site", state.InstanceId);
            return;
        }

        // One interval serves every root: the smallest PollSeconds among enabled meridian roots,
        // or 5 seconds when there is none. Example: roots polling at 10 and 30 seconds are both
        // sampled every 10.
        var pollSeconds = enabledRoots
            .Where(x => x.ActionTypeId == "MeridianFlipWatcher")
            .Select(x => MeridianFlipWatcherAction.Read(x.ConfigJson).PollSeconds)
            .DefaultIfEmpty(5)
            .Min();

        while (!state.WatcherMonitorStop.IsCancellationRequested && !state.HostToken.IsCancellationRequested)
        {
            try
            {
                // Sampling stops while a trigger is pending or a handler runs, so a second watcher
                // cannot fire on top of the first. The mount is read once per poll and that sample
                // is shared by every root.
                if (!state.WatcherTriggered && !state.InWatcher)
                {
                    var mount = await state.Devices.GetAsync<IMountOps>();
                    var sample = await mount.ReadStateAsync(state.WatcherMonitorStop.Token);
                    foreach (var root in enabledRoots)
                    {
                        // A root that already triggered is skipped, so each meridian watcher fires
                        // at most once per run, and only meridian roots are evaluated here.
                        if (state.WatcherLatchedItemIds.Contains(root.Id) || root.ActionTypeId != "MeridianFlipWatcher")
                        {
                            continue;
                        }

                        try
                        {
                            // Inputs are resolved again on every poll, so a variable-bound
                            // Enabled, Target and thresholds follow the run's current variables.
                            var inputs = ResolveInputs(state, root, _actions.Get(root.ActionTypeId));
                            if (inputs.TryGetValue("Enabled", out var enabledNow) && !enabledNow.AsBool())
                            {
                                continue;
                            }

                            var target = inputs["Target"].AsObject<ObjectCoordinates>(_valueTypes);
                            var before = inputs["MinutesBeforeMeridian"].AsDouble();
                            var after = inputs["MinutesAfterMeridian"].AsDouble();
                            // Thresholds outside 0 to 60 minutes, NaN or infinite throw. The catch
                            // below logs the problem and moves to the next root, so a bad value
                            // cannot trigger a flip.
                            if (!double.IsFinite(before) || before < 0 || before > 60
                                || !double.IsFinite(after) || after < 0 || after > 60)
                            {
                                throw new InvalidOperationException("Meridian watcher thresholds must be between 0 and 60 minutes.");
                            }

                            var settings = MeridianFlipWatcherAction.Read(root.ConfigJson) with
                            {
                                MinutesBeforeMeridian = before,
                                MinutesAfterMeridian = after,
                            };
                            // The trigger window runs from minus the before-threshold to plus the
                            // after-threshold, both converted to hour-angle degrees. The target's
                            // signed hour angle must fall inside that window.
                            var hourAngle = MeridianMath.SignedHourAngleDegrees(target, site, _timeProvider.GetUtcNow());
                            var windowStart = -MeridianMath.MinutesFromMeridianToDegrees(settings.MinutesBeforeMeridian);
                            var windowEnd = MeridianMath.MinutesFromMeridianToDegrees(settings.MinutesAfterMeridian);
                            if (!MeridianMath.IsInsideTriggerWindow(hourAngle, windowStart, windowEnd))
                            {
                                continue;
                            }

                            // Inside the window, a disconnected, parked or slewing mount only
                            // delays the trigger. The warning is logged once per run through
                            // WatcherSkipLogged, and the root is checked again on the next poll.
                            if (!sample.Connected || sample.Parked || sample.Slewing)
                            {
                                if (!state.WatcherSkipLogged)
                                {
                                    state.WatcherSkipLogged = true;
                                    _logger.LogWarning(
                                        "Meridian watcher on {InstanceId} is inside its window but the mount is {Reason}; waiting",
                                        state.InstanceId,
                                        !sample.Connected ? "disconnected" : sample.Parked ? "parked" : "slewing");
                                }
                                continue;
                            }

                            // The trigger is stored before anything is cancelled, so a crash right
                            // after it still leaves a watcher row for LoadWatcherAsync to resume.
                            await CommitWatcherTriggerAsync(state, root, target, settings, sample);

                            ISequenceAction? current;
                            // The running action is read under WatcherSync, the lock that guards
                            // the current-step fields. Only an action declaring CancelAndRecover
                            // is cancelled at once; otherwise the main loop runs the handler at
                            // its next item boundary.
                            lock (state.WatcherSync)
                            {
                                current = state.CurrentAction;
                            }

                            if (current is not null
                                && current.Descriptor.WatcherInterruption == WatcherInterruptionPolicy.CancelAndRecover)
                            {
                                state.WatcherCancellation.Cancel();
                            }
                            // At most one root triggers per poll.
                            break;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(
                                ex,
                                "Watcher {WatcherItemId} on {InstanceId} could not be evaluated",
                                root.Id,
                                state.InstanceId);
                        }
                    }
                }

                // This wait and the retry wait below both use the watcher clock and the stop
                // token, so stopping the monitor ends either wait at once.
                await Task.Delay(TimeSpan.FromSeconds(pollSeconds), _timeProvider, state.WatcherMonitorStop.Token);
            }
            catch (OperationCanceledException) when (
                state.WatcherMonitorStop.IsCancellationRequested || state.HostToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any failure not caused by the stop or host token is logged, and the loop waits
                // one interval before polling again.
                _logger.LogWarning(ex, "Meridian watcher poll failed for run {InstanceId}", state.InstanceId);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(pollSeconds), _timeProvider, state.WatcherMonitorStop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Stores a watcher trigger at most once per root. An existing row for the root only latches it
    /// and, if that row is unfinished, reattaches to it. Otherwise a new Triggered row records what
    /// was interrupted, the target, the effective settings and the mount state before the flip.
    /// </summary>
    private async Task CommitWatcherTriggerAsync(
        RunState state,
        SequenceItemDto root,
        ObjectCoordinates target,
        MeridianFlipWatcherAction.Config settings,
        MountState sample)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var existing = await db.SequenceWatcherRuns
            .AsNoTracking()
            .Where(x => x.InstanceId == state.InstanceId && x.WatcherItemId == root.Id)
            .OrderByDescending(x => x.TriggeredAt)
            .FirstOrDefaultAsync(CancellationToken.None);
        if (existing is not null)
        {
            state.WatcherLatchedItemIds.Add(root.Id);
            if (existing.Phase is not (SequenceWatcherPhase.Succeeded or SequenceWatcherPhase.Failed))
            {
                state.ActiveWatcherRoot = root;
                state.WatcherRunId = existing.Id;
                state.WatcherHandlerPointer = existing.HandlerNextItemId ?? state.Graph.Successor(root.Id, "Triggered");
                state.WatcherTriggered = true;
            }
            return;
        }

        // The interrupted item and step are read together under WatcherSync, so both describe the
        // same moment of the main lane.
        Guid? interruptedItemId;
        Guid? interruptedStepRunId;
        lock (state.WatcherSync)
        {
            interruptedItemId = state.CurrentItemId;
            interruptedStepRunId = state.CurrentStepRunId;
        }

        var row = new SequenceWatcherRun
        {
            InstanceId = state.InstanceId,
            WatcherItemId = root.Id,
            Phase = SequenceWatcherPhase.Triggered,
            InterruptedItemId = interruptedItemId,
            InterruptedStepRunId = interruptedStepRunId,
            HandlerNextItemId = state.Graph.Successor(root.Id, "Triggered"),
            TargetJson = JsonSerializer.Serialize(target, SequenceValueTypeRegistry.JsonOptions),
            SettingsJson = JsonSerializer.Serialize(settings, SequenceValueTypeRegistry.JsonOptions),
            PreMountStateJson = JsonSerializer.Serialize(sample, SequenceValueTypeRegistry.JsonOptions),
            TriggeredAt = _timeProvider.GetUtcNow(),
        };

        db.SequenceWatcherRuns.Add(row);
        await db.SaveChangesAsync(CancellationToken.None);

        // In-memory flags are set only after the row is saved, so they never name a watcher run
        // that the database lacks.
        state.ActiveWatcherRoot = root;
        state.WatcherRunId = row.Id;
        state.WatcherHandlerPointer = row.HandlerNextItemId;
        state.WatcherTriggered = true;
        state.WatcherLatchedItemIds.Add(root.Id);

        await _events.WatcherUpdatedAsync(SequenceRunDtoMapper.ToDto(row), CancellationToken.None);
        await ReportAsync(state, "Watcher '" + Label(root) + "' triggered — suspending the main sequence safely.");
    }

    /// <summary>
    /// Fails the watcher row and the whole instance in one SaveChanges, with the instance message
    /// prefixed as a handler failure. When no watcher row is known, only the instance is failed.
    /// </summary>
    private async Task<SequenceRunOutcome> WatcherFailureOutcomeAsync(RunState state, string message)
    {
        var runMessage = "Watcher handler failed: " + message;
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);
        var now = _timeProvider.GetUtcNow();

        SequenceWatcherRun? watcher = null;
        if (state.WatcherRunId is { } watcherId)
        {
            watcher = await db.SequenceWatcherRuns.FirstOrDefaultAsync(x => x.Id == watcherId, CancellationToken.None);
            if (watcher is not null)
            {
                watcher.Phase = SequenceWatcherPhase.Failed;
                watcher.ErrorMessage = message;
                watcher.CompletedAt = now;
            }
        }

        var instance = await db.SequenceInstances
            .Include(x => x.ProjectExecution)
            .FirstAsync(x => x.Id == state.InstanceId, CancellationToken.None);
        instance.Status = SequenceInstanceStatus.Failed;
        instance.ErrorMessage = runMessage;
        instance.CompletedAt = now;
        await db.SaveChangesAsync(CancellationToken.None);

        if (watcher is not null)
        {
            await _events.WatcherUpdatedAsync(SequenceRunDtoMapper.ToDto(watcher), CancellationToken.None);
        }

        await _events.InstanceUpdatedAsync(SequenceRunDtoMapper.ToDto(instance, null), CancellationToken.None);
        _logger.LogWarning("Sequence run {InstanceId} failed in watcher: {Message}", state.InstanceId, message);
        return SequenceRunOutcome.Failed;
    }

    /// <summary>
    /// Sets the phase with a direct update, then reads the row back to publish it, because
    /// ExecuteUpdateAsync returns no entity.
    /// </summary>
    private async Task UpdateWatcherPhaseAsync(RunState state, SequenceWatcherPhase phase)
    {
        if (state.WatcherRunId is not { } id)
        {
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        await Db(scope).SequenceWatcherRuns
            .Where(x => x.Id == id)
            .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.Phase, phase), CancellationToken.None);
        await EmitWatcherAsync(id);
    }

    /// <summary>
    /// Copies the instance's error message onto the failed watcher row, with a generic text when
    /// the instance has none.
    /// </summary>
    private async Task MarkWatcherFailedFromInstanceAsync(RunState state)
    {
        if (state.WatcherRunId is not { } id)
        {
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var error = await db.SequenceInstances
            .AsNoTracking()
            .Where(x => x.Id == state.InstanceId)
            .Select(x => x.ErrorMessage)
            .FirstOrDefaultAsync(CancellationToken.None);
        var now = _timeProvider.GetUtcNow();

        await db.SequenceWatcherRuns
            .Where(x => x.Id == id)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(x => x.Phase, SequenceWatcherPhase.Failed)
                    .SetProperty(x => x.ErrorMessage, error ?? "The watcher handler failed.")
                    .SetProperty(x => x.CompletedAt, now),
                CancellationToken.None);
        await EmitWatcherAsync(id);
    }

    /// <summary>
    /// Gate before imaging resumes after a handler. It throws unless the mount is connected,
    /// tracking, unparked and still, and, for meridian watchers, unless the flip is evident. The
    /// post-flip mount state is stored only when every check passes.
    /// </summary>
    private async Task CapturePostWatcherStateAsync(RunState state)
    {
        if (state.WatcherRunId is not { } id)
        {
            return;
        }

        var mount = await state.Devices.GetAsync<IMountOps>();
        var sample = await mount.ReadStateAsync(state.HostToken);
        if (!sample.Connected || !sample.Tracking || sample.Parked || sample.Slewing)
        {
            throw new InvalidOperationException("The watcher cannot resume imaging because the mount is disconnected, parked, still moving, or not tracking.");
        }

        var json = JsonSerializer.Serialize(sample, SequenceValueTypeRegistry.JsonOptions);

        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var watcher = await db.SequenceWatcherRuns
            .AsNoTracking()
            .FirstAsync(x => x.Id == id, CancellationToken.None);

        // Flip evidence: when both pier sides are known, they must differ, so the same side before
        // and after throws.
        if (state.ActiveWatcherRoot?.ActionTypeId == "MeridianFlipWatcher")
        {
            var before = ReadMountState(watcher.PreMountStateJson);
            if (before is not null
                && before.PierSide != MountPierSide.Unknown
                && sample.PierSide != MountPierSide.Unknown
                && before.PierSide == sample.PierSide)
            {
                throw new InvalidOperationException("The watcher handler finished but the mount still reports the same pier side. The sequence cannot safely resume imaging.");
            }

            // When the pier side is unknown in either sample, the handler must instead contain a
            // succeeded slew or meridian-flip step whose stored inputs enable centring.
            if (before is null
                || before.PierSide == MountPierSide.Unknown
                || sample.PierSide == MountPierSide.Unknown)
            {
                var slews = await db.SequenceStepRuns
                    .AsNoTracking()
                    .Where(x => x.WatcherRunId == id
                                && (x.ActionTypeId == "MountSlew" || x.ActionTypeId == "PerformMeridianFlip")
                                && x.Status == SequenceStepStatus.Succeeded)
                    .Select(x => x.InputsJson)
                    .ToListAsync(CancellationToken.None);
                if (!slews.Any(HasEnabledCentering))
                {
                    throw new InvalidOperationException("This controller does not report pier side, so the watcher handler must include a successful Mount: Slew to Coordinates action with plate-solve centring enabled before Resume Sequence.");
                }
            }
        }

        await db.SequenceWatcherRuns
            .Where(x => x.Id == id)
            .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.PostMountStateJson, json), CancellationToken.None);
    }

    /// <summary>
    /// Returns null for blank or malformed JSON, which the caller treats like an unknown pier side.
    /// </summary>
    private static MountState? ReadMountState(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<MountState>(json, SequenceValueTypeRegistry.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// True only when Centering is an object whose enabled is JSON true. Example:
    /// {"Centering":{"enabled":true}} passes, while "enabled":"true" as a string, a missing
    /// Centering or malformed JSON does not.
    /// </summary>
    private static bool HasEnabledCentering(string? inputsJson)
    {
        if (string.IsNullOrWhiteSpace(inputsJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(inputsJson);
            return document.RootElement.TryGetProperty("Centering", out var centering)
                   && centering.ValueKind == JsonValueKind.Object
                   && centering.TryGetProperty("enabled", out var enabled)
                   && enabled.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the watcher row fresh and publishes it; a row that no longer exists is not published.
    /// </summary>
    private async Task EmitWatcherAsync(Guid id)
    {
        using var scope = _scopeFactory.CreateScope();
        var watcher = await Db(scope).SequenceWatcherRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, CancellationToken.None);
        if (watcher is not null)
        {
            await _events.WatcherUpdatedAsync(SequenceRunDtoMapper.ToDto(watcher), CancellationToken.None);
        }
    }

    /// <summary>
    /// Fails an instance by id without a RunState; a missing instance is ignored.
    /// </summary>
    private async Task FailInstanceAsync(Guid instanceId, string message)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var instance = await db.SequenceInstances
            .Include(i => i.ProjectExecution)
            .FirstOrDefaultAsync(i => i.Id == instanceId, CancellationToken.None);
        if (instance is null)
        {
            return;
        }

        instance.Status = SequenceInstanceStatus.Failed;
        instance.ErrorMessage = message;
        instance.CompletedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(CancellationToken.None);
        await _events.InstanceUpdatedAsync(SequenceRunDtoMapper.ToDto(instance, null), CancellationToken.None);
    }

    /// <summary>
    /// Builds an action's inputs. For each In parameter, the first In binding decides: a bound
    /// variable, else a literal, else the parameter default, and a required parameter with none of
    /// these throws. An optional variable-bound input whose variable has not been written is left
    /// out, with no fallback to the default.
    /// </summary>
    private Dictionary<string, SequenceValue> ResolveInputs(RunState state, SequenceItemDto item, ISequenceAction action)
    {
        var parameters = action.ResolveParameters(item.ConfigJson);
        var bindings = state.Graph.BindingsFor(item.Id);
        var inputs = new Dictionary<string, SequenceValue>(StringComparer.Ordinal);

        foreach (var parameter in parameters)
        {
            if (parameter.Direction != ParameterDirection.In)
            {
                continue;
            }

            var binding = bindings.FirstOrDefault(b =>
                b.Direction == SequenceBindingDirection.In && b.ParameterName == parameter.Name);

            if (binding?.VariableId is { } variableId)
            {
                var variable = state.Graph.Variable(variableId)
                    ?? throw new InvalidOperationException(
                        "'" + Label(item) + "' reads a variable that is no longer part of this run's sequence.");

                if (!state.Variables.TryGetValue(variable.Name, out var current))
                {
                    if (parameter.Required)
                    {
                        throw new InvalidOperationException(
                            $"'{Label(item)}' needs a value for '{parameter.Name}', but nothing has written to '{variable.Name}' yet.");
                    }
                }
                else
                {
                    // Stored variable JSON is converted with the variable's own type, not the
                    // parameter's.
                    if (!SequenceValue.TryCreate(variable.Type, current, _valueTypes, out var value, out var error))
                    {
                        throw new InvalidOperationException(
                            $"The variable '{variable.Name}' no longer holds a usable {variable.Type} value: {error}");
                    }
                    inputs[parameter.Name] = value;
                }
            }
            else if (binding?.LiteralJson is { } literal)
            {
                if (!SequenceValue.TryParse(parameter.Type, literal, _valueTypes, out var value, out var error))
                {
                    throw new InvalidOperationException(
                        $"The value typed for '{parameter.Name}' on '{Label(item)}' is not usable: {error}");
                }
                inputs[parameter.Name] = value;
            }
            else if (parameter.DefaultValueJson is { } fallback)
            {
                if (!SequenceValue.TryParse(parameter.Type, fallback, _valueTypes, out var value, out var error))
                {
                    throw new InvalidOperationException(
                        $"The default value for '{parameter.Name}' on '{Label(item)}' is not usable: {error}");
                }
                inputs[parameter.Name] = value;
            }
            else if (parameter.Required)
            {
                throw new InvalidOperationException(
                    $"Nothing is connected to the '{parameter.Name}' input of '{Label(item)}', so the step cannot run.");
            }
        }

        return inputs;
    }

    /// <summary>
    /// Splits an action result into recorded outputs and variable writes. Hidden-state outputs are
    /// recorded unchecked. Other outputs count only when declared as Out parameters, and write a
    /// variable only when bound to one that still exists, after conversion to its type.
    /// </summary>
    private (Dictionary<string, JsonElement>, Dictionary<string, JsonElement>) MapOutputs(
        RunState state,
        SequenceItemDto item,
        ISequenceAction action,
        SequenceActionResult result)
    {
        var parameters = action.ResolveParameters(item.ConfigJson);
        var bindings = state.Graph.BindingsFor(item.Id);
        var outputs = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var writes = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        foreach (var (name, value) in result.Outputs)
        {
            if (SequenceHiddenState.IsHidden(name))
            {
                outputs[name] = value.Json;
                continue;
            }

            var parameter = parameters.FirstOrDefault(p => p.Direction == ParameterDirection.Out && p.Name == name);
            if (parameter is null)
            {
                continue;
            }

            outputs[name] = value.Json;
            var binding = bindings.FirstOrDefault(b =>
                b.Direction == SequenceBindingDirection.Out && b.ParameterName == name);
            if (binding?.VariableId is not { } variableId)
            {
                continue;
            }

            var variable = state.Graph.Variable(variableId);
            if (variable is null)
            {
                continue;
            }

            if (!SequenceValue.TryCreate(variable.Type, value.Json, _valueTypes, out var converted, out var error))
            {
                throw new InvalidOperationException(
                    $"'{Label(item)}' produced a '{name}' value that does not fit the variable '{variable.Name}': {error}");
            }
            writes[variable.Name] = converted.Json;
        }

        // Explicit writes are applied last to the same dictionary, so they win over a bound output
        // that writes the same variable.
        foreach (var (name, json) in result.VariableWrites ?? EmptyWrites)
        {
            var variable = state.Graph.Variables.FirstOrDefault(v => v.Name == name)
                ?? throw new InvalidOperationException(
                    $"'{Label(item)}' wrote to '{name}', which is not a variable in this sequence. Check the spelling, or add the variable in the Variables panel.");

            // Input-scope variables are read-only to actions. A write to one throws, and
            // Checkpoint2Async turns that into a failed step.
            if (variable.Scope == SequenceVariableScope.Input)
            {
                throw new InvalidOperationException(
                    $"'{Label(item)}' tried to change the sequence input '{name}'. Inputs are what the run was started with — write a local or an output instead.");
            }

            if (!SequenceValue.TryCreate(variable.Type, json, _valueTypes, out var converted, out var error))
            {
                throw new InvalidOperationException(
                    $"'{Label(item)}' wrote a '{name}' value that does not fit the variable's type ({variable.Type}): {error}");
            }
            writes[name] = converted.Json;
        }

        return (writes, outputs);
    }

    /// <summary>
    /// Best-effort rebuild of stored inputs for recovery: names with no matching In parameter, and
    /// values that no longer convert, are dropped silently rather than failing.
    /// </summary>
    private Dictionary<string, SequenceValue> DecodeStoredInputs(SequenceItemDto item, ISequenceAction action, string? json)
    {
        var inputs = new Dictionary<string, SequenceValue>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json))
        {
            return inputs;
        }

        var parameters = action.ResolveParameters(item.ConfigJson);
        foreach (var (name, stored) in ReadJsonObject(json))
        {
            var parameter = parameters.FirstOrDefault(p => p.Direction == ParameterDirection.In && p.Name == name);
            if (parameter is not null && SequenceValue.TryCreate(parameter.Type, stored, _valueTypes, out var value, out _))
            {
                inputs[name] = value;
            }
        }

        return inputs;
    }

    /// <summary>
    /// Assembles what an action sees for one attempt. HiddenState is a filtered copy of
    /// hidden-named variables taken at this moment, and Variables is a view built from the same
    /// values.
    /// </summary>
    private SequenceActionContext BuildContext(
        RunState state,
        SequenceItemDto item,
        SequenceStepRun step,
        IReadOnlyDictionary<string, SequenceValue> inputs,
        int attempt,
        bool resumed,
        string? checkpoint,
        string enteredPort)
    {
        return new SequenceActionContext
        {
            InstanceId = state.InstanceId,
            ProjectExecutionId = state.ProjectExecutionId,
            ItemId = item.Id,
            StepRunId = step.Id,
            ExecutionLane = state.InWatcher ? SequenceExecutionLane.Watcher : SequenceExecutionLane.Main,
            WatcherRunId = state.InWatcher ? state.WatcherRunId : null,
            TelescopeId = state.Rig?.TelescopeId,
            ControllerId = state.Rig?.ControllerId,
            Site = state.WatcherSite,
            EnteredPort = enteredPort,
            Inputs = inputs,
            HiddenState = state.Variables
                .Where(kv => SequenceHiddenState.IsHidden(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
            Devices = state.Devices,
            Log = _logger,
            Attempt = attempt,
            IsResumedAttempt = resumed,
            CheckpointJson = checkpoint,
            ConfigJson = item.ConfigJson,
            Types = _valueTypes,
            ProgressReporter = (message, _) => ReportAsync(state, message),
            Debug = BuildDebugBridge(state, item),
            Variables = SequenceVariableView.Build(state.Graph.Variables, state.Variables),
            CheckpointWriter = async (value, _) =>
            {
                // Updates only this step row's CheckpointJson, right away and with
                // CancellationToken.None. Checkpoint2Async later writes the final checkpoint over
                // it.
                using var scope = _scopeFactory.CreateScope();
                await Db(scope).SequenceStepRuns
                    .Where(x => x.Id == step.Id)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CheckpointJson, value), CancellationToken.None);
            },
        };
    }

    /// <summary>
    /// Returns no bridge outside debug mode. The bridge starts from this item's requested script
    /// lines and gets two callbacks: one stores the effective lines beside the requested ones, the
    /// other records a script pause at a line, or clears the pause when the line is null.
    /// </summary>
    private SequenceDebugBridge? BuildDebugBridge(RunState state, SequenceItemDto item)
    {
        if (!state.DebugMode)
        {
            return null;
        }

        var requested = state.DebugScriptLines.GetValueOrDefault(item.Id.ToString())?.Requested ?? Array.Empty<int>();
        return new SequenceDebugBridge(
            _runControl.DebugSessionFor(state.InstanceId),
            requested,
            async (itemId, effective, ct) =>
            {
                await MutateDebugAsync(state.InstanceId, debug =>
                {
                    var key = itemId.ToString();
                    var breakpoints = new Dictionary<string, ScriptBreakpointSet>(debug.ScriptBreakpoints);
                    var existing = breakpoints.GetValueOrDefault(key);
                    breakpoints[key] = new ScriptBreakpointSet(existing?.Requested ?? Array.Empty<int>(), effective);
                    return debug with { ScriptBreakpoints = breakpoints };
                }, ct);
            },
            async (itemId, line, ct) =>
            {
                await MutateDebugAsync(state.InstanceId, debug => line is { } at
                    ? debug.WithPause(new DebugPause(
                        DebugPauseKind.Script,
                        itemId,
                        DebugPauseReason.Breakpoint,
                        0,
                        DateTimeOffset.UtcNow,
                        at,
                        item.DisplayName,
                        null))
                    : debug with { Paused = null }, ct);
            });
    }

    /// <summary>
    /// Read-modify-write of DebugStateJson in a fresh scope. Unlike the other writers here, it
    /// honours the caller's token.
    /// </summary>
    private async Task MutateDebugAsync(Guid instanceId, Func<SequenceDebugState, SequenceDebugState> mutate, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = Db(scope);

        var instance = await db.SequenceInstances
            .Include(i => i.ProjectExecution)
            .FirstOrDefaultAsync(i => i.Id == instanceId, ct);
        if (instance is null)
        {
            return;
        }

        instance.DebugStateJson = mutate(SequenceDebugState.Parse(instance.DebugStateJson)).Serialize();
        await db.SaveChangesAsync(ct);
        await _events.InstanceUpdatedAsync(SequenceRunDtoMapper.ToDto(instance, null), ct);
    }

    /// <summary>
    /// Returns the top-level properties of a JSON object, each cloned because the document is
    /// disposed on return. Blank input or a non-object root gives an empty result; malformed JSON
    /// throws JsonException.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadJsonObject(string? json)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json))
        {
            return values;
        }

        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return values;
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            values[property.Name] = property.Value.Clone();
        }

        return values;
    }

    /// <summary>
    /// Stores inputs as a name-to-JSON object, the shape ReadJsonObject and DecodeStoredInputs read
    /// back.
    /// </summary>
    private static string EncodeValues(IReadOnlyDictionary<string, SequenceValue> values)
    {
        return Serialize(values.ToDictionary(kv => kv.Key, kv => kv.Value.Json, StringComparer.Ordinal));
    }

    private static string Serialize(Dictionary<string, JsonElement> values)
    {
        return JsonSerializer.Serialize(values, SequenceValueTypeRegistry.JsonOptions);
    }

    /// <summary>
    /// Progress is optional, and with no callback this completes at once. HostToken is always
    /// passed, whatever token the caller holds.
    /// </summary>
    private Task ReportAsync(RunState state, string message)
    {
        return state.Progress?.Invoke(message, state.HostToken) ?? Task.CompletedTask;
    }

    private static IxvoRiaDbContext Db(IServiceScope scope)
    {
        return scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
    }

    /// <summary>
    /// The name used in messages: DisplayName, else ActionTypeId, else a generic phrase.
    /// </summary>
    private static string Label(SequenceItemDto item)
    {
        if (string.IsNullOrWhiteSpace(item.DisplayName))
        {
            return string.IsNullOrWhiteSpace(item.ActionTypeId) ? "an unnamed item" : item.ActionTypeId;
        }

        return item.DisplayName;
    }

    /// <summary>
    /// Returns null when the instance lacks a telescope or controller id. An online controller with
    /// confirmed identity whose last telescope differs from the run's raises an error; any other
    /// case, including a missing or offline controller, is passed to SequencerRig.For.
    /// </summary>
    private static async Task<SequencerRunContext?> ResolveRigAsync(
        IxvoRiaDbContext db,
        SequenceInstance instance,
        CancellationToken ct)
    {
        if (instance.TelescopeId is not { } telescopeId || instance.ControllerId is not { } controllerId)
        {
            return null;
        }

        var controller = await db.TelescopeControllers
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == controllerId, ct);

        if (controller?.IsOnline == true
            && TelescopeOnlineStatus.HasConfirmedIdentity(controller)
            && controller.LastTelescopeId != telescopeId)
        {
            throw new InvalidOperationException(
                "'" + instance.TelescopeName + "' is offline: this controller is currently capturing with another telescope.");
        }

        return SequencerRig.For(controller, telescopeId, instance.TelescopeName);
    }

    /// <summary>
    /// Result of one item. A non-null Terminal ends the run; otherwise Next and NextPort say where
    /// the main loop goes, and a null Next there fails the run as unconnected.
    /// </summary>
    private readonly record struct StepOutcome(SequenceRunOutcome? Terminal, Guid? Next, string NextPort)
    {
        public static StepOutcome Advance(Guid? next, string nextPort = "In") => new(null, next, nextPort);

        public static StepOutcome Stop(SequenceRunOutcome outcome) => new(outcome, null, "In");
    }

    /// <summary>
    /// Mutable per-run state shared by the interpreter and the watcher monitor. CurrentAction,
    /// CurrentItemId and CurrentStepRunId are read by the monitor under WatcherSync.
    /// </summary>
    private sealed class RunState
    {
        public SequenceItemDto? ActiveWatcherRoot { get; set; }
        public SiteLocation? WatcherSite { get; init; }
        /// <summary>
        /// Set when a trigger is stored or reloaded. The main loop tests it to run the handler, and
        /// the monitor tests it to stop sampling.
        /// </summary>
        public bool WatcherTriggered { get; set; }
        /// <summary>
        /// Keeps the mount-not-ready warning to one log line per run.
        /// </summary>
        public bool WatcherSkipLogged { get; set; }
        /// <summary>
        /// True while handler steps run; it routes new step rows and pointer updates to the watcher
        /// lane.
        /// </summary>
        public bool InWatcher { get; set; }
        public Guid? WatcherRunId { get; set; }
        public Guid? WatcherHandlerPointer { get; set; }
        public ISequenceAction? CurrentAction { get; set; }
        public Guid? CurrentItemId { get; set; }
        public Guid? CurrentStepRunId { get; set; }
        public bool DebugMode { get; init; }
        /// <summary>
        /// Set by a Step resume, so the next boundary pauses; cleared as soon as that boundary is
        /// checked.
        /// </summary>
        public bool StepPending { get; set; }
        public required Guid InstanceId { get; init; }
        public Guid? ProjectExecutionId { get; init; }
        public required SequenceGraph Graph { get; init; }
        public required ICapabilityAccessor Devices { get; init; }
        public SequencerRunContext? Rig { get; init; }
        /// <summary>
        /// In-memory mirror of the instance's VariablesJson, replaced only after Checkpoint2Async
        /// commits.
        /// </summary>
        public required Dictionary<string, JsonElement> Variables { get; set; }
        /// <summary>
        /// Used for reads, progress and the monitor loop. Most writes use CancellationToken.None
        /// instead, so a commit is not cut off midway.
        /// </summary>
        public required CancellationToken HostToken { get; init; }
        public required CancellationToken CancelToken { get; init; }
        /// <summary>
        /// Cancels recovery probes and retry backoff waits.
        /// </summary>
        public required CancellationToken StepToken { get; init; }
        public Func<string, CancellationToken, Task>? Progress { get; init; }
        public object WatcherSync { get; } = new();
        public IReadOnlyList<SequenceItemDto> WatcherRoots { get; set; } = Array.Empty<SequenceItemDto>();
        /// <summary>
        /// Roots that have triggered in this run; the monitor and CommitWatcherTriggerAsync skip
        /// them.
        /// </summary>
        public HashSet<Guid> WatcherLatchedItemIds { get; } = new();
        /// <summary>
        /// Cancelled by the monitor when a trigger fires during an action declaring
        /// CancelAndRecover.
        /// </summary>
        public CancellationTokenSource WatcherCancellation { get; set; } = new();
        public CancellationTokenSource WatcherMonitorStop { get; } = new();
        public Task WatcherMonitorTask { get; set; } = Task.CompletedTask;
        public IReadOnlyDictionary<string, ScriptBreakpointSet> DebugScriptLines { get; init; } =
            new Dictionary<string, ScriptBreakpointSet>();
        /// <summary>
        /// Attempt number of the item at the current boundary, recorded in debug pauses before that
        /// item has a step row.
        /// </summary>
        public int PendingAttempt { get; set; } = 1;
    }
}
