/*
 * Immutable records carrying sequence step runs and watcher runs, with inputs, outputs,
 * checkpoints and mount states passed as raw JSON strings.
 */
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// The last two parameters have defaults, so a call with only the first sixteen arguments yields a
/// Main-lane run with a null WatcherRunId.
/// </summary>
public record SequenceStepRunDto(
    Guid Id,
    Guid InstanceId,
    int Seq,
    Guid ItemId,
    string ActionTypeId,
    string DisplayName,
    int Attempt,
    SequenceStepStatus Status,
    string InputsJson,
    string OutputsJson,
    string VariableWritesJson,
    string CheckpointJson,
    string? ChosenOutPort,
    string? ErrorMessage,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    SequenceExecutionLane ExecutionLane = SequenceExecutionLane.Main,
    Guid? WatcherRunId = null);

/// <summary>
/// No parameter has a default, so every argument, nullable ones included, must be supplied.
/// </summary>
public record SequenceWatcherRunDto(
    Guid Id,
    Guid InstanceId,
    Guid WatcherItemId,
    SequenceWatcherPhase Phase,
    Guid? InterruptedItemId,
    Guid? InterruptedStepRunId,
    Guid? HandlerNextItemId,
    string TargetJson,
    string SettingsJson,
    string PreMountStateJson,
    string PostMountStateJson,
    string? ErrorMessage,
    DateTimeOffset TriggeredAt,
    DateTimeOffset? CompletedAt);
