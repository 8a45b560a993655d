using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// The common part of the actions that wait — until a time, until a target clears the
/// horizon. The bit they do differently is <see cref="ComputeDeadline"/>; this is the poll, once.
/// </summary>
/// <remarks>
/// Two properties a long wait needs:
/// <list type="bullet">
///   <item><description>It survives a restart. A resumed attempt uses the deadline the first run
///   computed and gave to the engine as a checkpoint, instead of computing a new one.</description></item>
///   <item><description>It reads the clock every time it polls, not once.</description></item>
/// </list>
/// </remarks>
public abstract class WaitActionBase : ISequenceAction
{
    /// <summary>The longest a wait sleeps before it looks at the clock again.</summary>
    internal static readonly TimeSpan PollSlice = TimeSpan.FromSeconds(5);

    /// <summary>How often a long wait says it is still there, in plain words.</summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMinutes(1);

    public abstract SequenceActionDescriptor Descriptor { get; }

    /// <summary>When the wait should end: the instant itself, in UTC.</summary>
    protected abstract DateTimeOffset ComputeDeadline(SequenceActionContext ctx, DateTimeOffset now);

    /// <summary>
    /// The clock is a seam, so the tests can move it instead of standing next to it.
    /// </summary>
    protected WaitActionBase(Func<DateTimeOffset>? now = null)
    {
        Now = now ?? (() => DateTimeOffset.UtcNow);
    }

    protected Func<DateTimeOffset> Now { get; }

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Only a resumed attempt with a readable checkpoint skips the computation, so a restart
        // keeps the first run's end time instead of, say, recomputing "tomorrow at 22:30" after
        // the wait has already passed midnight.
        var deadline = ReadDeadline(ctx);
        if (deadline is null)
        {
            deadline = ComputeDeadline(ctx, Now());
            // The checkpoint is written before the first sleep, so a restart at any point during
            // the wait finds the deadline the first run chose.
            await ctx.SetCheckpointAsync(new Checkpoint(deadline.Value), ct);
        }

        await SleepUntilAsync(ctx, deadline.Value, ct);
        return SequenceActionResult.Done;
    }

    /// <summary>
    /// The wait's whole life: look at the time, and if it has not come yet, sleep — in slices
    /// short enough that cancellation is not an afterthought and long enough that a nine-hour
    /// wait is a few thousand wake-ups, not a pole being leaned on.
    /// </summary>
    private async Task SleepUntilAsync(SequenceActionContext ctx, DateTimeOffset deadlineUtc, CancellationToken ct)
    {
        // MinValue makes the first pass report at once, so even a wait of a few seconds says what
        // it is waiting for.
        var nextReport = DateTimeOffset.MinValue;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var now = Now();
            var remaining = deadlineUtc - now;
            // A deadline already in the past, such as a checkpoint read back after a long outage,
            // ends the wait on the first pass without sleeping.
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            if (now >= nextReport)
            {
                await ctx.ReportProgressAsync(
                    $"Waiting until {deadlineUtc.UtcDateTime:HH:mm} UTC ({Describe(remaining)} left)", ct);
                nextReport = now + ProgressInterval;
            }

            // The last slice is cut to what remains, so the wait ends on the deadline rather than
            // up to five seconds after it.
            await Task.Delay(remaining < PollSlice ? remaining : PollSlice, ct);
        }
    }

    private static DateTimeOffset? ReadDeadline(SequenceActionContext ctx)
    {
        if (!ctx.IsResumedAttempt || string.IsNullOrWhiteSpace(ctx.CheckpointJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Checkpoint>(ctx.CheckpointJson, SequenceValueTypeRegistry.JsonOptions)?.DeadlineUtc;
        }
        catch (JsonException)
        {
            // A checkpoint this code did not write is not a reason to wait forever, and it is
            // not a reason to wait "now" either. Recompute it.
            return null;
        }
    }

    /// <summary>
    /// Hours and minutes above an hour, whole minutes above a minute, otherwise seconds with a
    /// floor of 1, so 90 minutes reads "1h 30m", 119 seconds reads "1m", and 0.4 seconds reads
    /// "1s", never "0s".
    /// </summary>
    private static string Describe(TimeSpan remaining)
    {
        if (remaining.TotalHours >= 1)
        {
            return $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
        }

        if (remaining.TotalMinutes >= 1)
        {
            return $"{(int)remaining.TotalMinutes}m";
        }

        return $"{Math.Max(1, (int)remaining.TotalSeconds)}s";
    }

    /// <summary>
    /// The next occurrence of a local time of day, as an absolute instant — today if it has
    /// not gone yet, otherwise the same time tomorrow.
    /// </summary>
    protected static DateTimeOffset? NextOccurrenceUtc(DateTimeOffset nowUtc, string? clockTime)
    {
        if (!LoopAction.TryParseClockTime(clockTime, out var timeOfDay))
        {
            return null;
        }

        // The time of day is taken in the server's local zone; the offset used is today's, so on a
        // day the clocks change the instant can be an hour off.
        var localNow = nowUtc.ToLocalTime();
        var occurrence = new DateTimeOffset(localNow.Date + timeOfDay, localNow.Offset);
        // Equal counts as gone: asked exactly at 22:30 for 22:30, the wait is for tomorrow, not
        // zero.
        if (occurrence <= localNow)
        {
            occurrence = occurrence.AddDays(1);
        }

        return occurrence.ToUniversalTime();
    }

    /// <summary>The ports this action offers for a given configuration; by default, the ones
    /// <see cref="Descriptor"/> lists.</summary>
    public virtual IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string? configJson)
    {
        // Configuration is ignored by default; subclasses that put a dialog value into a port's
        // default override this.
        return Descriptor.Parameters;
    }

    /// <summary>The configuration this action wrote, or null if it could not be read.</summary>
    protected static T? ReadConfig<T>(string? configJson) where T : class
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(configJson, SequenceValueTypeRegistry.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public sealed record Checkpoint(DateTimeOffset DeadlineUtc);
}
