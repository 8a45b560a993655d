/*
 * Runs a camera-rotation validation task. It loads the telescope and its controller, checks that
 * the controller supports and accepts slewing and capture, slews to the payload coordinates with
 * centering off, and then hands the camera to the measurement service. Progress uses a four-step
 * scale: step 1 is the slew, the service's steps 1 to 3 become 2 to 4, and a final step 4 carries
 * the confirmed angle. The task id serves as the correlation id that ties the captured photo to
 * this run.
 */
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Sequencing;

public sealed record CameraRotationValidationPayload(
    Guid TelescopeId,
    double RaHours,
    double DecDegrees,
    string Epoch);

public sealed class CameraRotationValidationTaskHandler(
    IServiceScopeFactory scopeFactory,
    SequencerCapabilities capabilities,
    ICameraRotationMeasurementService measurements)
    : ITaskHandler
{
    public const string TaskType = "CameraRotationValidation";

    public string Type => TaskType;
    public string Lane => "default";
    public bool IsResumable => false;

    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        // A payload that is missing or fails to deserialize stops the task before any controller
        // is contacted.
        var payload = context.Payload<CameraRotationValidationPayload>()
            ?? throw new InvalidOperationException("Camera rotation validation has no valid payload.");
        var rig = await LoadRigAsync(payload.TelescopeId, ct);

        // Both operations are checked before the mount moves, so a refused capture fails without a
        // wasted slew.
        await RequireOperationAsync(rig, "Mount.Slew", ct);
        await RequireOperationAsync(rig, "Camera.CaptureAndSave", ct);

        if (!capabilities.TryGetProvider<IMountOps>(rig.TelescopeType, out var mountProvider)
            || !capabilities.TryGetProvider<ICameraOps>(rig.TelescopeType, out var cameraProvider))
            throw new InvalidOperationException("This controller cannot validate camera rotation.");

        await context.ReportProgressAsync(1, 4, "Slewing to the selected target", ct);
        // The await using declarations keep the mount and camera open until the method ends, after
        // the measurement finishes.
        await using var mount = mountProvider.Create(rig);
        await mount.SlewAsync(
            new ObjectCoordinates(payload.RaHours, payload.DecDegrees, payload.Epoch),
            CenteringSettings.Off,
            ct);

        await using var camera = cameraProvider.Create(rig);
        // The lambda shifts the service's step numbers up by one, so its "Measuring camera
        // rotation" step appears as 4 of 4.
        var result = await measurements.CaptureAndMeasureAsync(
            rig.TelescopeId,
            rig.ControllerId,
            context.TaskId,
            camera,
            "Rotation validation",
            (completed, _, message, token) => context.ReportProgressAsync(completed + 1, 4, message, token),
            ct);

        // The "0.0" format rounds to one decimal, so 12.345 is shown as 12.3°.
        var message = $"Rotation confirmed at {result.RotationDegrees:0.0}°";
        await context.ReportProgressAsync(4, 4, message, ct);
        // The default serializer options keep the property names as declared: RotationDegrees,
        // CapturedAt and PhotoId.
        return JsonSerializer.Serialize(new { result.RotationDegrees, result.CapturedAt, result.PhotoId });
    }

    /// <summary>
    /// Throws with a user-facing message if the telescope is missing, offline, or has no controller
    /// address that SequencerRig can use.
    /// </summary>
    private async Task<SequencerRunContext> LoadRigAsync(Guid telescopeId, CancellationToken ct)
    {
        using var scope = scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var telescope = await db.Telescopes.AsNoTracking()
            .Include(t => t.TelescopeController)
            .SingleOrDefaultAsync(t => t.Id == telescopeId, ct)
            ?? throw new InvalidOperationException("The selected telescope no longer exists.");
        if (!TelescopeOnlineStatus.IsOnline(telescope))
            throw new InvalidOperationException("The selected telescope is offline.");
        return SequencerRig.For(telescope.TelescopeController, telescope.Id, telescope.Name)
            ?? throw new InvalidOperationException("The selected telescope has no reachable controller address.");
    }

    /// <summary>
    /// The static capability table is consulted first, and only a supported operation is then
    /// probed live against the controller.
    /// </summary>
    private async Task RequireOperationAsync(SequencerRunContext rig, string operation, CancellationToken ct)
    {
        if (!capabilities.Supports(rig.TelescopeType, operation))
            throw new InvalidOperationException(
                capabilities.ExplainUnsupported(rig.TelescopeType, operation) ?? "The selected controller does not support this operation.");

        var verdict = await capabilities.ProbeAsync(rig, operation, ct);
        if (verdict.Refuses)
            throw new InvalidOperationException(verdict.Reason ?? "The selected controller refused this operation.");
    }
}
