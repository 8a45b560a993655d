namespace IxvoRia.Api.Models.Sequencing;

/// <summary>
/// One firing of a watcher, with its own lane of steps beside the main run.
/// </summary>
public class SequenceWatcherRun
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The instance whose sequence contains this watcher.
    /// </summary>
    public Guid InstanceId { get; set; }
    public SequenceInstance? Instance { get; set; }

    /// <summary>
    /// Definition id of the watcher that fired, within the host instance's snapshot.
    /// </summary>
    public Guid WatcherItemId { get; set; }

    /// <summary>
    /// Trigger criteria evaluated.
    /// </summary>
    public string TargetJson { get; set; } = "{}";

    /// <summary>
    /// Snapshot of the watcher's settings at fire time.
    /// </summary>
    public string SettingsJson { get; set; } = "{}";

    public SequenceWatcherPhase Phase { get; set; }

    /// <summary>
    /// Starts at 1; repeat firings of the same watcher are counted here.
    /// </summary>
    public int Attempt { get; set; } = 1;

    /// <summary>
    /// Main-lane item and step row that were running when the watcher took over; null if nothing
    /// was interrupted.
    /// </summary>
    public Guid? InterruptedItemId { get; set; }
    public Guid? InterruptedStepRunId { get; set; }

    /// <summary>
    /// Item the main lane continues with after the watcher completes. Null when the
    /// watcher did not take over from the main lane.
    /// </summary>
    public Guid? HandlerNextItemId { get; set; }

    /// <summary>
    /// Mount state captured before and after the watcher's steps, so it can be compared or
    /// restored.
    /// </summary>
    public string? PreMountStateJson { get; set; }
    public string? PostMountStateJson { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTimeOffset TriggeredAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }

    public ICollection<SequenceStepRun> Steps { get; set; } = new List<SequenceStepRun>();
}
