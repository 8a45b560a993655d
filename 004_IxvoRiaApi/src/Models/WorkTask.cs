namespace IxvoRia.Api.Models;

/// <summary>
/// Row for one background job, tracking its status, progress and payloads.
/// </summary>
public class WorkTask
{
    public Guid Id { get; set; } = Guid.NewGuid();

    // Free-form task type. String instead of enum so new background kinds don't
    // require a migration just to extend the enum.
    public string Type { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public WorkTaskStatus Status { get; set; }

    // Current step/total for tasks that report determinate progress. Null for tasks
    // that don't.
    public int? ProgressCurrent { get; set; }
    /// <summary>
    /// ProgressCurrent over ProgressTotal gives the fraction, e.g. 3 of 12 is 25 percent.
    /// </summary>
    public int? ProgressTotal { get; set; }

    // Short human-readable hint about what's happening now.
    public string? ProgressMessage { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }

    // Serialized input/output payloads. JSON keeps the schema flat as new task
    // types arrive instead of normalizing into child rows.
    public string? PayloadJson { get; set; }
    public string? ResultJson { get; set; }

    /// <summary>
    /// Links tasks that belong to the same operation.
    /// </summary>
    public string? CorrelationId { get; set; }

    // Optional execution lane, e.g. sequence:{SequenceInstanceId}.
    public string? Lane { get; set; }
}
