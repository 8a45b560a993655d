/*
 * Immutable value record holding an assignment id, a consecutive failure count, two optional
 * timestamps and an optional message.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

public sealed record ProjectFailureBackoff(
    Guid AssignmentId,
    int ConsecutiveFailures,
    DateTimeOffset? RetryNotBefore,
    DateTimeOffset? FailurePausedAt,
    string? Message);
