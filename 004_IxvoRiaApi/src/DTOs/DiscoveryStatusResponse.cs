/*
 * Immutable record reporting whether a scan is running, the last scan time, per-telescope status
 * and the auto-scan flag.
 */
namespace IxvoRia.Api.DTOs;

public record DiscoveryStatusResponse(
    bool IsRunning,
    DateTimeOffset? LastScanAt,
    List<TelescopeDiscoveryStatus> Telescopes,
    bool AutoScan
);
