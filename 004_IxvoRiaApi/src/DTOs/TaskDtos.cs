namespace IxvoRia.Api.DTOs;

using IxvoRia.Api.Models;
using IxvoRia.Api.Services;

/// <summary>DTO representing a background task (for API responses and SignalR).</summary>
public record TaskDto(
    Guid Id,
    string Type,
    WorkTaskStatus Status,
    string Title,
    int? ProgressCurrent,
    int? ProgressTotal,
    string? ProgressMessage,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? ResultJson,
    string? CorrelationId,
    bool CanCancel);

/// <summary>Mapping helpers to and from task entities.</summary>
public static class TaskDtoMapper
{
    /// <summary>Converts a <see cref="WorkTask"/> entity to a <see cref="TaskDto"/> with cancellability determined by the task kind.</summary>
    public static TaskDto ToDto(this WorkTask t) => new(
        t.Id,
        t.Type,
        t.Status,
        t.Title,
        t.ProgressCurrent,
        t.ProgressTotal,
        t.ProgressMessage,
        t.ErrorMessage,
        t.CreatedAt,
        t.StartedAt,
        t.CompletedAt,
        t.ResultJson,
        t.CorrelationId,
        TaskCancellation.CanCancel(t.Status, t.Type));
}

/// <summary>Event broadcast when a new task is created.</summary>
public record TaskCreatedEvent(TaskDto Task);

/// <summary>Event broadcast when a task is updated.</summary>
public record TaskUpdatedEvent(TaskDto Task);

/// <summary>Event broadcast when a task is deleted.</summary>
public record TaskDeletedEvent(Guid Id);
