using System;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// One capture goal of a project: the channel, its target frame count and the capture parameters.
/// </summary>
/// <param name="Id">The goal's persistence identifier.</param>
/// <param name="ChannelId">Identifier of the referenced channel.</param>
/// <param name="ChannelCode">Denormalised code (e.g. "Ha") so the UI doesn't need a second fetch.</param>
/// <param name="ChannelName">Denormalised name (e.g. "Hydrogen-Alpha").</param>
/// <param name="ChannelIsValid">Whether the referenced channel is valid for the project.</param>
/// <param name="TargetFrames">How many frames the user wants for this goal.</param>
/// <param name="ExposureSeconds">Per-frame exposure length.</param>
/// <param name="Gain">Gain for the camera during this goal's exposures, or null when not set.</param>
/// <param name="SortOrder">Order within the project.</param>
/// <param name="IsEnabled">False to skip this goal without deleting it.</param>
/// <param name="SelectionMode">How the channel for this goal is selected.</param>
/// <param name="DeviceFilterName">The filter wheel slot name for this goal, or null when not resolved.</param>
public sealed record ProjectGoalDto(
    Guid Id,
    Guid ChannelId,
    string ChannelCode,
    string ChannelName,
    bool ChannelIsValid,
    int TargetFrames,
    double ExposureSeconds,
    int? Gain,
    int SortOrder,
    bool IsEnabled,
    ProjectChannelSelectionMode SelectionMode,
    string? DeviceFilterName);
