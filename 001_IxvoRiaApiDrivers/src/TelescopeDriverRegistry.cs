using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers;

/// <summary>
/// Drivers keyed by the type the user chose at creation.
///
/// Detection lives here too — the registry already holds every detector, so
/// "what type is this dongle" is answered by walking them in priority order.
/// <see cref="DetectAsync(string, CancellationToken)"/> returns
/// <see cref="TelescopeType.Unknown"/> when nothing matches.
/// </summary>
public sealed class TelescopeDriverRegistry : ITelescopeDriverRegistry
{
    private readonly Dictionary<TelescopeType, ITelescopeDriver> _drivers;
    private readonly ITelescopeDetector[] _detectors;
    private readonly ILogger<TelescopeDriverRegistry> _log;

    public TelescopeDriverRegistry(
        IEnumerable<ITelescopeDriver> drivers,
        IEnumerable<ITelescopeDetector> detectors,
        ILogger<TelescopeDriverRegistry> log)
    {
        // ToDictionary throws if two drivers report the same Type, so registering a second driver
        // for a type fails at construction.
        _drivers = drivers.ToDictionary(d => d.Type);
        // Highest Priority probes first; the first detector that answers true wins, so overlapping
        // detectors must be ranked.
        _detectors = [.. detectors.OrderByDescending(d => d.Priority)];
        _log = log;
    }

    /// <summary>
    /// Throws rather than falling back: an unknown type has no driver, and
    /// falling back to another one would silently mislabel the controller.
    /// </summary>
    public ITelescopeDriver GetDriver(TelescopeType type) =>
        _drivers.TryGetValue(type, out ITelescopeDriver? driver)
            ? driver
            : throw new InvalidOperationException($"No driver registered for telescope type '{type}'.");

    public async Task<TelescopeType> DetectAsync(string ipAddress, CancellationToken ct)
    {
        // A null or blank address is treated as "nothing found" rather than an error, and no
        // detector is called.
        if (string.IsNullOrWhiteSpace(ipAddress)) return TelescopeType.Unknown;

        foreach (ITelescopeDetector detector in _detectors)
        {
            // Checked between detectors so a cancelled probe run stops early and reports Unknown.
            if (ct.IsCancellationRequested) return TelescopeType.Unknown;
            try
            {
                if (await detector.ProbeAsync(ipAddress, ct))
                {
                    _log.LogInformation("Detected {Type} at {IP}", detector.Type, ipAddress);
                    return detector.Type;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogDebug(ex, "Detector {Type} failed against {IP}; trying next",
                    detector.Type, ipAddress);
            }
        }

        _log.LogInformation("No detector matched {IP}", ipAddress);
        return TelescopeType.Unknown;
    }
}
