/*
 * Positional record for one status check: optional telescope and target ids with names, plus
 * check, result, code and summary.
 */
namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectStatusReasonDto(
    Guid? TelescopeId,
    string TelescopeName,
    Guid? TargetId,
    string TargetLabel,
    string Check,
    ProjectStatusReasonResult Result,
    string Code,
    string Summary);
