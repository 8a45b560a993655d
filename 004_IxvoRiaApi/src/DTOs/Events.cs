using System;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Broadcast payloads for real-time SignalR events. Each DTO is the contract
/// between the persistence path (which already knows which row it saved/deleted)
/// and the JS client, which would otherwise have to refetch the whole session
/// to learn what changed.
/// </summary>
public record PhotoDeletedEvent(
    Guid PhotoId,
    Guid PhotoBucketId,
    Guid SessionId,
    bool BucketDeleted,
    bool SessionDeleted);

/// <summary>
/// Sent when a whole group of photos is removed. SessionDeleted tells the client the group was the
/// last one in its session, so the session view should be dropped too.
/// </summary>
public record PhotoBucketDeletedEvent(
    Guid BucketId,
    Guid SessionId,
    bool SessionDeleted);

/// <summary>
/// Carries no fields, so the client only learns that some group's details changed and must refetch
/// them.
/// </summary>
public record BucketMetadataChangedEvent;

/// <summary>
/// Emitted on stack status transitions.
/// </summary>
public record StackProcessingUpdatedEvent(Guid StackId, string Status);

/// <summary>
/// Emitted per output line of a stack build so the frontend can show the log
/// as the script runs, instead of blocking until process exit.
/// </summary>
public record StackProcessingLogEvent(Guid StackId, string Line, int Seq);

/// <summary>
/// Emitted whenever the stage of a stack processing changes, so the lane bar
/// can show stage text instantly.
/// </summary>
public record StackProcessingStageEvent(Guid StackId, string Stage);

/// <summary>
/// Sent after a stack is removed, so the client drops it from view without reloading.
/// </summary>
public record StackDeletedEvent(Guid StackId);

/// <summary>
/// Emitted whenever a photo processing row is upserted (scheduled, queued,
/// running, completed, error); the frontend decides what can be ignored.
/// </summary>
public record PhotoProcessingUpdatedEvent(
    Guid ProcessingId,
    string Status,
    Guid? ProcessedPhotoId,
    string? Error = null);
