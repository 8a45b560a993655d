/*
 * Computes jittered exponential retry delays for project telescope assignments and keeps their
 * failure state in the database. RecordRuntimeFailureAsync loads an assignment, counts the failure
 * and stores the message, then either schedules the next retry with DelayFor or, once the count
 * reaches PauseAfterFailures, pauses it with no retry time. ResetOnSuccessAsync clears all four
 * failure fields in one update, and ClearForRetryAsync reuses it for operator retries.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Projects;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

/// <summary>Jittered, bounded and persisted project retry backoff.</summary>
public sealed class ProjectRetryPolicy(
    IxvoRiaDbContext db,
    TimeProvider timeProvider,
    IProjectRandomSource random)
{
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaximumDelay = TimeSpan.FromMinutes(30);
    public const double JitterFraction = 0.20;
    public const int PauseAfterFailures = 3;

    /// <summary>
    /// The delay doubles per failure from 30s and is capped at 30min before jitter. For example, 1
    /// failure with unit 0 gives 30 × 0.8 = 24s, and 7 failures give 30 × 64 = 1920s, which is
    /// capped to 1800s and then jittered into 1440–1800s.
    /// </summary>
    public TimeSpan DelayFor(int consecutiveFailures)
    {
        if (consecutiveFailures < 1) throw new ArgumentOutOfRangeException(nameof(consecutiveFailures));
        var exponent = Math.Min(consecutiveFailures - 1, 30);
        var uncapped = InitialDelay.TotalSeconds * Math.Pow(2, exponent);
        var centre = Math.Min(uncapped, MaximumDelay.TotalSeconds);
        // Clamping the random value keeps the deviation within ±JitterFraction, so the factor
        // stays between 0.8 and 1.2.
        var unit = Math.Clamp(random.NextUnit(), 0.0, 1.0);
        var deviation = ((unit * 2.0) - 1.0) * JitterFraction;
        var jittered = centre * (1 + deviation);
        // The final clamp keeps results between 24s (0.8 × InitialDelay) and MaximumDelay, so
        // upward jitter never passes 30min.
        return TimeSpan.FromSeconds(Math.Clamp(jittered, InitialDelay.TotalSeconds * 0.8, MaximumDelay.TotalSeconds));
    }

    public async Task<ProjectFailureBackoff> RecordRuntimeFailureAsync(Guid assignmentId, string message, CancellationToken ct = default)
    {
        var assignment = await db.ProjectTelescopeAssignments.SingleOrDefaultAsync(x => x.Id == assignmentId, ct)
            ?? throw new KeyNotFoundException($"Project assignment '{assignmentId}' was not found.");
        var now = timeProvider.GetUtcNow();
        assignment.ConsecutiveFailures++;
        // A null or whitespace message becomes a default text, and any message is cut to 4000
        // characters.
        assignment.LastFailure = Trim(message, 4000);
        if (assignment.ConsecutiveFailures >= PauseAfterFailures)
        {
            // ??= keeps the time of the first pause when more failures arrive while paused.
            assignment.FailurePausedAt ??= now;
            // A paused assignment has no retry time until it is reset.
            assignment.RetryNotBefore = null;
        }
        else assignment.RetryNotBefore = now + DelayFor(assignment.ConsecutiveFailures);
        await db.SaveChangesAsync(ct);
        return new(assignment.Id, assignment.ConsecutiveFailures, assignment.RetryNotBefore, assignment.FailurePausedAt, assignment.LastFailure);
    }

    /// <summary>
    /// ExecuteUpdateAsync sends one UPDATE without loading or tracking the row, and an unknown id
    /// simply updates nothing.
    /// </summary>
    public async Task ResetOnSuccessAsync(Guid assignmentId, CancellationToken ct = default)
        => await db.ProjectTelescopeAssignments
            .Where(x => x.Id == assignmentId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.ConsecutiveFailures, 0)
                .SetProperty(x => x.RetryNotBefore, (DateTimeOffset?)null)
                .SetProperty(x => x.FailurePausedAt, (DateTimeOffset?)null)
                .SetProperty(x => x.LastFailure, (string?)null), ct);

    /// <summary>Clears a failure pause because an operator explicitly retried.</summary>
    public Task ClearForRetryAsync(Guid assignmentId, CancellationToken ct = default) => ResetOnSuccessAsync(assignmentId, ct);

    private static string Trim(string value, int length)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "Project execution failed." : value.Trim();
        return text[..Math.Min(text.Length, length)];
    }
}
