/*
 * Immutable positional records that carry telescope guiding, connection-state and site-location
 * data, with nullable members where a reading may be absent.
 */
using System;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Carries the per-frame fields of GuidingHistorySample plus RMS figures and a sample count.
/// </summary>
public record GuidingUpdateEvent(
    Guid TelescopeId,
    int Frame,
    double Time,
    double RaErrorArcsec,
    double DecErrorArcsec,
    double? RaRmsArcsec,
    double? DecRmsArcsec,
    double? TotalRmsArcsec,
    double? AvgDistArcsec,
    double? Snr,
    bool IsSettle,
    bool IsDither,
    int SampleCount);

public record TelescopeConnectionStateEvent(
    Guid TelescopeId,
    string State,
    string? FirmwareVersion,
    string? Error);

/// <summary>
/// Coordinates are required; only Source may be null.
/// </summary>
public record TelescopeSiteDetectedEvent(
    Guid TelescopeId,
    double Latitude,
    double Longitude,
    string? Source);

public record GuidingHistorySample(
    int Frame,
    double Time,
    double RaErrorArcsec,
    double DecErrorArcsec,
    bool IsSettle,
    bool IsDither,
    double? Snr,
    double? AvgDistArcsec);
