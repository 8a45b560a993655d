namespace IxvoRia.Api.Drivers;

/// <summary>
/// Unified interface for interacting with any supported telescope control software.
/// A single driver instance manages one type of telescope (one-to-one).
/// </summary>
public interface ITelescopeDriver
{
    /// <summary>
    /// The telescope type this driver is responsible for.
    /// </summary>
    TelescopeType Type { get; }

    /// <summary>
    /// True when this driver's filesystem must be reached over SMB/UNC rather than a local disk path.
    /// </summary>
    bool SupportsSmb { get; }

    /// <summary>
    /// Optional hint shown in one-click onboarding. Drivers that require a saved SMB login should
    /// override this so the client can prompt before connecting.
    /// </summary>
    public bool SmbShareIsOptIn => false;

    /// <summary>
    /// The default UNC share name to add to the allowed roots the first time this telescope
    /// connects, or null when none applies.
    /// </summary>
    string? DefaultShareName { get; }

    /// <summary>
    /// Folders to check for newly captured frames on every detection pass.
    /// </summary>
    string[] SearchFolders { get; }

    /// <summary>
    /// True when <see cref="SearchFolders"/> should be scanned recursively.
    /// </summary>
    bool RecursiveScan { get; }

    /// <summary>
    /// Both stored credentials are optional and default to null.
    /// </summary>
    SmbAuth GetSmbAuth(string? storedUser = null, string? storedPassword = null);

    /// <summary>
    /// Liveness probe port used by the heartbeat loop.
    /// </summary>
    int HeartbeatPort { get; }

    /// <summary>
    /// When true the heartbeat probe reuses the API port discovered by the detector
    /// instead of <see cref="HeartbeatPort"/>.
    /// </summary>
    bool HeartbeatUsesApiPort { get; }

    /// <summary>
    /// True when <see cref="CreateLiveConnection"/> provides a transport that produces per-frame telemetry.
    /// </summary>
    bool LiveTelemetryAvailable { get; }

    /// <summary>Live telemetry transport.</summary>
    ITelescopeLiveConnection? CreateLiveConnection(LiveConnectionContext ctx);

    /// <summary>
    /// The capability flags below gate client features, so each driver must answer for its own
    /// support.
    /// </summary>
    bool CollimationAvailable { get; }

    /// <summary>
    /// Hover-to-preview star detection on captured frames.
    /// </summary>
    bool FrameSnapAvailable { get; }

    /// <summary>
    /// Driver supports the tilt check.
    /// </summary>
    bool TiltCheckAvailable { get; }

    /// <summary>
    /// Driver supports the backfocus check.
    /// </summary>
    bool BackfocusCheckAvailable { get; }

    bool GuideStarPreviewAvailable { get; }

    bool RmsProvidedByController { get; }

    bool AutofocusInspectionAvailable { get; }

    /// <summary>
    /// These default to false, so a driver enables a feature only by overriding the member.
    /// </summary>
    public bool MetadataFromHeaders => false;

    public bool MountControlAvailable => false;

    public bool CameraControlAvailable => false;

    public bool FilterWheelControlAvailable => false;

    public bool GuidingControlAvailable => false;

    public bool TelescopeProceduresAvailable => false;
}

/// <summary>
/// Unknown is the zero value, so a defaulted or undetected telescope type lands here rather than on
/// a real vendor.
/// </summary>
public enum TelescopeType
{
    Unknown,
    AsiAir,
    StellaVita,
    Nina,
    Indigo
}

/// <summary>
/// Maps a telescope type to its driver and probes an address to find out which type answers there.
/// </summary>
public interface ITelescopeDriverRegistry
{
    ITelescopeDriver GetDriver(TelescopeType type);
    Task<TelescopeType> DetectAsync(string ipAddress, CancellationToken ct);
}

/// <summary>
/// Publishes named events with a payload onto the event bus. Drivers call this
/// instead of taking the publisher directly.
/// </summary>
public interface ITelescopeEventSink
{
    Task Publish(string eventName, object payload, CancellationToken ct = default);
}
