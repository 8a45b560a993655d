/*
 * Records one processing attempt on a stack with a palette, tracking its status, timing, error,
 * log and the resulting processed photo.
 */
namespace IxvoRia.Api.Models;

public class ProcessedPhotoRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StackId { get; set; }
    public Stack? Stack { get; set; }
    public string Palette { get; set; } = string.Empty;
    // Running | Completed | Failed
    public string Status { get; set; } = "Running";
    /// <summary>
    /// Status defaults to "Running", so a new run counts as in progress until it is changed.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }
    public string? Error { get; set; }
    public string? ProcessingLog { get; set; }

    /// <summary>
    /// Nullable, so a running or failed run can exist without a processed photo.
    /// </summary>
    public Guid? ProcessedPhotoId { get; set; }
    public ProcessedPhoto? ProcessedPhoto { get; set; }
}
