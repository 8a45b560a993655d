namespace IxvoRia.Api.Drivers.AsiAir;

/// <summary>
/// ZWO ASIAIR: frames come from its SMB share ("EMMC Images", Plan/ and Autorun/ with one folder
/// per frame type), live telemetry and control over its JSON-RPC ports
/// (<see cref="AsiAirPorts"/>).
/// </summary>
public sealed class AsiAirDriver : ITelescopeDriver
{
    public TelescopeType Type => TelescopeType.AsiAir;

    public bool SupportsSmb => true;

    public string? DefaultShareName => "EMMC Images";

    /// <summary>The ASIAIR files each run under Plan/ or Autorun/, then frame type, then target.</summary>
    public string[] SearchFolders { get; } = ["Plan", "Autorun"];

    public bool RecursiveScan => false;

    /// <summary>The share is open to guests; a stored user is used when one is set.</summary>
    public SmbAuth GetSmbAuth(string? storedUser = null, string? storedPassword = null)
        => string.IsNullOrWhiteSpace(storedUser)
            ? SmbAuth.Guest
            : new SmbAuth(storedUser, storedPassword ?? string.Empty);

    public int HeartbeatPort => AsiAirPorts.Guider;

    public bool HeartbeatUsesApiPort => false;

    public bool LiveTelemetryAvailable => true;

    public ITelescopeLiveConnection CreateLiveConnection(LiveConnectionContext ctx) => new AsiAirLiveConnection(ctx);

    public bool CollimationAvailable => true;

    public bool FrameSnapAvailable => true;

    public bool TiltCheckAvailable => true;

    public bool BackfocusCheckAvailable => true;

    /// <summary>The guide camera's stream on port 4500 feeds the guide-star preview.</summary>
    public bool GuideStarPreviewAvailable => true;

    /// <summary>The ASIAIR sends raw guide steps; IxvoRia computes the RMS from them.</summary>
    public bool RmsProvidedByController => false;

    public bool AutofocusInspectionAvailable => false;

    public bool MountControlAvailable => true;

    public bool GuidingControlAvailable => true;
}
