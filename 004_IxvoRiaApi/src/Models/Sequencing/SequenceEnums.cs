namespace IxvoRia.Api.Models.Sequencing;

/// <summary>
/// Lifecycle of a sequence run; stored by name (see SequenceInstanceStatuses for the groups).
/// </summary>
public enum SequenceInstanceStatus
{
    Pending,
    Running,
    Paused,
    Succeeded,
    Failed,
    Canceled
}

/// <summary>
/// The state a run is asked to reach; stored by name, at most 10 characters.
/// </summary>
public enum SequenceDesiredState
{
    Run,
    Pause,
    Cancel
}

/// <summary>
/// What started a run; User is the column default.
/// </summary>
public enum SequenceInstanceOrigin
{
    User,
    Project,
    ProjectSafeIdle,
    TelescopeGetReady
}

/// <summary>
/// Whether a step ran on the main path or inside a watcher's handler.
/// </summary>
public enum SequenceExecutionLane
{
    Main,
    Watcher
}

/// <summary>
/// State of one step attempt; stored by name.
/// </summary>
public enum SequenceStepStatus
{
    Starting,
    Succeeded,
    Failed,
    Interrupted,
    Canceled
}

/// <summary>
/// State of one watcher firing; Succeeded and Failed are final.
/// </summary>
public enum SequenceWatcherPhase
{
    Triggered,
    Succeeded,
    Failed
}

/// <summary>
/// What an item does when its action fails: stop the run, go on, or retry.
/// </summary>
public enum SequenceItemErrorPolicy
{
    Fail,
    Continue,
    Retry
}

/// <summary>
/// Whether a binding feeds an item's input or takes its output.
/// </summary>
public enum SequenceBindingDirection
{
    In,
    Out
}

/// <summary>
/// Who sets a variable: the caller (Input), the run itself (Local), or the run for its caller
/// (Output).
/// </summary>
public enum SequenceVariableScope
{
    Local,
    Input,
    Output
}
