namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>A capability one telescope type provides.</summary>
public interface ITelescopeCapability
{
    /// <summary>
    /// The telescope type that implementations are resolved by; there should be one per type for
    /// each capability.
    /// </summary>
    TelescopeType Type { get; }
}
