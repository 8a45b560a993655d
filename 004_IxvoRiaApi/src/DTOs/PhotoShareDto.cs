/*
 * Request and response records for photo share links; both request fields may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record PhotoShareResponse(
    Guid Id,
    string Token,
    string ShareUrl,
    bool HasPassword,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt
);


public record CreateShareRequest(
    int? DurationDays,
    string? Password
);
