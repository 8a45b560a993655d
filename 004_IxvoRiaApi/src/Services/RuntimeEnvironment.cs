using System.Runtime.InteropServices;

namespace IxvoRia.Api.Services;

/// <summary>
/// Single source of truth for "what platform are we on". Drives
/// remote-access feasibility and whether the pi self-update flow runs.
/// Detected once at startup; cheap to keep static because the platform
/// can't change while the process is alive.
/// </summary>
public enum PlatformKind
{
    /// <summary>Raspberry Pi — Linux with a device-tree model naming a Pi.</summary>
    RaspberryPi,

    /// <summary>Running inside a Docker / OCI container.</summary>
    Container,

    /// <summary>Generic Linux host (non-Pi).</summary>
    Linux,

    /// <summary>macOS desktop install.</summary>
    MacOS,

    /// <summary>Windows desktop install.</summary>
    Windows
}

/// <summary>
/// Properties are computed from the one cached Platform value, so they never disagree with each
/// other within a process.
/// </summary>
public static class RuntimeEnvironment
{
    /// <summary>
    /// Detect runs once, when the type is first used; later changes to files or environment
    /// variables are not seen.
    /// </summary>
    public static PlatformKind Platform { get; } = Detect();

    /// <summary>True when running inside a container — the api cannot respawn
    /// itself and must defer to the container supervisor.</summary>
    public static bool IsContainer => Platform == PlatformKind.Container;

    public static bool IsRaspberryPi => Platform == PlatformKind.RaspberryPi;

    /// <summary>The pi self-update flow only runs on a Raspberry Pi.</summary>
    public static bool CanSelfUpdate => Platform == PlatformKind.RaspberryPi;

    public static bool IsDesktop => Platform is PlatformKind.MacOS or PlatformKind.Windows;

    /// <summary>Browser-over-mesh is meaningfully self-hostable from these
    /// platforms; desktop runs the browser locally and stays native-only.</summary>
    public static bool SupportsMeshRemoteAccess =>
        Platform is PlatformKind.RaspberryPi or PlatformKind.Container or PlatformKind.Linux;

    /// <summary>True when remote access works either over the mesh or
    /// natively on a desktop.</summary>
    public static bool SupportsRemoteAccess =>
        SupportsMeshRemoteAccess || IsDesktop;

    private static PlatformKind Detect()
    {
        // The container check comes first, so a Pi or desktop running in a container reports
        // Container and gets no self-update.
        if (File.Exists("/.dockerenv") ||
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST")))
            return PlatformKind.Container;
        // The macOS and Windows checks come before Linux so that the device-tree probe only runs
        // on Linux.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return PlatformKind.MacOS;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return PlatformKind.Windows;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Raspberry Pi identifies itself in the device-tree model; any
            // failure reading it falls back to a generic Linux host.
            try
            {
                // Matching is case-insensitive and by substring, so any model string containing
                // "Raspberry Pi" counts.
                if (File.Exists("/proc/device-tree/model") &&
                    File.ReadAllText("/proc/device-tree/model").Contains("Raspberry Pi", StringComparison.OrdinalIgnoreCase))
                    return PlatformKind.RaspberryPi;
            }
            catch { /* ignore: safe default is a generic Linux host */ }
            return PlatformKind.Linux;
        }
        // An unrecognised OS is treated as generic Linux: mesh access is on, self-update is off.
        return PlatformKind.Linux;
    }
}
