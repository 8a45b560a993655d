namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// One optional tool that can be downloaded and installed on demand (GraXpert, RC-Astro).
/// <see cref="OptionalToolRegistry"/> finds it by <see cref="Id"/>; the "InstallOptionalTool" task
/// runs <see cref="InstallAsync"/>.
/// </summary>
public interface IOptionalToolInstaller
{
    /// <summary>Stable id used in routes and task correlations, e.g. "graxpert".</summary>
    string Id { get; }

    /// <summary>Install state read from disk; Status is "Ready" once the tool can be run.</summary>
    OptionalToolState GetState();

    /// <summary>Downloads and installs the tool, reporting percent and a message as it goes.</summary>
    Task InstallAsync(Func<int, string, Task> progress, CancellationToken ct);
}

/// <summary>Payload of an "InstallOptionalTool" task: which tool to install.</summary>
public sealed record InstallOptionalToolJob(string ToolId);
