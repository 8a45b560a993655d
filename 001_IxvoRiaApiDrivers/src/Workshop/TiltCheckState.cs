namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Progress + result of a tilt check: the current phase and message, focuser positions, the
/// samples collected so far, the live zone measurements and, once finished, the result or error.
/// </summary>
public record TiltCheckState(
    Guid TelescopeId,
    string? Phase,
    string? Message,
    int? FocuserPosition,
    int? StartPosition,
    List<TiltCheckSample>? Samples,
    TiltCheckZone[]? Zones,
    TiltCheckResult? Result,
    string? Error);

/// <summary>One sample: a focuser position and the FWHM measured per zone.</summary>
public record TiltCheckSample(int Position, double?[] Fwhm);
