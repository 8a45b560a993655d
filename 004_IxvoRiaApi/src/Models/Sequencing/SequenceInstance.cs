using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.Models.Sequencing;

/// <summary>
/// One run of a sequence, self-contained through its snapshot so source edits never change a run in
/// progress.
/// </summary>
public class SequenceInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Source Sequence. Null when the source Sequence was deleted or never existed; the
    /// instance remains as a standalone execution log.
    /// </summary>
    public Guid? SequenceId { get; set; }
    public Sequence? Sequence { get; set; }

    /// <summary>
    /// Display label, captured at issue time so it survives deletion of the source.
    /// </summary>
    public string SequenceName { get; set; } = string.Empty;

    /// <summary>
    /// Full Sequence shape captured at issue time, so the instance can run independent of
    /// later edits to, or deletion of, the source Sequence.
    /// </summary>
    public string DefinitionSnapshotJson { get; set; } = string.Empty;

    /// <summary>Caller-supplied input values.</summary>
    public string InputValuesJson { get; set; } = "{}";

    /// <summary>Variable values for this run.</summary>
    public string VariablesJson { get; set; } = "{}";

    /// <summary>
    /// Records what started this run.
    /// </summary>
    public SequenceInstanceOrigin Origin { get; set; }

    /// <summary>
    /// Project execution this instance runs for, if any.
    /// </summary>
    public Guid? ProjectExecutionId { get; set; }
    public ProjectExecution? ProjectExecution { get; set; }

    public SequenceInstanceStatus Status { get; set; }
    /// <summary>
    /// The requested state, set apart from Status, which holds what the run has reached; the runner
    /// moves Status towards it.
    /// </summary>
    public SequenceDesiredState DesiredState { get; set; }

    /// <summary>
    /// Telescope controller the sequence runs against. Null when the run has no
    /// controller context.
    /// </summary>
    public Guid? ControllerId { get; set; }

    /// <summary>
    /// Specific telescope the sequence runs under, captured at issue time. Null for
    /// sequences run without a telescope in context.
    /// </summary>
    public Guid? TelescopeId { get; set; }

    /// <summary>
    /// Telescope name captured at issue time, so historical rows still show which rig
    /// the run targeted after the telescope is renamed or deleted. Null when the sequence
    /// ran without an active telescope context.
    /// </summary>
    public string? TelescopeName { get; set; }

    /// <summary>
    /// Telescope type captured at issue time. Null for instances without active
    /// telescope context.
    /// </summary>
    public TelescopeType? TelescopeType { get; set; }

    /// <summary>
    /// Filled as the run produces outputs; null before any.
    /// </summary>
    public string? OutputValuesJson { get; set; }
    /// <summary>
    /// Item the main lane runs next; lets a paused or restarted run resume.
    /// </summary>
    public Guid? NextItemId { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// When set, the instance runs in debug mode and pauses for the user to step through it.
    /// </summary>
    public bool DebugMode { get; set; }

    /// <summary>
    /// Serialized per-instance debug state.
    /// </summary>
    public string? DebugStateJson { get; set; }

    /// <summary>
    /// Null until execution actually begins, so a pending run has no start time.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public ICollection<SequenceStepRun> Steps { get; set; } = new List<SequenceStepRun>();
    public ICollection<SequenceWatcherRun> WatcherRuns { get; set; } = new List<SequenceWatcherRun>();
}
