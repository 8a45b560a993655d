/*
 * Immutable records carrying project mosaic panels, capture goals and constraints as input, plus a
 * record that reports one validation issue.
 */
using System;
using System.Text.Json;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectMosaicPanelInput(
    Guid Id,
    string Label,
    int SortOrder,
    int? Row,
    int? Column,
    double? RaHours,
    double? DecDegrees);

/// <summary>
/// Callers that omit the trailing arguments get an enabled goal, Auto selection mode and no device
/// filter name.
/// </summary>
public sealed record ProjectGoalInput(
    Guid Id,
    Guid ChannelId,
    int TargetFrames,
    double ExposureSeconds,
    int? Gain,
    int SortOrder,
    bool IsEnabled = true,
    ProjectChannelSelectionMode SelectionMode = ProjectChannelSelectionMode.Auto,
    string? DeviceFilterName = null);

/// <summary>
/// Config stays raw JSON, so this record does not check its shape.
/// </summary>
public sealed record ProjectConstraintInput(
    Guid Id,
    string TypeId,
    JsonElement? Config,
    int SortOrder,
    bool IsEnabled = true);

public sealed record ProjectValidationIssueDto(
    string Code,
    string Message,
    string? Field = null,
    Guid? TargetId = null,
    Guid? PanelId = null,
    Guid? GoalId = null,
    Guid? AssignmentId = null,
    Guid? ConstraintId = null);
