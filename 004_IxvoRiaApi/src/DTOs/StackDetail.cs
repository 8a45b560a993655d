namespace IxvoRia.Api.DTOs;

/// <summary>
/// Full detail for a stack, including its light entries, bias assignments,
/// processing state and per-filter statistics.
/// </summary>
public record StackDetail(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    List<StackLightEntryDetail> LightEntries,
    List<BiasAssignmentDetail> BiasAssignments,
    string ProcessingStatus,
    DateTimeOffset? ProcessingStartedAt,
    DateTimeOffset? ProcessingCompletedAt,
    string? ProcessingError,
    string? ProcessingStage,
    string? RegistrationWarning,
    bool HasResult,
    List<FilterStackStats> FilterStats,
    string EdgeCropping,
    Guid? CollaborationProjectId = null,
    List<StackContributorDto>? Contributors = null);

/// <summary>
/// Per-filter statistics for a stack. RegisteredFrames counts frames that passed registration,
/// separate from InputFrames, and IntegrationTimeSeconds is the total exposure time for that
/// filter, in seconds.
/// </summary>
public record FilterStackStats(
    string Filter,
    int InputFrames,
    int RegisteredFrames,
    double IntegrationTimeSeconds);
