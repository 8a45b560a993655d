namespace IxvoRia.Api.Drivers;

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
