/*
 * Records for changing a share's duration or password, for describing a share publicly, and for
 * sending a password to unlock it.
 */
namespace IxvoRia.Api.DTOs;

public record UpdateShareRequest(
    bool UpdateDuration,
    int? DurationDays,
    string? Password,
    bool ClearPassword
);

public record SharePublicInfo(
    string FileName,
    string Filter,
    bool RequiresPassword,
    long FileSizeBytes,
    DateTimeOffset CreatedAt
);

public record UnlockRequest(string Password);
