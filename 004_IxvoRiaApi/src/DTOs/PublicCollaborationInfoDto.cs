/*
 * Public description of a collaboration: host, target coordinates and interest radius, status,
 * summary stats, access mode, application requirements and contributor types.
 */
namespace IxvoRia.Api.DTOs;

public record PublicCollaborationInfoDto(
    string ProjectName,
    string HostDisplayName,
    string TargetObjectName,
    double TargetRaDegrees,
    double TargetDecDegrees,
    double InterestRadiusDegrees,
    string Status,
    PublicCollaborationStatsDto Stats,
    string AccessMode,
    List<ApplicationSlotDto> ApplicationRequirements,
    bool AllowWebContributors,
    bool AllowIntegratedContributors);
