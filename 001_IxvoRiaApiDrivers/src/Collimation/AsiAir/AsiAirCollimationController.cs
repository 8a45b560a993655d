/*
 * Reports collimation as available for ASIAIR rigs and builds a session for each run from its
 * context and the shared connection registry.
 */
using IxvoRia.Api.Drivers.AsiAir;

namespace IxvoRia.Api.Drivers.Collimation.AsiAir;

/// <summary>
/// Hosts collimation for ASIAIR rigs.
/// </summary>
public sealed class AsiAirCollimationController : ICollimationController
{
    private IAsiAirConnectionRegistry _connections;

    public AsiAirCollimationController(IAsiAirConnectionRegistry connections)
    {
        _connections = connections;
    }

    public TelescopeType Type => TelescopeType.AsiAir;

    public bool CollimationAvailable => true;

    /// <summary>
    /// Each call returns a new session, and nothing is cached here.
    /// </summary>
    public ICollimationSession CreateSession(CollimationRunContext ctx) => new AsiAirCollimationSession(ctx, _connections);
}
