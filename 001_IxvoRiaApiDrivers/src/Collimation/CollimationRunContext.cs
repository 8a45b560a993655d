using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Bundles the per-call, request-derived context that travels alongside
/// <see cref="CollimationOptions"/> from the request handler through the
/// device driver. Splitting this from <see cref="CollimationOptions"/> keeps
/// that one a clean enum/int bag while this one carries the host, telescope,
/// logger, and exposure.
/// </summary>
/// <param name="Defocus">Defocus direction: <see cref="DefocusDirection.Inward"/> (default)
/// or <see cref="DefocusDirection.Outward"/>.
/// </param>
/// <param name="AutoCenter">dynamic-ROI: the donut is located within the tile.</param>
public sealed record CollimationRunContext(
    Guid TelescopeId,
    string TelescopeName,
    string Host,
    ILogger Log,
    int ExposureMs = 3000,
    string? MockFramePath = null,
    string? MeasureMethod = null,
    Guid? ControllerId = null,
    DefocusDirection Defocus = DefocusDirection.Inward,
    int ApiPort = 0,
    bool AutoCenter = false);
