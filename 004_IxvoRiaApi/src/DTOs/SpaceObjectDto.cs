/*
 * Defines the space object response and the create and update request bodies, whose data
 * annotations set the validation limits.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record SpaceObjectResponse(
    Guid Id,
    string Name,
    string CommonName,
    string Description,
    DateTimeOffset CreatedAt,
    int TotalSessions,
    int TotalPhotos
);

/// <summary>
/// Name is required and must be non-empty; the three strings are capped at 200, 200 and 2000
/// characters.
/// </summary>
public record CreateSpaceObjectRequest(
    [Required][MaxLength(200)] string Name,
    [MaxLength(200)] string CommonName,
    [MaxLength(2000)] string Description
);

public record UpdateSpaceObjectRequest(
    [Required][MaxLength(200)] string Name,
    [MaxLength(200)] string CommonName,
    [MaxLength(2000)] string Description
);
