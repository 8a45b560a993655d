using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// Background service that queues a download of the local star catalogue shortly after
/// startup when it is not installed and no download task is already queued or running.
/// </summary>
public sealed class StarCatalogProvisioningService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly GaiaCatalogProvisioner _provisioner;
    private readonly ITaskQueue _taskQueue;
    private readonly ILogger<StarCatalogProvisioningService> _logger;

    public StarCatalogProvisioningService(
        IServiceScopeFactory scopeFactory,
        GaiaCatalogProvisioner provisioner,
        ITaskQueue taskQueue,
        ILogger<StarCatalogProvisioningService> logger)
    {
        _scopeFactory = scopeFactory;
        _provisioner = provisioner;
        _taskQueue = taskQueue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Nothing to do when the catalogue is already present; the service exits at once.
        if (_provisioner.Installed)
            return;

        // Wait a grace period after startup before checking again.
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Shutdown during the delay ends the service quietly.
            return;
        }

        // Re-check after the grace period — startup may have provisioned the catalog itself.
        if (_provisioner.Installed || await HasActiveTaskAsync(stoppingToken))
            return;

        _logger.LogInformation(
            "Local star catalogue missing — queueing its download to {Path}", GaiaCatalogProvisioner.CatalogPath);

        // Runs once per process start; a failed download is not retried here until the next
        // startup.
        await _taskQueue.EnqueueAsync(
            StarCatalogTaskHandler.TaskType,
            "Downloading star catalogue",
            ct: stoppingToken);
    }

    private async Task<bool> HasActiveTaskAsync(CancellationToken ct)
    {
        // The DbContext is scoped, so a scope is created for this singleton-lifetime service.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        return await db.WorkTasks.AnyAsync(
            t => t.Type == StarCatalogTaskHandler.TaskType
                 && (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running), ct);
    }
}
