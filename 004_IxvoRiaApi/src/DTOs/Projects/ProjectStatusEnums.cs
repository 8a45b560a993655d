namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// Where a project or target stands in the scheduler's queue.
/// </summary>
public enum ProjectQueueStatus
{
    Eligible,
    Ready,
    Blocked,
    Paused,
    Inactive,
    Archived
}

/// <summary>
/// Outcome of one reason in a status explanation.
/// </summary>
public enum ProjectStatusReasonResult
{
    Unknown,
    Met,
    NotMet,
    Blocked,
    Paused
}
