using IxvoRia.Api.Services.Provisioning;

namespace IxvoRia.Api.Services;

/// <summary>Queue task "InstallOptionalTool": downloads and installs one optional tool (payload <see cref="InstallOptionalToolJob"/>).</summary>
public sealed class InstallOptionalToolTaskHandler : ITaskHandler
{
    public const string TaskType = "InstallOptionalTool";

    private readonly OptionalToolRegistry _registry;

    public InstallOptionalToolTaskHandler(OptionalToolRegistry registry) => _registry = registry;

    public string Type => TaskType;
    public string? Lane => "default";
    public bool IsResumable => true;

    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        var job = context.Payload<InstallOptionalToolJob>()
                  ?? throw new InvalidOperationException("InstallOptionalTool task has no/invalid payload.");
        var tool = _registry.Find(job.ToolId)
                   ?? throw new InvalidOperationException($"Unknown optional tool '{job.ToolId}'.");

        await context.ReportProgressAsync(0, 100, "Preparing…", ct, true);
        await tool.InstallAsync((percent, message) => context.ReportProgressAsync(percent, 100, message, ct), ct);

        var state = tool.GetState();
        if (state.Status != "Ready")
            throw new InvalidOperationException(state.Message ?? $"{state.Name} is not ready after installing.");
        await context.ReportProgressAsync(100, 100, $"{state.Name} ready", ct, true);
        return null;
    }
}
