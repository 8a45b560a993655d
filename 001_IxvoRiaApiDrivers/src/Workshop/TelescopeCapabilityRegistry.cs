namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Keeps telescope-specific implementations for one optional capability,
/// keyed by the telescope type each implementation reports.
/// </summary>
public sealed class TelescopeCapabilityRegistry<T> where T : ITelescopeCapability
{
    private readonly Dictionary<TelescopeType, T> _implementations;

    public TelescopeCapabilityRegistry(IEnumerable<T> implementations)
    {
        // ToDictionary throws ArgumentException when two implementations report the same Type, so
        // each telescope type may have at most one. An empty sequence yields an empty registry
        // where every lookup fails.
        _implementations = implementations.ToDictionary(i => i.Type);
    }

    /// <summary>True when an implementation is registered for this type.</summary>
    public bool IsAvailable(TelescopeType type) => _implementations.ContainsKey(type);

    /// <summary>Tries to get the registered capability implementation for a telescope type.</summary>
    public bool TryGet(TelescopeType type, out T service) =>
        _implementations.TryGetValue(type, out service!);

    /// <summary>Gets the registered implementation or throws when none is registered.</summary>
    public T Get(TelescopeType type)
    {
        // A missing type is an error here. Callers that treat the capability as optional should
        // use IsAvailable or TryGet instead.
        if (!_implementations.TryGetValue(type, out var service))
            throw new InvalidOperationException($"No {typeof(T).Name} implementation is registered for telescope type '{type}'.");

        return service;
    }
}
