/*
 * Gathers one collaborator's contribution figures in one record: light counts split by approval,
 * calibration frames, approved integration seconds, last contribution time and status strings.
 */
namespace IxvoRia.Api.DTOs;

public record CollaboratorStatsDto(
    Guid CollaboratorId,
    string DisplayName,
    string Kind,
    bool IsActive,
    int ApprovedLights,
    int PendingLights,
    int CalibrationFrames,
    double ApprovedIntegrationSeconds,
    DateTimeOffset? LastContributedAt,
    string? ContributorType,
    string SubmissionStatus,
    string ApplicationStatus);
