namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Live state of a telescope mount: connection indicator,
/// slewing/tracking/park flags, current pointing, plus the few strings
/// (mode, name, pier side) that aren't enums.
/// </summary>
/// <param name="Connected">True when the mount is connected.</param>
/// <param name="Slewing">True while the mount is slewing.</param>
/// <param name="AtPark">True when the mount reports its park position.</param>
/// <param name="AtHome">True when the mount reports its home position.</param>
/// <param name="TrackingEnabled">Whether tracking is currently on.</param>
/// <param name="TrackingMode">Tracking mode as a free-form string.</param>
/// <param name="RightAscension">Current right ascension.</param>
/// <param name="Declination">Current declination.</param>
/// <param name="Name">Mount device name.</param>
/// <param name="SideOfPier">Mount's current pier side as a string, or null when unknown.</param>
public sealed record NinaMountInfo(
    bool Connected,
    bool Slewing,
    bool AtPark,
    bool AtHome,
    bool TrackingEnabled,
    string? TrackingMode,
    double RightAscension,
    double Declination,
    string? Name,
    string? SideOfPier = null);
