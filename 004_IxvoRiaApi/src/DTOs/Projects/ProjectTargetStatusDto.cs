/*
 * Carries one project target's progress and scheduling state as an immutable positional record,
 * combining coordinates, mosaic layout, acceptance counts, per-channel summaries, current
 * execution and queue status.
 */
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// The four offset parameters default to zero, so callers may omit them; being optional, they must
/// stay after every required parameter.
/// </summary>
public sealed record ProjectTargetStatusDto(
    Guid TargetId,
    string Label,
    string DisplayName,
    int SortOrder,
    Guid SpaceObjectId,
    double RaHours,
    double DecDegrees,
    ProjectTargetMode Mode,
    Guid? TelescopeId,
    string? TelescopeName,
    int PanelCount,
    int GridRows,
    int GridColumns,
    double? MinimumAltitudeDegrees,
    ProjectDarknessRequirement DarknessRequirement,
    int Accepted,
    int Target,
    double PercentComplete,
    bool IsComplete,
    IReadOnlyList<ProjectTargetChannelSummaryDto> Channels,
    ProjectCurrentExecutionDto CurrentExecution,
    ProjectQueueStatus QueueStatus,
    string? PrimaryBlockerCode,
    string? PrimaryBlocker,
    DateTimeOffset? NextEligibleAt,
    int SunsetOffsetMinutes = 0,
    int SunriseOffsetMinutes = 0,
    int AltitudeRiseOffsetMinutes = 0,
    int AltitudeSetOffsetMinutes = 0);
