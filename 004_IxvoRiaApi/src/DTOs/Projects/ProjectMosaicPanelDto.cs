using System;

namespace IxvoRia.Api.DTOs.Projects;

/// <summary>
/// One panel of a multi-panel mosaic — name, grid location, and its own coordinates.
/// </summary>
/// <param name="Id">Stable panel id.</param>
/// <param name="Label">Human-friendly label such as "1,1 (Center)".</param>
/// <param name="SortOrder">Order within the grid.</param>
/// <param name="Row">Zero-indexed grid row, or null when the panel has no grid placement.</param>
/// <param name="Column">Zero-indexed grid column.</param>
/// <param name="RaHours">Per-panel RA in hours.</param>
/// <param name="DecDegrees">Per-panel Dec in degrees.</param>
/// <param name="Epoch">Coordinate epoch for the per-panel RA/Dec pair.</param>
/// <param name="HasCaptureHistory">
/// True when at least one captured frame is attributed to this panel.
/// </param>
public sealed record ProjectMosaicPanelDto(
    Guid Id,
    string Label,
    int SortOrder,
    int? Row,
    int? Column,
    double RaHours,
    double DecDegrees,
    string Epoch,
    bool HasCaptureHistory);
