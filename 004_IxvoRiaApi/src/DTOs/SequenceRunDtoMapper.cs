using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing.Debugging;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Static extension-method mappers for sequence-run entities → DTOs. Co-located
/// here (rather than as constructor lambdas or inner static methods) so the DTO
/// records stay pure data and the conversion logic has a single home.
/// </summary>
public static class SequenceRunDtoMapper
{
    /// <summary>
    /// An explicit projectId overrides the one read from ProjectExecution; without either, the
    /// DTO's project id is null, so callers that did not load ProjectExecution should pass it.
    /// </summary>
    public static SequenceInstanceDto ToDto(this SequenceInstance x, Guid? projectId = null)
        => new(x.Id, x.SequenceId, x.SequenceName, x.Origin, projectId ?? x.ProjectExecution?.ProjectId, x.ProjectExecutionId,
               x.Status, x.DesiredState,
               x.ControllerId, x.TelescopeId, x.TelescopeName, x.TelescopeType,
               x.InputValuesJson, x.VariablesJson, x.OutputValuesJson,
               x.NextItemId, x.ErrorMessage, x.CreatedAt, x.StartedAt, x.CompletedAt,
               x.DebugMode ? SequenceDebugState.Parse(x.DebugStateJson) : null);

    /// <summary>
    /// ExecutionLane and WatcherRunId are passed through so clients can tell watcher-handler steps
    /// from main-flow steps.
    /// </summary>
    public static SequenceStepRunDto ToDto(this SequenceStepRun x)
        => new(x.Id, x.InstanceId, x.Seq, x.ItemId, x.ActionTypeId, x.DisplayName,
               x.Attempt, x.Status, x.InputsJson, x.OutputsJson, x.VariableWritesJson,
               x.CheckpointJson, x.ChosenOutPort, x.ErrorMessage, x.StartedAt, x.CompletedAt,
               x.ExecutionLane, x.WatcherRunId);

    /// <summary>
    /// Pre and post mount state are passed as raw JSON, unparsed.
    /// </summary>
    public static SequenceWatcherRunDto ToDto(this SequenceWatcherRun x)
        => new(x.Id, x.InstanceId, x.WatcherItemId, x.Phase, x.InterruptedItemId,
               x.InterruptedStepRunId, x.HandlerNextItemId, x.TargetJson, x.SettingsJson,
               x.PreMountStateJson, x.PostMountStateJson, x.ErrorMessage,
               x.TriggeredAt, x.CompletedAt);
}
