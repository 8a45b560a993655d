namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// INDIGO: a native, in-process client for the INDIGO device bus, selectable per telescope as an
/// alternative backend behind <see cref="ITelescopeDriver"/>.
/// </summary>
public sealed class IndigoDriver : ITelescopeDriver
{
    /// <summary>
    /// This value is what selects this driver as the backend for a telescope, so each telescope
    /// type maps to exactly one driver.
    /// </summary>
    public TelescopeType Type => TelescopeType.Indigo;

    /// <summary>
    /// Both the heartbeat probe and the live connection target this port unless configured
    /// otherwise.
    /// </summary>
    public const int DefaultPort = 7624;

    // SMB — file sharing is an operator choice, never pushed by IxvoRia.
    public bool SupportsSmb => true;
    /// <summary>
    /// Sharing is supported, but the operator has to enable it. It is never set up by default.
    /// </summary>
    public bool SmbShareIsOptIn => true;

    public bool MetadataFromHeaders => true;

    /// <summary>Guest access unless the operator stored a user.</summary>
    public SmbAuth GetSmbAuth(string? storedUser = null, string? storedPassword = null)
        => string.IsNullOrWhiteSpace(storedUser)
            ? SmbAuth.Guest
            : new SmbAuth(storedUser, storedPassword ?? string.Empty);

    /// <summary>
    /// When the operator enables sharing without naming a share, this name is the one used.
    /// </summary>
    public string DefaultShareName => "IxvoRia";

    /// <summary>
    /// An empty list combined with a recursive scan means the whole share is searched rather than
    /// particular subfolders.
    /// </summary>
    public string[] SearchFolders => Array.Empty<string>();
    public bool RecursiveScan => true;

    /// <summary>
    /// INDIGO is probed on the port its device protocol is served on.
    /// </summary>
    public int HeartbeatPort => DefaultPort;
    /// <summary>
    /// The heartbeat probes the device-protocol port itself, not a separate health endpoint.
    /// </summary>
    public bool HeartbeatUsesApiPort => true;

    // Live telemetry and mount position — an IndigoClient device->client stream.
    public bool LiveTelemetryAvailable => true;
    /// <summary>
    /// Every call returns a new connection, so the caller owns it and is responsible for disposing
    /// it.
    /// </summary>
    public ITelescopeLiveConnection CreateLiveConnection(LiveConnectionContext ctx)
        => new IndigoLiveConnection(ctx);

    public bool CollimationAvailable => true;         // Workshop collimation panel
    public bool FrameSnapAvailable => true;           // one-off still capture
    public bool TiltCheckAvailable => true;           // tilt test runner
    public bool BackfocusCheckAvailable => true;      // backfocus / spacing check
    public bool GuideStarPreviewAvailable => true;    // FindGuideStarPreviewAsync

    // Guide RMS comes from the controller's own computation.
    public bool RmsProvidedByController => true;

    /// <summary>
    /// Rig ownership — the alignment wizard homes and slews the mount.
    /// </summary>
    public bool MountControlAvailable => true;

    /// <summary>
    /// Camera control — exposure, gain, frame and sequencing.
    /// </summary>
    public bool CameraControlAvailable => true;

    /// <summary>
    /// Filter-wheel control — filter-name bookkeeping and move/slot accessors.
    /// </summary>
    public bool FilterWheelControlAvailable => true;

    /// <summary>
    /// Guider control — guide-star search, calibration, guide start/stop.
    /// </summary>
    public bool GuidingControlAvailable => true;

    public bool AutofocusInspectionAvailable => true;
}
