/*
 * Immutable records that report project readiness: single issues with a severity and an optional
 * target or goal scope, and per-goal feasibility with the chosen channel and acquisition settings.
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectReadinessIssue(
    string Code,
    string Message,
    ProjectReadinessIssueSeverity Severity,
    Guid? TargetId = null,
    Guid? GoalId = null,
    bool Retryable = false);

public sealed record ProjectGoalReadiness(
    Guid GoalId,
    Guid TargetId,
    Guid ChannelId,
    string ChannelCode,
    int RequestedFrames,
    bool Feasible,
    ProjectChannelSelectionMode? SelectionMode,
    string? DeviceFilterName,
    double? ExposureSeconds,
    int? Gain,
    IReadOnlyList<ProjectReadinessIssue> Issues);
