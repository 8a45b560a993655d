namespace IxvoRia.Api.Drivers.Sequencing;

public interface IGuidingOps : IAsyncDisposable
{
    /// <summary>
    /// Starts guiding and resolves once the guider has been calibrated and is
    /// actively guiding — not merely once the start has been accepted. Guiding
    /// that never calibrates or stops guiding fails rather than hanging.
    /// </summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Stops guiding whether or not calibration has finished.
    /// </summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>Dithers, waits the fixed settle window, and resumes guiding. Dither and acquisition are separate calls here.</summary>
    Task DitherAsync(DitherSettings settings, CancellationToken ct);

    /// <summary>
    /// Forces the next StartAsync to calibrate again.
    /// </summary>
    Task ClearCalibrationAsync(CancellationToken ct);
}

public enum MountPierSide
{
    Unknown,
    East,
    West,
}

/// <summary>
/// Unknown differs from Unsupported: the capability has not been determined yet.
/// </summary>
public enum RigOperationSupport
{
    Supported,
    Unsupported,
    Unknown,
}
