/*
 * Snapshot of a mount's status and position; pier side defaults to Unknown.
 */
namespace IxvoRia.Api.Drivers.Sequencing;

public sealed record MountState(
    bool Connected,
    bool Tracking,
    bool Parked,
    bool Slewing,
    ObjectCoordinates Coordinates,
    MountPierSide PierSide = MountPierSide.Unknown);
