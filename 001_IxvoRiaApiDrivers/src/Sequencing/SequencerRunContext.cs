/*
 * Holds the controller, telescope and API endpoint for a sequencer run, and ToWorkshopContext
 * passes every field but TelescopeType to a WorkshopRunContext.
 */
using IxvoRia.Api.Drivers.Workshop;

namespace IxvoRia.Api.Drivers.Sequencing;

public sealed record SequencerRunContext(
    Guid ControllerId,
    Guid TelescopeId,
    string TelescopeName,
    string Host,
    int ApiPort,
    TelescopeType TelescopeType)
{
    public WorkshopRunContext ToWorkshopContext() =>
        new(ControllerId, TelescopeId, TelescopeName, Host, ApiPort);
}
