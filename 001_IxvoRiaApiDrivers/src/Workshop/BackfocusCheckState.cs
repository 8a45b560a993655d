namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Top-level state record for the backfocus check. Combines lifecycle phase,
/// running focuser position, all raw samples, and the final verdict.
/// </summary>
public record BackfocusCheckState(
    Guid TelescopeId,
    string Phase,
    string Message,
    int? FocuserPosition,
    int? StartPosition,
    List<BackfocusSample>? Samples,
    BackfocusResult? Result,
    string? Error
);
