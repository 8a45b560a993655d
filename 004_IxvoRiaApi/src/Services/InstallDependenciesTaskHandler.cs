using IxvoRia.Api.Services.Provisioning;

namespace IxvoRia.Api.Services;

/// <summary>Queue task "InstallDependencies": provisions the managed tools (Siril) for this platform.</summary>
public sealed class InstallDependenciesTaskHandler : ITaskHandler
{
    public const string TaskType = "InstallDependencies";

    private readonly ToolProvisioner _provisioner;

    public InstallDependenciesTaskHandler(ToolProvisioner provisioner) => _provisioner = provisioner;

    public string Type => TaskType;
    public string? Lane => "default";
    public bool IsResumable => true;

    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        await context.ReportProgressAsync(null, null, "Preparing…", ct, true);
        // Started without awaiting so the tools' progress can be reported while it runs.
        var install = _provisioner.EnsureInstalledAsync(ct);
        while (await Task.WhenAny(install, Task.Delay(TimeSpan.FromSeconds(1), ct)) != install)
        {
            var busy = _provisioner.GetStatus().Tools.FirstOrDefault(t => t.Status is "Downloading" or "Installing");
            await context.ReportProgressAsync(
                busy?.Status == "Downloading" ? busy.Progress : null,
                busy?.Status == "Downloading" ? 100 : null,
                busy is null ? "Preparing…" : busy.Message ?? $"{busy.Status} {busy.Name}…", ct, true);
        }
        // Awaited again so an exception from the install fails the task.
        await install;

        var status = _provisioner.GetStatus();
        var failed = status.Tools.FirstOrDefault(t => t.Status == "Failed");
        if (failed is not null)
            throw new InvalidOperationException(failed.Message ?? $"{failed.Name} could not be installed.");
        await context.ReportProgressAsync(1, 1, "Dependencies ready", ct, true);
        return null;
    }
}
