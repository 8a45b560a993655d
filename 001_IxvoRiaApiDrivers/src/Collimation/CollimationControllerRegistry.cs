/*
 * Indexes the injected collimation controllers by telescope type and hands one out only if it
 * exists and reports collimation available; IsAvailable checks the same condition Get enforces,
 * without throwing.
 */
namespace IxvoRia.Api.Drivers.Collimation;

public sealed class CollimationControllerRegistry : ICollimationControllerRegistry
{
    private readonly Dictionary<TelescopeType, ICollimationController> _controllers;

    /// <summary>
    /// Two controllers sharing a Type make ToDictionary throw, so construction fails.
    /// </summary>
    public CollimationControllerRegistry(IEnumerable<ICollimationController> controllers) =>
        _controllers = controllers.ToDictionary(c => c.Type);

    public bool IsAvailable(TelescopeType type) =>
        _controllers.TryGetValue(type, out var c) && c.CollimationAvailable;

    public ICollimationController Get(TelescopeType type) =>
        _controllers.TryGetValue(type, out var c) && c.CollimationAvailable
            ? c
            : throw new InvalidOperationException($"No collimation controller available for telescope type '{type}'.");
}
