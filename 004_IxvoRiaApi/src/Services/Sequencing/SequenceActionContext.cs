using IxvoRia.Api.Services.Sequencing.Debugging;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Everything one action execution is handed: who it is, the inputs connected to it, the devices,
/// the port that entered it, the site being imaged at, and where its progress is recorded.
/// </summary>
public sealed class SequenceActionContext : SequenceActionContextBase
{
    /// <summary>
    /// One shared empty map is the default for HiddenState, so a context built without prior state
    /// is never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, System.Text.Json.JsonElement> NoHiddenState =
        new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);

    /// <summary>
    /// Ordinal comparison matches the prefix test, so keys differing only by case stay separate.
    /// </summary>
    private readonly Dictionary<string, System.Text.Json.JsonElement?> _hiddenWrites =
        new(StringComparer.Ordinal);

    /// <summary>The one run being executed.</summary>
    public required Guid InstanceId { get; init; }

    /// <summary>The execution that made this call, when a project is running.</summary>
    public Guid? ProjectExecutionId { get; init; }

    /// <summary>The item on the canvas being executed.</summary>
    public required Guid ItemId { get; init; }

    /// <summary>This execution's persisted step row.</summary>
    public required Guid StepRunId { get; init; }

    /// <summary>The project execution's running or completion lane. Null for a standalone action.</summary>
    public Models.Sequencing.SequenceExecutionLane? ExecutionLane { get; init; }

    /// <summary>The watcher being serviced now, when there is one.</summary>
    public Guid? WatcherRunId { get; init; }

    /// <summary>The telescope this step may drive, when its branch declared one (null = no device work).</summary>
    public Guid? TelescopeId { get; init; }

    /// <summary>
    /// Set alongside TelescopeId when a branch declares a controller; null otherwise.
    /// </summary>
    public Guid? ControllerId { get; init; }

    /// <summary>
    /// The imaging site from the nearest enclosing project frame; null outside a coordinate frame.
    /// </summary>
    public SiteLocation Site { get; init; }

    /// <summary>The values arriving on the item's connected input ports.</summary>
    public required IReadOnlyDictionary<string, SequenceValue> Inputs { get; init; }

    /// <summary>The runtime devices the node may drive.</summary>
    public required ICapabilityAccessor Devices { get; init; }

    /// <summary>The step's logger.</summary>
    public required ILogger Log { get; init; }

    /// <summary>True when this attempt resumes one interrupted by a restart.</summary>
    public bool IsResumedAttempt { get; init; }

    /// <summary>
    /// The most recently persisted progress record from <see cref="SetCheckpointAsync"/>, if present.
    /// </summary>
    public string CheckpointJson { get; set; }

    /// <summary>Records a user-visible progress phase without changing action outputs.</summary>
    public Func<string, CancellationToken, Task> ProgressReporter { get; init; }

    /// <summary>Persists this action's latest JSON checkpoint.</summary>
    public Func<string, CancellationToken, Task> CheckpointWriter { get; init; }

    /// <summary>The attempt for which this context was prepared.</summary>
    public int Attempt { get; init; } = 1;

    /// <summary>
    /// Hidden state written during this attempt; a null value clears the key.
    /// </summary>
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement?> HiddenWrites
        => _hiddenWrites;

    /// <summary>
    /// Hidden action state persisted by a prior attempt. Only keys beginning with
    /// <see cref="SequenceHiddenState.Prefix"/> are accepted: they are unreachable from sequence wires and
    /// therefore cannot overwrite a user-visible variable.
    /// </summary>
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement> HiddenState { get; init; }
        = NoHiddenState;

    /// <summary>
    /// The prefix is enforced on reads too, so a wrong key throws instead of just missing.
    /// </summary>
    public bool TryGetHiddenState(string key, out System.Text.Json.JsonElement value)
    {
        RequirePrefix(key);
        return HiddenState.TryGetValue(key, out value);
    }

    /// <summary>
    /// Writes only go into this attempt's write map; HiddenState keeps the prior values and does
    /// not change during the attempt.
    /// </summary>
    public void SetHiddenState(string key, object value)
    {
        RequirePrefix(key);
        // A null value is stored as a null entry, which marks the key for clearing rather than
        // removing it from this map.
        _hiddenWrites[key] = value is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(
            value, value.GetType(), SequenceValueTypeRegistry.JsonOptions);
    }

    /// <summary>
    /// A null key is checked as empty, so it fails with the same ArgumentException instead of a
    /// null reference error.
    /// </summary>
    private static void RequirePrefix(string key)
    {
        if (!SequenceHiddenState.IsHidden(key ?? string.Empty))
        {
            throw new ArgumentException(
                $"'{key}' is not a hidden-state key. Action state must start with " +
                $"'{SequenceHiddenState.Prefix}' so it cannot collide with a user's variable.",
                nameof(key));
        }
    }

    /// <summary>
    /// Records this action's latest progress checkpoint and hands it to the checkpoint writer.
    /// </summary>
    public Task SetCheckpointAsync(object checkpoint, CancellationToken ct = default)
    {
        // The in-memory checkpoint updates before the writer runs, so it changes even if
        // persisting fails; null clears it.
        CheckpointJson = checkpoint is null
            ? null
            : System.Text.Json.JsonSerializer.Serialize(
            checkpoint, checkpoint.GetType(), SequenceValueTypeRegistry.JsonOptions);
        // With no writer the checkpoint stays in memory only and the call completes at once.
        return CheckpointWriter?.Invoke(CheckpointJson, ct) ?? Task.CompletedTask;
    }

    /// <summary>
    /// The port the run entered this item by.
    /// </summary>
    public string EnteredPort { get; init; } = "In";

    /// <summary>
    /// Reports a phase or sub-step for a human reading the run status. Never part of the action's outputs —
    /// it changes what is displayed, not what runs next.
    /// </summary>
    public Task ReportProgressAsync(string message, CancellationToken ct = default)
        => ProgressReporter?.Invoke(message, ct) ?? Task.CompletedTask;

    /// <summary>
    /// The value on one declared input; throws if nothing is connected to it — an input is what an action is
    /// <i>for</i>, not an optional extra.
    /// </summary>
    public SequenceValue RequireInput(string name) => Inputs.TryGetValue(name, out var value)
        ? value
        : throw new InvalidOperationException(
            $"Nothing is connected to this item's '{name}' input, so the step cannot run.");

    /// <summary>The value on one declared input, or false when nothing is connected to it.</summary>
    public bool TryGetInput(string name, out SequenceValue value) => Inputs.TryGetValue(name, out value);

    /// <summary>The run's shared variable store, read-only.</summary>
    public SequenceVariableView Variables { get; init; }

    /// <summary>
    /// Debug hooks, when the run has a debug controller.
    /// </summary>
    public SequenceDebugBridge Debug { get; init; }
}
