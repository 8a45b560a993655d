/*
 * Runs the star catalogue install as a queued task: it starts the provisioner's install and polls
 * its status about once a second, reporting progress and a phase message until the install
 * finishes.
 */
namespace IxvoRia.Api.Services.Provisioning;

/// <summary>Queue task that downloads the local star catalogue.</summary>
public sealed class StarCatalogTaskHandler : ITaskHandler
{
    private readonly GaiaCatalogProvisioner _provisioner;

    public StarCatalogTaskHandler(GaiaCatalogProvisioner provisioner)
    {
        _provisioner = provisioner;
    }

    public string Type => TaskType;
    public string Lane => "default";
    public bool IsResumable => true;
    public const string TaskType = "DownloadStarCatalog";

    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        await context.ReportProgressAsync(null, null, "Preparing…", ct, true);
        // Not awaited here, so the loop below can poll status while it runs.
        var install = _provisioner.EnsureInstalledAsync(ct);
        while (true)
        {
            var state = _provisioner.GetStatus();
            // A percentage out of 100 is sent only while downloading, and the other phases send a
            // message only.
            await context.ReportProgressAsync(
                state.Status == "Downloading" ? state.Progress : null,
                state.Status == "Downloading" ? 100 : null,
                Describe(state), ct, true);
            var completed = await Task.WhenAny(install, Task.Delay(TimeSpan.FromSeconds(1), ct));
            if (completed == install)
            {
                // Awaiting the finished install task rethrows its exception, so a failed install
                // fails this task.
                await install;
                break;
            }
        }

        await context.ReportProgressAsync(1, 1, "Star catalogue ready", ct, true);
        return null;
    }

    private static string Describe(GaiaCatalogState s) => s.Status switch
    {
        "Downloading" => $"Downloading star catalogue… {s.Progress}%",
        "Verifying" => "Verifying download…",
        "Installing" => "Decompressing catalogue…",
        "Ready" => "Star catalogue ready",
        "Failed" => s.Message ?? "Download failed",
        _ => "Preparing…"
    };
}
