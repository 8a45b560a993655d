namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

/// <summary>
/// Acts on a measured camera rotation that is too far from the Project's required rotation.
/// </summary>
public interface IProjectCameraRotationMismatchHandler
{
    Task RequestStopAsync(
        Guid executionId,
        double measuredRotationDegrees,
        double requiredRotationDegrees,
        double differenceDegrees,
        CancellationToken ct);
}
