/*
 * Summary counts of a collaboration's contributors and approved frames, shown publicly.
 */
namespace IxvoRia.Api.DTOs;

public record PublicCollaborationStatsDto(
    int ContributorCount,
    int ApprovedFrames,
    double ApprovedIntegrationSeconds);
