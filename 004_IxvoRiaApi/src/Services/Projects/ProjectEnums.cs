namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Why the project scheduler was asked to run an early pass.
/// </summary>
public enum ProjectSchedulerWakeReason
{
    DefinitionChanged,
    LifecycleChanged,
    ProgressChanged,
    ReadinessChanged,
    SequenceTerminal,
    TelescopeChanged,
    Deleted
}

/// <summary>
/// Runtime checks launch work; DefinitionReview only reports what would block it.
/// </summary>
public enum ProjectReadinessMode
{
    Runtime,
    DefinitionReview
}

public enum ProjectReadinessLevel
{
    Ready,
    Partial,
    Blocked
}

public enum ProjectReadinessIssueSeverity
{
    Warning,
    Blocking
}

public enum ProjectRigOwnerKind
{
    Free,
    Owned,
    Stopping
}

public enum ProjectSafeIdleDecisionKind
{
    Skipped,
    Waiting,
    ProjectPending,
    AlreadyIdle,
    Started,
    Interrupted,
    Failed
}

public enum ProjectFilterListSupport
{
    Unknown,
    Available,
    Unsupported
}

public enum ProjectCaptureMatchKind
{
    Matched,
    AlreadyMatched,
    NoExactMatch,
    AmbiguousExactMatch
}

/// <summary>
/// Use of an optional subsystem (guiding, autofocus) during Project acquisition.
/// </summary>
public enum ProjectSubsystemPolicy
{
    Disabled,
    WhenAvailable,
    Required
}

/// <summary>
/// A definition edit refused because the removed item already has history.
/// </summary>
public sealed record ProjectDefinitionConflict(string Code, string Message);

/// <summary>
/// How a project execution ended, as handed to <see cref="ProjectExecutionFinalizer"/>.
/// </summary>
public enum ProjectExecutionOutcome
{
    Succeeded,
    Failed,
    Canceled
}
