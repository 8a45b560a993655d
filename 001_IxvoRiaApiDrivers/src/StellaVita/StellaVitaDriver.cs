using IxvoRia.Api.Drivers.AsiAir;

namespace IxvoRia.Api.Drivers.StellaVita;

/// <summary>
/// <para>Driver for the StellaVita RC6W.</para>
///
/// <para>Frames are imported from the device's SMB share. The capability
/// flags below mirror what the RC6W exposes: collimation, frame snap,
/// tilt check, backfocus check and autofocus inspection are off; live
/// telemetry, guide star preview, mount, camera, filter wheel and guiding
/// control are on.</para>
/// </summary>
public sealed class StellaVitaDriver : ITelescopeDriver
{
    public TelescopeType Type => TelescopeType.StellaVita;

    public bool SupportsSmb => true;

    /// <summary>
    /// The stored credentials passed in are not used; the same fixed pair is always returned.
    /// </summary>
    public SmbAuth GetSmbAuth(string? storedUser = null, string? storedPassword = null) =>
        new("as", "YOUR_SMB_PASSWORD");

    public string DefaultShareName => "AstroStation";
    /// <summary>
    /// A single empty entry, combined with RecursiveScan, makes the scan start at the share root
    /// and walk every folder below it.
    /// </summary>
    public string[] SearchFolders { get; } = [""];
    public bool RecursiveScan => true;

    /// <summary>
    /// The heartbeat targets the same port the detector probes, not the gRPC port used for live
    /// connections.
    /// </summary>
    public int HeartbeatPort => 7624;
    public bool HeartbeatUsesApiPort => false;

    public bool LiveTelemetryAvailable => true;
    public bool CollimationAvailable => false;
    public bool FrameSnapAvailable => false;
    public bool TiltCheckAvailable => false;
    public bool BackfocusCheckAvailable => false;
    public bool GuideStarPreviewAvailable => true;
    public bool AutofocusInspectionAvailable => false;
    public bool RmsProvidedByController => true;
    public bool MountControlAvailable => true;
    public bool CameraControlAvailable => true;
    public bool FilterWheelControlAvailable => true;
    public bool GuidingControlAvailable => true;

    /// <summary>
    /// Live telemetry, mount, camera, filter wheel and guiding all go through this gRPC connection
    /// on port 4401.
    /// </summary>
    public ITelescopeLiveConnection CreateLiveConnection(LiveConnectionContext ctx) =>
        new StellaVitaGrpcLiveConnection(ctx, GrpcPort);

    private const int GrpcPort = 4401;
}
