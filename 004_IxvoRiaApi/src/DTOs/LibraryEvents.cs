/*
 * Immutable record payloads for space-object and session changes, each keyed by the affected Guid;
 * records compare by value, so two events with equal fields count as equal.
 */
namespace IxvoRia.Api.DTOs;

public record SpaceObjectCreatedEvent(
    Guid Id,
    string Name,
    string CommonName,
    string Description,
    DateTimeOffset CreatedAt,
    int TotalSessions,
    int TotalPhotos);

public record SpaceObjectDeletedEvent(
    Guid Id);

/// <summary>
/// Both ids are nullable, but the matching name strings are not, so a session can carry a name
/// without a linked id.
/// </summary>
public record SessionCreatedEvent(
    Guid SessionId,
    Guid? SpaceObjectId,
    string SpaceObjectName,
    Guid? TelescopeId,
    string TelescopeName,
    DateTimeOffset StartedAt);

public record SessionUpdatedEvent(
    Guid SessionId,
    string Status,
    DateTimeOffset? CompletedAt);

public record SessionDeletedEvent(
    Guid SessionId);

public record SessionTelescopeResolvedEvent(
    Guid SessionId,
    Guid? TelescopeId,
    string TelescopeName);
