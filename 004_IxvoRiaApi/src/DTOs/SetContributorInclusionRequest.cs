/*
 * Carries a telescope id and a flag saying whether to include it.
 */
namespace IxvoRia.Api.DTOs;

public record SetContributorInclusionRequest(Guid TelescopeId, bool Included);
