/*
 * Turns a rotation mismatch into a stop request on the Project execution, using a stop service
 * resolved from a fresh DI scope.
 */
namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

/// <summary>Resolves a scoped Project stop service in its own scope to stop a Project on a rotation mismatch.</summary>
public sealed class ProjectCameraRotationMismatchHandler : IProjectCameraRotationMismatchHandler
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ProjectCameraRotationMismatchHandler(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task RequestStopAsync(
        Guid executionId,
        double measuredRotationDegrees,
        double requiredRotationDegrees,
        double differenceDegrees,
        CancellationToken ct)
    {
        // Each call gets its own scope, so the scoped stop service is created for this request and
        // disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IProjectExecutionStopService>();
        // The stop carries the reason code CameraRotationMismatch and a message with the measured,
        // difference and required angles to two decimals.
        await service.RequestAsync(
            executionId,
            "CameraRotationMismatch",
            $"Measured camera rotation {measuredRotationDegrees:0.00}° is {differenceDegrees:0.00}° " +
            $"away from this Project's required {requiredRotationDegrees:0.00}° (allowed ±{1.0:0.0}°).",
            ct);
    }
}
