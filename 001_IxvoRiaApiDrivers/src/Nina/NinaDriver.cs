namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// This type describes what the NINA integration supports and how to reach it; none of its members
/// call NINA.
/// </summary>
public sealed class NinaDriver : ITelescopeDriver
{
    // NINA's Advanced API default port.
    public const int DefaultApiPort = 1888;

    public TelescopeType Type => TelescopeType.Nina;
    public bool SupportsSmb => true;

    /// <summary>
    /// NINA needs its network share switched on in its own settings before a controller touches the
    /// folder.
    /// </summary>
    public bool SmbShareIsOptIn => true;

    // Uses the stored credentials when a user name is set, otherwise connects as guest.
    public SmbAuth GetSmbAuth(string? storedUser = null, string? storedPassword = null)
        => !string.IsNullOrWhiteSpace(storedUser)
            ? new SmbAuth(storedUser, storedPassword ?? string.Empty)
            : SmbAuth.Guest;

    public string DefaultShareName => "IxvoRia";

    // Frames may sit a level or more deep in the share, so the scanner looks inside
    // subdirectories as well as at the top level.
    public bool RecursiveScan => true;

    /// <summary>
    /// Frame metadata is read from the FITS header cards rather than from the file name.
    /// </summary>
    public bool MetadataFromHeaders => true;

    /// <summary>
    /// The list is empty; RecursiveScan means the scanner walks the share itself rather than using
    /// named folders.
    /// </summary>
    public string[] SearchFolders { get; } = [];

    // Health probes go to the Advanced API itself.
    public int HeartbeatPort => DefaultApiPort;
    /// <summary>
    /// This is true, so heartbeats go to DefaultApiPort 1888 and not to any SMB port.
    /// </summary>
    public bool HeartbeatUsesApiPort => true;

    // NINA's Advanced API exposes a v2 WebSocket that pushes status updates.
    public bool LiveTelemetryAvailable => true;
    /// <summary>
    /// 4400 is passed unchanged to each live connection, separate from DefaultApiPort.
    /// </summary>
    public ITelescopeLiveConnection CreateLiveConnection(LiveConnectionContext ctx) =>
        new NinaLiveConnection(ctx, 4400);

    public bool CollimationAvailable => true;

    public bool FrameSnapAvailable => true;

    public bool TiltCheckAvailable => true;

    public bool BackfocusCheckAvailable => true;

    public bool GuideStarPreviewAvailable => true;

    public bool AutofocusInspectionAvailable => true;

    /// <summary>
    /// NINA reports RMS itself rather than IxvoRia computing it.
    /// </summary>
    public bool RmsProvidedByController => true;

    public bool MountControlAvailable => true;
    public bool CameraControlAvailable => true;
    public bool FilterWheelControlAvailable => true;
    public bool GuidingControlAvailable => true;

    public bool TelescopeProceduresAvailable => true;
}
