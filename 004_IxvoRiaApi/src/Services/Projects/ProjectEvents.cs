/*
 * Pushes project, progress, execution and scheduler updates to SignalR clients in the "all" group.
 * The read-based emit methods each open their own DI scope to resolve ProjectStatusReadService,
 * and they send nothing when the row is absent. Scheduler snapshots are compared per telescope
 * against the last JSON sent, so only changed rigs go out.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.AspNetCore.SignalR;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectEvents(
    IServiceScopeFactory scopeFactory,
    IHubContext<IxvoRiaHub> hub)
{
    /// <summary>
    /// Last serialized rig verdict per telescope id, kept for the life of this instance and shared
    /// across calls, hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _schedulerVerdicts = new();

    public async Task EmitProjectChangedAsync(Guid projectId, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        // The whole list is read and then filtered in memory, so a project the list does not
        // return yields no event.
        var list = await scope.ServiceProvider.GetRequiredService<ProjectStatusReadService>().ListAsync(ct: ct);
        var row = list.SingleOrDefault(x => x.Id == projectId);
        if (row is not null)
            await hub.Clients.Group("all").SendAsync("ProjectChanged", new ProjectStatusChangedEvent(row), ct);
    }

    public Task EmitProjectDeletedAsync(Guid projectId, CancellationToken ct = default) =>
        hub.Clients.Group("all").SendAsync("ProjectDeleted", new ProjectDeletedEvent(projectId), ct);

    public async Task EmitProgressChangedAsync(Guid projectId, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var progress = await scope.ServiceProvider.GetRequiredService<ProjectStatusReadService>().ProgressAsync(projectId, ct);
        if (progress is not null)
            await hub.Clients.Group("all").SendAsync("ProjectProgressChanged", new ProjectProgressChangedEvent(progress), ct);
    }

    public async Task EmitExecutionChangedAsync(Guid executionId, CancellationToken ct = default)
    {
        using var scope = scopeFactory.CreateScope();
        var row = await scope.ServiceProvider.GetRequiredService<ProjectStatusReadService>().ExecutionAsync(executionId, ct);
        if (row is not null)
            await hub.Clients.Group("all").SendAsync("ProjectExecutionChanged", new ProjectExecutionChangedEvent(row), ct);
    }

    public async Task EmitSchedulerAsync(ProjectSchedulerSnapshot snapshot, CancellationToken ct = default)
    {
        // Ordering by telescope id keeps the send order stable across snapshots.
        foreach (var rig in snapshot.Rigs.OrderBy(x => x.TelescopeId))
        {
            var json = JsonSerializer.Serialize(rig, SequenceValueTypeRegistry.JsonOptions);
            // Ordinal comparison of the serialized JSON: if two snapshots hold the same verdict
            // for a telescope, only the first sends an event.
            if (_schedulerVerdicts.TryGetValue(rig.TelescopeId, out var previous)
                && string.Equals(previous, json, StringComparison.Ordinal))
            {
                continue;
            }

            // The cache is updated before sending, so a failed or canceled send still records the
            // verdict, and it is not resent until it changes.
            _schedulerVerdicts[rig.TelescopeId] = json;
            await hub.Clients.Group("all").SendAsync(
                "ProjectSchedulerChanged",
                new ProjectSchedulerChangedEvent(rig),
                ct);
        }
    }
}
