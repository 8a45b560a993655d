/*
 * Immutable records shaping project validation results, save results and a project's full
 * definition, with errors and warnings sharing one issue type.
 */
using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectValidationResponse(
    IReadOnlyList<ProjectValidationIssueDto> Errors,
    IReadOnlyList<ProjectValidationIssueDto> Warnings);

/// <summary>
/// Project is nullable, so a save response can hold only validation issues and no project.
/// </summary>
public sealed record ProjectDefinitionSaveResponse(
    ProjectDefinitionDto? Project,
    IReadOnlyList<ProjectValidationIssueDto> Errors,
    IReadOnlyList<ProjectValidationIssueDto> Warnings);

/// <summary>
/// ActivatedAt and CompletedAt are nullable, while CreatedAt and UpdatedAt always hold a value.
/// </summary>
public sealed record ProjectDefinitionDto(
    Guid Id,
    string Name,
    int Priority,
    ImagingProjectStatus Status,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? CompletedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<ProjectAssignmentDto> Telescopes,
    IReadOnlyList<ProjectTargetDto> Targets);
