/*
 * Immutable record that pairs a telescope's id, name and type with a list of filter strings.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record UnmappedTelescope(
    Guid Id,
    string Name,
    string Type,
    List<string> UnmappedFilters
);
