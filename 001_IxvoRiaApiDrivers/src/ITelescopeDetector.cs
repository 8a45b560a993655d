namespace IxvoRia.Api.Drivers;

/// <summary>
/// Discovery probe for one telescope type. Drivers that need an explicit port
/// should override the <c>port</c> overload.
/// </summary>
public interface ITelescopeDetector
{
    TelescopeType Type { get; }
    /// <summary>
    /// Ordering weight among detectors; this contract does not fix its direction.
    /// </summary>
    int Priority { get; }
    Task<bool> ProbeAsync(string ipAddress, CancellationToken ct);

    /// <summary>
    /// The default ignores port and probes with the port-less overload.
    /// </summary>
    Task<bool> ProbeAsync(string ipAddress, int port, CancellationToken ct)
        => ProbeAsync(ipAddress, ct);
}
