using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Everything an action is handed when its run is being recovered after an interruption, where
/// the process may have died in the middle of the step.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately a <b>separate</b> type from <see cref="SequenceActionContext"/>. An action that cannot tell
/// from this what happened must say <b>unknown</b>, never fall back to doing the work: defaulting to
/// "it never happened" would risk running the work twice.
/// </para>
/// </remarks>
public sealed class SequenceActionRecoveryContext : SequenceActionContextBase
{
    /// <summary>The run being recovered.</summary>
    public required Guid InstanceId { get; init; }

    /// <summary>The execution, if recovery was opened through a project frame rather than an instance.</summary>
    public Guid? ProjectExecutionId { get; init; }

    /// <summary>The persisted step row of the interrupted attempt.</summary>
    public required Guid StepRunId { get; init; }

    /// <summary>The values that arrived on the action's inputs.</summary>
    public required IReadOnlyDictionary<string, SequenceValue> Inputs { get; init; }

    /// <summary>The runtime devices this attempt's branch declared (a capability no branch targets reads as null).</summary>
    public required ICapabilityAccessor Devices { get; init; }

    /// <summary>The step's logger.</summary>
    public required ILogger Log { get; init; }

    /// <summary>The action's latest persisted checkpoint before the interruption, or null when it never recorded one.</summary>
    public string CheckpointJson { get; init; }

    /// <summary>When the interrupted attempt was started.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>The attempt being recovered.</summary>
    public int Attempt { get; init; } = 1;
}
