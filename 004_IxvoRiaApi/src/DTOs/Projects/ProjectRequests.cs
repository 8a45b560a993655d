/*
 * Immutable request records describing a project target, with its coordinates, mosaic layout,
 * goals, constraints and optional image-quality limits.
 */
using System.Text.Json;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// Only the last three parameters have defaults; if omitted, darkness falls back to astronomical
/// twilight and both sun offsets to zero minutes.
/// </summary>
public sealed record ProjectTargetInput(
    Guid Id,
    string Label,
    int SortOrder,
    Guid? TelescopeId,
    ProjectTargetMode Mode,
    Guid SpaceObjectId,
    double RaHours,
    double DecDegrees,
    string Epoch,
    double? RequiredCameraRotationDegrees,
    ProjectMosaicInput Mosaic,
    IReadOnlyList<ProjectGoalInput> Goals,
    IReadOnlyList<ProjectConstraintInput> Constraints,
    JsonElement? AcquisitionSettings,
    double? MaxEccentricity,
    double? MaxFwhmArcseconds,
    int? MinStarCount,
    ProjectDarknessRequirement DarknessRequirement = ProjectDarknessRequirement.AstronomicalTwilight,
    int SunsetOffsetMinutes = 0,
    int SunriseOffsetMinutes = 0);

/// <summary>
/// Reference width, height and rotation are nullable, so a mosaic input may arrive without them.
/// </summary>
public sealed record ProjectMosaicInput(
    ProjectMosaicPlanMode PlanMode,
    double? ReferenceWidthDegrees,
    double? ReferenceHeightDegrees,
    double? ReferenceRotationDegrees,
    IReadOnlyList<ProjectMosaicPanelInput> Panels);
