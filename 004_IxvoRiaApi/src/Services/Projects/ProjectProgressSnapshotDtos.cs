/*
 * These records carry progress snapshots. A target holds its goal and panel lists plus rolled-up
 * accepted, target and completion figures. Each panel holds an optional row and column, right
 * ascension in hours, declination in degrees and per-goal counts.
 */
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectTargetProgressDto(
    Guid TargetId,
    string Label,
    int SortOrder,
    ProjectTargetMode Mode,
    IReadOnlyList<ProjectGoalProgressDto> Goals,
    IReadOnlyList<ProjectPanelProgressDto> Panels,
    int Accepted,
    int Target,
    double PercentComplete,
    bool IsComplete);

public sealed record ProjectPanelProgressDto(
    Guid PanelId,
    string Label,
    int SortOrder,
    int? Row,
    int? Column,
    double RaHours,
    double DecDegrees,
    IReadOnlyList<ProjectPanelGoalProgressDto> Goals);

public sealed record ProjectPanelGoalProgressDto(
    Guid GoalId,
    string ChannelCode,
    int TargetFrames,
    int Accepted,
    int Rejected,
    int Pending,
    double PercentComplete);
