/*
 * Immutable summary of a sequence that carries its item count rather than the items themselves.
 */
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Card and the system fields default to null and SystemVersion to zero, so callers may omit them.
/// </summary>
public record SequenceSummaryDto(
    Guid Id,
    string Name,
    string? Description,
    int SchemaVersion,
    int ItemCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    SequenceCardFacts? Card = null,
    string? SystemKey = null,
    string? OriginSystemKey = null,
    int SystemVersion = 0,
    string? SystemCategory = null);
