using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectAllocationReservation(
    Guid ExecutionId,
    Guid TargetId,
    Guid AssignmentId,
    Guid TelescopeId,
    ProjectCapturePlan Plan,
    string PlannedRequestJson);

public sealed class ProjectAllocationService(
    IxvoRiaDbContext db,
    ProjectProgressService progress,
    ProjectCapturePlanCompiler compiler,
    IProjectProgressInvalidator invalidator,
    TimeProvider timeProvider,
    ProjectEvents? events = null) : IProjectAllocationService
{
    private static readonly ProjectExecutionStatus[] ActiveStatuses =
    [
        ProjectExecutionStatus.Reserved,
        ProjectExecutionStatus.Starting,
        ProjectExecutionStatus.Running,
        ProjectExecutionStatus.StopRequested
    ];

    internal Func<CancellationToken, Task>? AfterExecutionInsertForTests { get; init; }

    /// <summary>
    /// Builds the request document the sequencer runs for one target and plan. When a mosaic panel
    /// is given, the panel's own coordinates win over the target's; each of RA, Dec and epoch falls
    /// back to the target's value independently.
    /// </summary>
    internal static string SerializeRequest(
        ImagingProject project,
        ProjectTarget target,
        ProjectCapturePlan plan,
        ProjectAcquisitionSettings settings,
        ProjectProgressDto progress,
        ProjectMosaicPanel? mosaicPanel = null)
    {
        var coordinates = new ObjectCoordinates(
            mosaicPanel?.RaHours ?? target.RaHours,
            mosaicPanel?.DecDegrees ?? target.DecDegrees,
            mosaicPanel?.Epoch ?? target.Epoch);
        // Throws if two progress goals share a GoalId, so progress must hold at most one row per
        // goal.
        var goalProgress = progress.Goals.ToDictionary(x => x.GoalId);
        var channels = new ProjectChannels(plan.Entries.Select(entry =>
        {
            // Every plan entry must have a progress row; a missing one fails the whole request
            // rather than sending a channel with no frame totals.
            if (!goalProgress.TryGetValue(entry.GoalId, out var row))
                throw new InvalidOperationException($"Project goal '{entry.GoalId}' has no progress row for its allocation.");
            return new ProjectChannelInput(entry.GoalId, entry.ChannelId, entry.ChannelCode, entry.Frames, row.TargetFrames,
                row.Accepted, entry.ExposureSeconds, entry.Gain, entry.SelectionMode, entry.DeviceFilterName);
        }));
        var request = new
        {
            mode = 4,
            image = project.Name,
            introId = target.Id,
            target = target.Label ?? target.SpaceObject.Name,
            targetName = target.SpaceObject.Name,
            coordinates,
            cameraRotationDegrees = target.RequiredCameraRotationDegrees ?? throw new InvalidOperationException("The Project target has no required camera rotation."),
            mosaic = new
            {
                isMosaic = mosaicPanel is not null,
                mosaicPanelId = mosaicPanel?.Id,
                allocationIndex = mosaicPanel is null ? 0 : mosaicPanel.SortOrder + 1,
                allocationCount = target.Mode == ProjectTargetMode.Mosaic ? target.Panels.Count : 1,
                label = mosaicPanel?.Label,
                mode = target.MosaicPlanMode.ToString()
            },
            channels = ProjectSequenceValueCodecs.EncodeChannels(channels),
            capturePlan = ProjectSequenceValueCodecs.EncodeCapturePlan(plan),
            settings = ProjectSequenceValueCodecs.EncodeAcquisitionSettings(settings)
        };
        return JsonSerializer.Serialize(request, SequenceValueTypeRegistry.JsonOptions);
    }
}
