/*
 * Immutable records that bundle a project's definition, its progress and its per-rig scheduler
 * snapshots from the projects service layer into one detail response.
 */
using IxvoRia.Api.Services.Projects;

namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectDetailDto(
    ProjectDefinitionDto Definition,
    ProjectProgressDto Progress,
    IReadOnlyList<ProjectRigSchedulerSnapshot> Scheduler);

public sealed record ProjectExecutionGoalDto(
    Guid GoalId,
    Guid ChannelId,
    string ChannelCode,
    int PlannedFrames,
    int CapturedFrames,
    int ReleasedFrames);
