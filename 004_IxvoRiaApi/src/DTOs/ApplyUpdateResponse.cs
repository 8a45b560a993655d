/*
 * Immutable records carry an update's outcome and autofocus run data, where each autofocus record
 * nests its sampled points beside the computed result.
 */
using System;
using System.Collections.Generic;

namespace IxvoRia.Api.DTOs;

public record ApplyUpdateResponse(bool Success, string Message);

    public record WorkshopAutofocusPointDto(
        int Position,
        double Value,
        double Error
    );

    /// <summary>
    /// Nullable members may be absent; Points is required and exposed read-only.
    /// </summary>
    public record WorkshopAutofocusDto(
        DateTimeOffset? Timestamp,
        string? Filter,
        double? Temperature,
        string? Method,
        string? Duration,
        int CalculatedPosition,
        double CalculatedValue,
        IReadOnlyList<WorkshopAutofocusPointDto> Points,
        IReadOnlyDictionary<string, string>? Fittings,
        string? BacklashModel
    );
