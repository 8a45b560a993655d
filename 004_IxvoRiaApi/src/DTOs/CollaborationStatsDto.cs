/*
 * Collaboration statistics as overall totals, a per-collaborator breakdown, and a daily series
 * over time.
 */
namespace IxvoRia.Api.DTOs;

public record CollaborationStatsDto(
    CollaborationStatsTotals Totals,
    List<CollaboratorStatsDto> Collaborators,
    List<CollaborationDailyPoint> OverTime);

public record CollaborationStatsTotals(
    int Contributors,
    int ApprovedLights,
    int PendingContributions,
    double ApprovedIntegrationSeconds);
