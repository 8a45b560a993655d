using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>Takes one Light frame and measures the camera's rotation from its plate solve.</summary>
public interface ICameraRotationMeasurementService
{
    /// <summary>
    /// Captures through <paramref name="camera"/>, waits for the frame's import and measures it;
    /// <paramref name="reportProgress"/> receives (completed, total, message).
    /// </summary>
    Task<CameraRotationMeasurement> CaptureAndMeasureAsync(
        Guid telescopeId,
        Guid controllerId,
        Guid correlationId,
        ICameraOps camera,
        string targetName,
        Func<int, int, string, CancellationToken, Task>? reportProgress,
        CancellationToken ct);
}
