/*
 * Declares the immutable records that describe a project target, with its sky coordinates, goals,
 * constraints and image-quality limits, plus an optional nested mosaic plan.
 */
using System.Text.Json;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// AcquisitionSettings is a JsonElement, so this record does not fix its shape. Both sunrise and
/// sunset offsets default to zero when omitted.
/// </summary>
public sealed record ProjectTargetDto(
    Guid Id,
    string Label,
    string DisplayName,
    int SortOrder,
    Guid? TelescopeId,
    string? TelescopeName,
    ProjectTargetMode Mode,
    Guid SpaceObjectId,
    string SpaceObjectName,
    double RaHours,
    double DecDegrees,
    string Epoch,
    double? RequiredCameraRotationDegrees,
    ProjectTargetMosaicDto? Mosaic,
    IReadOnlyList<ProjectGoalDto> Goals,
    IReadOnlyList<ProjectConstraintDto> Constraints,
    ProjectDarknessRequirement DarknessRequirement,
    JsonElement AcquisitionSettings,
    double? MaxEccentricity,
    double? MaxFwhmArcseconds,
    int? MinStarCount,
    bool HasCaptureHistory,
    int SunsetOffsetMinutes = 0,
    int SunriseOffsetMinutes = 0);

/// <summary>
/// The reference width, height and rotation may each be null, but Panels is not nullable.
/// </summary>
public sealed record ProjectTargetMosaicDto(
    ProjectMosaicPlanMode PlanMode,
    double? ReferenceWidthDegrees,
    double? ReferenceHeightDegrees,
    double? ReferenceRotationDegrees,
    IReadOnlyList<ProjectMosaicPanelDto> Panels);
