namespace IxvoRia.Api.Services.Procedures;

using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

/// <summary>
/// Measures the polar alignment a goto procedure is about to lean on, and decides whether to go on.
/// <para>
/// A good check that is still inside the telescope's interval is not measured again. Otherwise the
/// mount is sent home and measured (<see cref="IMountOps.MeasurePolarAlignmentAsync"/>), up to ten
/// times, and the lowest total error of the run is kept. The check stops as soon as a reading is
/// within the tolerance; when none is, the step fails and asks for the mount's polar alignment to be
/// adjusted before Ready is pressed again.
/// </para>
/// </summary>
public static class PolarAlignmentCheck
{
    /// <summary>
    /// How many measurements are taken at most; the lowest total error among them decides the check.
    /// </summary>
    internal const int Readings = 10;

    public static async Task RunAsync(TelescopeProcedureStepContext step, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Both the telescope and the store come from the run's context; a run without either
        // cannot decide anything, so it fails rather than skips.
        if (step.TelescopeId is not { } telescopeId || step.Services.PolarAlignment is not { } store)
            throw new InvalidOperationException("The polar alignment check has no telescope to read its settings from, so it did not run.");

        var clock = step.Services.Clock;
        var state = await store.ReadAsync(telescopeId, ct)
            ?? throw new InvalidOperationException("The telescope this run was started for no longer exists, so its polar alignment was not checked.");
        // Taken after the read, so the age is measured against the state actually loaded.
        var now = clock.GetUtcNow();

        if (state.IsCurrent(now))
        {
            step.Log.LogInformation(
                "Polar alignment of telescope {TelescopeId} not measured: checked {CheckedAt:u} at {Error:F2}′, good until {DueAt:u}",
                telescopeId, state.CheckedAt, state.ErrorArcminutes, state.DueAt);
            await step.ReportAsync(StillGood(state, now), ct);
            return;
        }

        var mount = await step.Devices.GetAsync<IMountOps>();
        var progress = new ProgressLine(status => step.ReportAsync(status, ct));
        var readings = new List<PolarAlignmentMeasurement>(Readings);
        PolarAlignmentMeasurement? lowest = null;
        string? notTaken = null;

        while (readings.Count < Readings)
        {
            var reading = readings.Count + 1;
            // The first reading is reported without a prefix; later ones say which of the ten they
            // are.
            var again = reading == 1 ? "" : $"reading {reading} of {Readings}: ";
            PolarAlignmentMeasurement measurement;
            try
            {
                await step.ReportAsync(again + "sending the mount home", ct);
                await mount.GoHomeAsync(ct);
                await step.ReportAsync(again + "measuring", ct);
                // Only the first reading may fail the check: the filter below lets an exception
                // through only while lowest is still null, and cancellation always goes through.
                measurement = await mount.MeasurePolarAlignmentAsync(progress, ct);
            }
            catch (Exception e) when ((lowest is not null) && e is not OperationCanceledException)
            {
                // A reading that fails after the first one does not fail the check: it is decided by
                // the readings already taken.
                step.Log.LogWarning(e, "Polar alignment of telescope {TelescopeId}: reading {Reading} of {Readings} could not be taken; the check is decided by the readings before it",
                    telescopeId, reading, Readings);
                // Kept so the out-of-tolerance message can say why the run stopped early.
                notTaken = e.Message;
                break;
            }

            readings.Add(measurement);
            if (lowest is null || measurement.TotalErrorArcminutes < lowest.TotalErrorArcminutes)
                lowest = measurement;

            // Judged on the lowest so far, not on this reading, so a worse later reading cannot
            // undo an earlier pass.
            var within = lowest.TotalErrorArcminutes <= state.ToleranceArcminutes;
            // Recorded as each reading lands rather than once the run is decided: a run that gives
            // up midway must still stamp the measurement it took, so the plan can show that the
            // procedure is waiting on the mount.
            await store.RecordAsync(telescopeId, lowest.TotalErrorArcminutes, within, clock.GetUtcNow(), CancellationToken.None);
            step.Log.LogInformation(
                "Polar alignment of telescope {TelescopeId}, reading {Reading} of {Readings}: total {Error:F2}′, allowed {Tolerance:F2}′ — {Verdict}",
                telescopeId, reading, Readings, measurement.TotalErrorArcminutes, state.ToleranceArcminutes,
                within ? "within tolerance" : "out of tolerance");
            if (within) break;
            // No "measuring again" line after the tenth reading, since the loop ends there.
            if (readings.Count < Readings)
                await step.ReportAsync($"reading {reading} of {Readings} was {Arcminutes(measurement.TotalErrorArcminutes)}, " +
                                       $"over the {Arcminutes(state.ToleranceArcminutes)} allowed — measuring again", ct);
        }

        // The loop runs at least once, and a first reading that fails throws out of the method, so
        // lowest is set here.
        if (lowest!.TotalErrorArcminutes > state.ToleranceArcminutes)
            throw new InvalidOperationException(OutOfTolerance(lowest, readings, state, notTaken));

        await step.ReportAsync(Within(lowest, readings, state), ct);
    }

