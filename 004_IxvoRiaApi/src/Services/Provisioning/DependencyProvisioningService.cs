/*
 * Waits until the license is valid, then queues one "InstallDependencies" work task unless every
 * tool is already ready or such a task is queued or running. ExecuteAsync checks the license every
 * five seconds and stops after the first valid check, whether or not it queued anything.
 * HasActiveInstallTaskAsync opens its own scope to query the database.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// Background service that auto-queues the dependency installation once
/// the license becomes valid. It skips if everything is already installed
/// or if an installation task is already queued or running.
/// </summary>
public class DependencyProvisioningService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ToolProvisioner _provisioner;
    private readonly LicenseService _license;
    private readonly ITaskQueue _taskQueue;
    private readonly ILogger<DependencyProvisioningService> _logger;

    public DependencyProvisioningService(
        IServiceScopeFactory scopeFactory,
        ToolProvisioner provisioner,
        LicenseService license,
        ITaskQueue taskQueue,
        ILogger<DependencyProvisioningService> logger)
    {
        _scopeFactory = scopeFactory;
        _provisioner = provisioner;
        _license = license;
        _taskQueue = taskQueue;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If every tool is ready at startup, the service exits at once and never checks the
        // license.
        if (_provisioner.GetStatus().AllReady) return;

        while (!stoppingToken.IsCancellationRequested)
        {
            if (_license.IsLicenseValid)
            {
                // The status is checked again because it may have changed while the service waited
                // for the license.
                if (!_provisioner.GetStatus().AllReady && !await HasActiveInstallTaskAsync(stoppingToken))
                {
                    _logger.LogInformation("License valid — queueing the \"Installing dependencies\" task");
                    await _taskQueue.EnqueueAsync(
                        type: "InstallDependencies",
                        title: "Installing dependencies",
                        ct: stoppingToken);
                }
                // The loop runs only one valid-license pass, so a later change to the license
                // never triggers this again.
                return;
            }

            // If the service is cancelled during the delay, it returns quietly instead of letting
            // the exception escape.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task<bool> HasActiveInstallTaskAsync(CancellationToken ct)
    {
        // A new scope supplies the DbContext for this one query and disposes it afterward.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // Only Queued or Running tasks count, so a failed or finished task does not stop a new one
        // from being queued.
        return await db.WorkTasks.AnyAsync(t =>
            t.Type == "InstallDependencies" &&
            (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running), ct);
    }
}
