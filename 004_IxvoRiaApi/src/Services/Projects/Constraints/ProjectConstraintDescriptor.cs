/*
 * Describes one constraint type: its id, display text, whether it needs a site, and its config
 * schema JSON.
 */
namespace IxvoRia.Api.Services.Projects.Constraints;

public sealed record ProjectConstraintDescriptor(
    string TypeId,
    string DisplayName,
    string Description,
    bool RequiresObservingSite,
    string ConfigSchemaJson);
