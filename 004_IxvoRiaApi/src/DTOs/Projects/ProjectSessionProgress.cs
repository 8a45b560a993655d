using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using System.Text.Json;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// Represents the execution status of a single target within a sequence, including planned and current progress.
/// </summary>
/// <remarks>This record is typically used to report progress information for astronomical target execution.
/// All date and time values are provided as <see
/// cref="DateTimeOffset"/>, supporting time zone-aware operations. Some fields may be null if information is not
/// available for a particular target or execution state.</remarks>
/// <param name="Id">Unique identifier for the execution instance.</param>
/// <param name="ProjectId">Unique identifier for the project associated with this execution.</param>
/// <param name="AssignmentId">Unique identifier for the assignment that links the project and the execution.</param>
/// <param name="TelescopeId">Unique identifier for the telescope performing the execution.</param>
/// <param name="TelescopeName">Name of the telescope performing the execution.</param>
/// <param name="TargetId">Unique identifier for the target associated with this execution.</param>
/// <param name="TargetLabel">Display label for the target, if available.</param>
/// <param name="MosaicPanelId">Mosaic panel id for the execution target, if applicable.</param>
/// <param name="PanelLabel">Display label for the mosaic panel, if available.</param>
/// <param name="Status">Current execution status for the target.</param>
/// <param name="PlannedRequest">Planned execution request payload as materialized by project execution runtime.</param>
/// <param name="Goals">Goals tracked for this execution.</param>
/// <param name="SequenceInstanceId">Sequence instance id currently attached to this execution, if any.</param>
/// <param name="SequenceStatus">Current sequence status, if a sequence instance is attached.</param>
/// <param name="CreatedAt">Timestamp indicating when the execution was created.</param>
/// <param name="StartedAt">Timestamp indicating when the execution started, if applicable; otherwise, null.</param>
/// <param name="EndedAt">Timestamp indicating when the execution ended, if applicable; otherwise, null.</param>
/// <param name="StopRequestedAt">Timestamp indicating when a stop was requested, if applicable; otherwise, null.</param>
/// <param name="StopReason">Reason provided for stopping the execution, if applicable; otherwise, null.</param>
/// <param name="ErrorMessage">Error message describing any failure encountered during execution, if applicable; otherwise, null.</param>
public sealed record ProjectExecutionDto(
    Guid Id,
    Guid ProjectId,
    Guid AssignmentId,
    Guid TelescopeId,
    string TelescopeName,
    Guid TargetId,
    string TargetLabel,
    Guid? MosaicPanelId,
    string PanelLabel,
    ProjectExecutionStatus Status,
    JsonElement PlannedRequest,
    IReadOnlyList<ProjectExecutionGoalDto> Goals,
    Guid? SequenceInstanceId,
    SequenceInstanceStatus? SequenceStatus,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    DateTimeOffset? StopRequestedAt,
    string StopReason,
    string ErrorMessage);

/// <summary>
/// Represents a session within a project, including its identification, capture details, session metadata, and progress
/// statistics.
/// </summary>
/// <param name="SessionId">Unique identifier of the session.</param>
/// <param name="TargetId">Identifier of the target being captured in this session.</param>
/// <param name="FirstExecutionId">Identifier of the first execution associated with this session, if available.</param>
/// <param name="LinkedAt">Timestamp indicating when the session was linked to the project.</param>
/// <param name="TelescopeId">Identifier of the telescope used for this session, if available.</param>
/// <param name="TelescopeName">Name of the telescope used for this session, if available.</param>
/// <param name="Status">Current status of the session.</param>
/// <param name="StartedAt">Timestamp indicating when the session started.</param>
/// <param name="CompletedAt">Timestamp indicating when the session was completed, if available.</param>
/// <param name="FrameCount">Number of frames captured in this session.</param>
public sealed record ProjectSessionDto(
    Guid SessionId,
    Guid TargetId,
    Guid? FirstExecutionId,
    DateTimeOffset LinkedAt,
    Guid? TelescopeId,
    string TelescopeName,
    SessionStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int FrameCount);
