/*
 * Describes a collaborator's application in two shapes: a summary that counts frames and a detail
 * that carries the frame list itself. Only the summary holds ReviewedAt and ReturnToken.
 */
namespace IxvoRia.Api.DTOs;

public record CollaborationApplicationSummaryDto(
    Guid CollaboratorId,
    string DisplayName,
    string TelescopeName,
    string Status,
    DateTimeOffset? SubmittedAt,
    DateTimeOffset? ReviewedAt,
    string? DeclineReason,
    int FrameCount,
    string? ReturnToken);

public record CollaborationApplicationDetailDto(
    Guid CollaboratorId,
    string DisplayName,
    string TelescopeName,
    string Status,
    DateTimeOffset? SubmittedAt,
    string? DeclineReason,
    List<CollaborationApplicationFrameDto> Frames);
