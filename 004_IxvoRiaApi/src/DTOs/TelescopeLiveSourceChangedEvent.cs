/*
 * Links a controller's Guid to the Guids of its previous and current live-source telescope.
 */
namespace IxvoRia.Api.DTOs;

public record TelescopeLiveSourceChangedEvent(
    Guid ControllerId,
    Guid PreviousTelescopeId,
    Guid TelescopeId);
