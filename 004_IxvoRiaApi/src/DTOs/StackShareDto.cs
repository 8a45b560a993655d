namespace IxvoRia.Api.DTOs;

/// <summary>
/// Request body for creating a share link for a stack. Photos are derived from the stack (and its upgrades).
/// </summary>
public record CreateStackShareRequest(
    int? DurationDays,
    string? Password
);

/// <summary>
/// Request body for updating an existing share link, so duration/password changes don't
/// orphan the existing URL.
/// </summary>
public record UpdateStackShareRequest(
    // When false, the share's current duration is left untouched (and `DurationDays` is ignored).
    bool UpdateDuration,
    // Null means "never expires" and is only applied when `UpdateDuration` is true.
    int? DurationDays,
    // Null or empty keeps the current password; to clear it, pass `ClearPassword: true`.
    string? Password,
    bool ClearPassword
);

/// <summary>
/// A file offered for download on the landing page. One per (photo, filter) pair for the stack.
/// </summary>
public record StackShareFile(
    Guid PhotoId,
    string Filter,
    string FileName,
    long FileSizeBytes
);
