using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Input shape for one application-requirement slot. The frame type is what
/// the host wants (Light/Dark/Flat/etc); the picked channel IDs are the
/// channels the host has chosen to provide for that slot.
/// </summary>
public record ApplicationRequirementInputDto(
    string FrameType,
    List<Guid> ChannelIds
);

/// <summary>
/// One application-requirement slot (frame type) with its optional channel.
/// </summary>
public record ApplicationSlotDto(
    Guid RequirementId,
    string FrameType,
    Guid? ChannelId,
    string? ChannelCode,
    string? ChannelName,
    int DisplayOrder
);

/// <summary>
/// Every field after HostDisplayName is optional. The trailing four default to null, so callers
/// written before access mode, requirements and contributor flags existed still bind. Null there
/// means the value was not given, which is distinct from false or empty.
/// </summary>
public record CreateCollaborationRequest(
    string ProjectName,
    string? HostDisplayName,
    Guid? SessionId,
    Guid? SpaceObjectId,
    Guid? TelescopeId,
    double? TargetRaDegrees,
    double? TargetDecDegrees,
    string? RadiusPreset,
    double? InterestRadiusDegrees,
    string? AccessMode = null,
    List<ApplicationRequirementInputDto>? ApplicationRequirements = null,
    bool? AllowWebContributors = null,
    bool? AllowIntegratedContributors = null
);
