using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.Services.Projects;

/// <summary>
/// Draft-aware validation result. Structural errors alone prevent persistence; other errors
/// block activation only.
/// </summary>
public sealed record ProjectDefinitionValidation(
    IReadOnlyList<ProjectValidationIssueDto> StructuralErrors,
    IReadOnlyList<ProjectValidationIssueDto> Errors,
    IReadOnlyList<ProjectValidationIssueDto> Warnings)
{
    public bool CanPersist => StructuralErrors.Count == 0;
    /// <summary>
    /// Activation requires persistability as well, so structural errors block both; warnings never
    /// block either.
    /// </summary>
    public bool CanActivate => CanPersist && Errors.Count == 0;
}