    internal static string Within(PolarAlignmentMeasurement lowest, IReadOnlyList<PolarAlignmentMeasurement> readings, PolarAlignmentCheckState state) =>
        $"{Arcminutes(lowest.TotalErrorArcminutes)} total error, within the {Arcminutes(state.ToleranceArcminutes)} allowed" +
        (readings.Count == 1 ? "" : $" — the lowest of {readings.Count} readings ({Listed(readings)})");

    internal static string StillGood(PolarAlignmentCheckState state, DateTimeOffset now) =>
        $"not measured — checked {Ago(now - state.CheckedAt!.Value)} ago" +
        $"{(state.ErrorArcminutes is { } error ? $" at {Arcminutes(error)}" : "")}" +
        $", and a check is good for {state.IntervalHours} h";

    internal static string OutOfTolerance(
        PolarAlignmentMeasurement? lowest, IReadOnlyList<PolarAlignmentMeasurement> readings, PolarAlignmentCheckState state,
        string? notTaken = null)
    {
        // The axis breakdown is shown only when the driver gave both azimuth and altitude.
        var axes = lowest?.AzimuthErrorArcminutes is { } azimuth && lowest.AltitudeErrorArcminutes is { } altitude
            ? $" (azimuth {Arcminutes(azimuth)}, altitude {Arcminutes(altitude)})"
            : "";
        var summary = readings.Count == 1 ? "the total error is" : $"the lowest of {readings.Count} readings is";
        var taken = readings.Count == 1 ? "" : $" The readings were {Listed(readings)}.";
        // The failed reading is the one after those kept, e.g. 3 readings taken means reading 4 of
        // 10 was not taken.
        var aborted = notTaken is null ? "" : $" Reading {readings.Count + 1} of {Readings} could not be taken: {Sentence(notTaken)}";
        return $"The mount needs polar alignment: {summary} {Arcminutes(lowest!.TotalErrorArcminutes)}{axes} " +
               $"and this telescope allows {Arcminutes(state.ToleranceArcminutes)}.{taken}{aborted} " +
               "Adjust the mount's polar " + "alignment, then press Ready again.";
    }

    private static string Listed(IReadOnlyList<PolarAlignmentMeasurement> readings) =>
        string.Join(", ", readings.Select(reading => Arcminutes(reading.TotalErrorArcminutes)));

    private static string Sentence(string text)
    {
        text = text.Trim();
        // Adds a full stop only when the message lacks ending punctuation, e.g. "timeout" becomes
        // "timeout." and "Lost link!" stays as it is.
        return text.Length == 0 || text[^1] is '.' or '!' or '?' ? text : text + ".";
    }

    /// <summary>
    /// Invariant culture with at most two decimals and a true minus sign, e.g. -1.5 becomes −1.5′
    /// and 2.004 becomes 2′.
    /// </summary>
    internal static string Arcminutes(double value) =>
        $"{(value < 0 ? "−" : "")}{Math.Abs(value).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}′";

    /// <summary>
    /// Whole units, rounded down: 95 minutes reads "1 h 35 min", 120 minutes reads "2 h".
    /// </summary>
    private static string Ago(TimeSpan age) =>
        age < TimeSpan.FromMinutes(1) ? "less than a minute"
        : age < TimeSpan.FromHours(1) ? $"{(int)age.TotalMinutes} min"
        : age.Minutes == 0 ? $"{(int)age.TotalHours} h"
        : $"{(int)age.TotalHours} h {age.Minutes} min";

    /// <summary>
    /// The driver's status lines, handed on as the run's own; a report that fails is ignored.
    /// </summary>
    private sealed class ProgressLine(Func<string, Task> report) : IProgress<string>
    {
        /// <summary>
        /// Fire and forget, because IProgress.Report is synchronous; Post catches its own failures,
        /// so a failed status line never stops a measurement.
        /// </summary>
        public void Report(string value) => _ = Post(value);

        private async Task Post(string value)
        {
            try { await report(value); } catch { }
        }
    }
}
