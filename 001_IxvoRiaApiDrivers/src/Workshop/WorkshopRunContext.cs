/*
 * Identifies the controller and telescope for a run; TelescopeId keys runs and every field feeds
 * each frame snap.
 */
namespace IxvoRia.Api.Drivers.Workshop;

public sealed record WorkshopRunContext(Guid ControllerId, Guid TelescopeId, string TelescopeName, string Host, int ApiPort);
