/*
 * Describes one frame in a collaboration application: the requirement it answers, its channel, and
 * its photo's metadata.
 */
namespace IxvoRia.Api.DTOs;

public record CollaborationApplicationFrameDto(
    Guid RequirementId,
    string FrameType,
    string ChannelCode,
    string ChannelName,
    Guid? PhotoId,
    string FileName,
    PhotoMetadataResponse Metadata,
    bool HasThumbnail);
