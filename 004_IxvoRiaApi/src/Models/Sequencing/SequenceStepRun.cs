namespace IxvoRia.Api.Models.Sequencing;

/// <summary>
/// One execution of one item, written per attempt.
/// </summary>
public class SequenceStepRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid InstanceId { get; set; }
    public SequenceInstance? Instance { get; set; }

    public SequenceExecutionLane ExecutionLane { get; set; }

    /// <summary>
    /// Set only when this row belongs to a watcher's execution lane; identifies the
    /// watcher run that produced it. Null on main-lane rows.
    /// </summary>
    public Guid? WatcherRunId { get; set; }
    public SequenceWatcherRun? WatcherRun { get; set; }

    /// <summary>
    /// Order of step rows within the instance, so history replays in sequence.
    /// </summary>
    public int Seq { get; set; }
    public Guid ItemId { get; set; }
    public string ActionTypeId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Starts at 1; each retry of the same item gets a new row with a higher attempt.
    /// </summary>
    public int Attempt { get; set; } = 1;

    public SequenceStepStatus Status { get; set; }

    public string? InputsJson { get; set; }
    public string? OutputsJson { get; set; }
    public string? VariableWritesJson { get; set; }
    /// <summary>
    /// State saved so an interrupted step can continue instead of restarting.
    /// </summary>
    public string? CheckpointJson { get; set; }

    /// <summary>
    /// Out port the step chose, which selects the next link to follow.
    /// </summary>
    public string? ChosenOutPort { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }
}
