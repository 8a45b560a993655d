/*
 * Provides collimation for the NINA telescope type. It always reports collimation as available,
 * and each CreateSession call wraps the given run context in a new NinaCollimationSession.
 */
using IxvoRia.Api.Drivers.Collimation;
using IxvoRia.Api.Drivers.Collimation.Nina;

namespace IxvoRia.Api.Drivers.Collimation.Nina;

/// <summary>Always available: collimation runs on any NINA-connected rig.</summary>
public sealed class NinaCollimationController : ICollimationController
{
    public TelescopeType Type => TelescopeType.Nina;
    public bool CollimationAvailable => true;

    public ICollimationSession CreateSession(CollimationRunContext ctx) => new NinaCollimationSession(ctx);
}
