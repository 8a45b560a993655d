namespace IxvoRia.Api.Drivers.Indigo;

public enum IndigoState
{
    Idle,
    Ok,
    Busy,
    Alert
}

/// <summary>The device interfaces a driver reports — a bit mask of <c>INDIGO_INTERFACE_*</c>.</summary>
[Flags]
public enum IndigoInterface
{
    /// <summary>
    /// Bits 5 to 7 and 9 to 13 are not named here; a reported mask can still carry them.
    /// </summary>
    None           = 0,
    Mount          = 1 << 0,
    Ccd            = 1 << 1,
    Guider         = 1 << 2,
    Focuser        = 1 << 3,
    Wheel          = 1 << 4,
    /// <summary>
    /// The agent and adaptive-optics bits are far apart, so test membership with HasFlag or a mask,
    /// never by equality.
    /// </summary>
    AdaptiveOptics = 1 << 8,
    Agent          = 1 << 14
}

/// <summary>The kind of a device-skeleton property — <c>indigo_property_type</c>.</summary>
public enum IndigoPropertyType
{
    Text,
    Number,
    Switch,
    Light,
    Blob
}

/// <summary>
/// Each role maps to one selected device; the last four are the agent drivers named in
/// IndigoDrivers.
/// </summary>
public enum IndigoRole
{
    Camera,
    Mount,
    FilterWheel,
    Focuser,
    Guider,
    GuideCamera,
    ImagerAgent,
    GuiderAgent,
    MountAgent,
    AstrometryAgent
}

/// <summary>The agent driver names.</summary>
public static class IndigoDrivers
{
    /// <summary>
    /// These must match the agent driver names exactly, since they are used as wire identifiers.
    /// </summary>
    public const string ImagerAgent = "indigo_agent_imager";
    public const string GuiderAgent = "indigo_agent_guider";
    public const string MountAgent = "indigo_agent_mount";
    public const string AstrometryAgent = "indigo_agent_astrometry";
}
