using System.Runtime.InteropServices;
using IxvoRia.Api.Configuration;

namespace IxvoRia.Api.Services.Provisioning;

/// <summary>
/// Where optional tools are installed and for which platform: the runtime identifier
/// (e.g. "linux-x64") and the tools folder under the system path.
/// </summary>
public sealed record OptionalToolEnvironment(string RuntimeIdentifier, string ToolsRoot, bool IsContainer)
{
    public static OptionalToolEnvironment Current() => new(
        RuntimeInformation.RuntimeIdentifier,
        Path.Combine(AppSettings.DefaultSystemPath, "tools", "optional"),
        RuntimeEnvironment.IsContainer);

    /// <summary>The folder one tool is installed into.</summary>
    public string ToolDirectory(string id) => Path.Combine(ToolsRoot, id);
}
