namespace IxvoRia.Api.Services.Procedures;

using IxvoRia.Api.DTOs.Procedures;
using IxvoRia.Api.Models;

/// <summary>
/// A telescope's polar alignment settings and its last measurement: the tolerance allowed, how long
/// a good check stands before it is measured again, when it last passed, when it was last measured,
/// and the error that was found.
/// </summary>
public sealed record PolarAlignmentCheckState(
    double ToleranceArcminutes, int IntervalHours, DateTimeOffset? CheckedAt, DateTimeOffset? MeasuredAt, double? ErrorArcminutes)
{
    /// <summary>
    /// The due time is withheld when the last measurement failed or the interval is zero: a zero
    /// interval makes every check fall due at once, so a due time would say nothing.
    /// </summary>
    public TelescopePolarAlignmentDto ToDto() => new(
        ToleranceArcminutes, IntervalHours, CheckedAt, MeasuredAt, ErrorArcminutes,
        LastMeasurementFailed || IntervalHours == 0 ? null : DueAt);

    /// <summary>
    /// Copies the five polar alignment columns straight from the row; no defaults are filled in, so
    /// a telescope never measured reads with both timestamps null.
    /// </summary>
    public static PolarAlignmentCheckState Of(Telescope telescope) => new(
        telescope.PolarAlignmentToleranceArcminutes, telescope.PolarAlignmentCheckIntervalHours,
        telescope.PolarAlignmentCheckedAt, telescope.PolarAlignmentMeasuredAt, telescope.PolarAlignmentErrorArcminutes);

    /// <summary>The last measurement did not meet the tolerance, so there is no good alignment.</summary>
    public bool LastMeasurementFailed => MeasuredAt is not null && (CheckedAt is null || CheckedAt < MeasuredAt.Value);

    /// <summary>
    /// When the last good alignment stops being good, so the plan can show when to bring the mount
    /// back. Null when there never was one: there is nothing to fall due.
    /// </summary>
    public DateTimeOffset? DueAt => CheckedAt?.AddHours(IntervalHours);

    /// <summary>The last good alignment is still inside the interval, at <paramref name="now"/>.</summary>
    public bool IsCurrent(DateTimeOffset now) =>
        CheckedAt is { } checkedAt && !LastMeasurementFailed && now - checkedAt < TimeSpan.FromHours(IntervalHours);

    /// <summary>
    /// The last measurement was out of tolerance and was taken at or after <paramref name="runCreatedAt"/>.
    /// </summary>
    public bool FoundOutOfToleranceSince(DateTimeOffset runCreatedAt) =>
        LastMeasurementFailed && MeasuredAt >= runCreatedAt;
}

/// <summary>
/// Reads a telescope's polar alignment settings and records the measurements taken of it.
/// </summary>
public interface IPolarAlignmentCheckStore
{
    /// <summary>The telescope's polar alignment settings and last measurement, or <c>null</c> when it no longer exists.</summary>
    Task<PolarAlignmentCheckState?> ReadAsync(Guid telescopeId, CancellationToken ct = default);

    /// <summary>
    /// Records a measurement the procedure has finished — whether or not its own check passed: a
    /// failure is stamped too, so the plan can show a procedure waiting on the mount and a report
    /// can show what was found. When it passed, the clock the plan shows runs from this moment.
    /// </summary>
    /// <param name="measuredAt">When the measurement was taken.</param>
    Task RecordAsync(Guid telescopeId, double errorArcminutes, bool passed, DateTimeOffset measuredAt, CancellationToken ct = default);
}
