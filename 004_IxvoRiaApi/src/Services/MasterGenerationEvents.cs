using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services;

/// <summary>Log line from the master-generation background service → SSE subscribers.</summary>
public record MasterGenerationLogEvent(Guid BucketId, string Line);

/// <summary>
/// Sentinel for SSE subscribers — master generation finished.
/// Master is null on failure.
/// </summary>
public record MasterGenerationCompletedEvent(Guid BucketId, bool Success, string? Error, MasterInfo? Master);
