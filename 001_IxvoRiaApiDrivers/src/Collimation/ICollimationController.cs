namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Owns every camera's collimation run. Implementations are per-driver —
/// collimation-specific flow lives here, never leaked onto ICameraOps.
/// </summary>
public interface ICollimationController
{
    /// <summary>
    /// The camera type this controller serves; registry lookups are keyed by it.
    /// </summary>
    TelescopeType Type { get; }

    /// <summary>
    /// Whether this controller can collimate.
    /// </summary>
    bool CollimationAvailable { get; }

    /// <summary>
    /// Each run gets its own session built from the given context.
    /// </summary>
    ICollimationSession CreateSession(CollimationRunContext ctx);
}

/// <summary>
/// Resolves a controller per camera type for the application layer.
/// </summary>
public interface ICollimationControllerRegistry
{
    /// <summary>
    /// Check this before Get; a type can be registered without being able to collimate.
    /// </summary>
    bool IsAvailable(TelescopeType type);
    ICollimationController Get(TelescopeType type);
}
