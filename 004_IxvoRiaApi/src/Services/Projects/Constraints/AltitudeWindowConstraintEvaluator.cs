/*
 * Decides whether a target is high enough, and stays high enough for long enough, at a telescope's
 * observing site, based on a JSON configuration. Validate checks the configuration, and Evaluate
 * runs that check again before it reads any values. If the site is missing or not plausible, the
 * verdict is Unknown. When a rise or set offset is nonzero, the window search is handed to
 * OffsetObservingWindow with AltitudeSolver callbacks. Otherwise it uses AltitudeSolver's
 * continuous time above the threshold and FindNextQualifyingRise. Every outcome goes through
 * Result with a verdict, JSON facts, a summary, next transition times and an issue code.
 */
using System.Text.Json;
using System.Globalization;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Constraints;

public sealed class AltitudeWindowConstraintEvaluator(TimeProvider timeProvider) : IProjectConstraintEvaluator
{
    public const string TypeId = "AltitudeWindow";

    /// <summary>
    /// The altitude field's schema bounds are 0 to 90, but Validate rejects 90 itself, as the field
    /// description states.
    /// </summary>
    public ProjectConstraintDescriptor Descriptor { get; } = new(
        TypeId,
        "Altitude window",
        "Requires the target to be high enough for a continuous observing window.",
        true,
        new SequenceConfigSchema([
            new("version", "Int", true, 1, 1,
                Description: "Configuration version. Version 1 is supported."),
            new("minimumAltitudeDegrees", "Double", true, 0, 90,
                Description: "Minimum target altitude in degrees; 90 itself is not allowed."),
            new("minimumContinuousMinutes", "Int", true, 0, 720,
                Description: "How long the capture window must remain available."),
            new("riseOffsetMinutes", "Int", false, -OffsetObservingWindow.MaximumOffsetMinutes, OffsetObservingWindow.MaximumOffsetMinutes,
                Description: "Minutes after the rising altitude crossing to start; negative means before. Default 0."),
            new("setOffsetMinutes", "Int", false, -OffsetObservingWindow.MaximumOffsetMinutes, OffsetObservingWindow.MaximumOffsetMinutes,
                Description: "Minutes after the falling altitude crossing to stop; negative means before. Default 0.")
        ]).ToJson());

    public ProjectConstraintDesignResult Validate(JsonElement? config)
    {
        // Errors are collected so that every bad field is reported in one result; only a
        // non-object config returns early.
        var errors = new List<ProjectConstraintDesignIssue>();
        if (config is not { ValueKind: JsonValueKind.Object } root)
        {
            return ProjectConstraintDesignResult.Error("ConstraintConfigInvalid", "AltitudeWindow configuration must be a JSON object.", "config");
        }

        // A missing version, a non-integer version, or any value other than 1 each produce the
        // same error.
        if (!ProjectConstraintJson.TryGetInt32(root, "version", out var version) || version != 1)
        {
            errors.Add(new("ConstraintVersionUnsupported", "AltitudeWindow configuration must declare version 1.", "config.version"));
        }
        // Accepts finite values in the half-open range [0, 90): 89.9 passes, while 90 or NaN
        // fails.
        if (!ProjectConstraintJson.TryGetFiniteDouble(root, "minimumAltitudeDegrees", out var angle) || angle is < 0 or >= 90)
        {
            errors.Add(new("MinimumAltitudeOutOfRange", "Minimum altitude must be at least 0 and less than 90 degrees.", "config.minimumAltitudeDegrees"));
        }
        if (!ProjectConstraintJson.TryGetInt32(root, "minimumContinuousMinutes", out var minimum) || minimum is < 0 or > 720)
        {
            errors.Add(new("MinimumContinuousMinutesOutOfRange", "Minimum continuous time must be between 0 and 720 minutes.", "config.minimumContinuousMinutes"));
        }
        // Each optional offset is judged by OffsetObservingWindow.IsValidOffset, and any failure
        // is reported against that property's own path.
        foreach (var property in new[] { "riseOffsetMinutes", "setOffsetMinutes" })
        {
            if (!OffsetObservingWindow.IsValidOffset(root, property))
            {
                errors.Add(new("ConstraintConfigInvalid", "Offset must be a whole number between -720 and 720 minutes.", "config." + property));
            }
        }

        return errors.Count == 0
            ? ProjectConstraintDesignResult.Ok
            : new ProjectConstraintDesignResult(errors);
    }

    public ProjectConstraintEvaluationResult Evaluate(ProjectConstraintEvaluationContext context, JsonElement? config)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Running validation first guarantees that the GetProperty and Get calls below cannot
        // throw; only the first error's message and code appear in the Unknown result.
        var design = Validate(config);
        if (design.Errors.Count > 0)
        {
            var issue = design.Errors[0];
            return Result(ProjectConstraintVerdict.Unknown, ProjectConstraintJson.EmptyFacts, issue.Message, default, default, issue.Code);
        }

        // Non-null here, because a null or non-object config already failed validation.
        var rootElement = config!.Value;
        // Version is hard-coded to 1 because validation accepts no other value.
        var parsed = new Config(
            1,
            rootElement.GetProperty("minimumAltitudeDegrees").GetDouble(),
            rootElement.GetProperty("minimumContinuousMinutes").GetInt32());

        // Captured once, so every altitude, window and fact below refers to the same instant.
        var now = timeProvider.GetUtcNow().ToUniversalTime();
        var site = context.Site;
        if (site is null || !site.IsPlausible)
        {
            // These facts hold telescope identity but no altitude, since nothing can be computed
            // without a site.
            var inputs = JsonSerializer.SerializeToElement(new
            {
                version = 1,
                context.TelescopeId,
                context.TelescopeName,
                timelineAware = false,
                calculatedAt = now
            }, SequenceValueTypeRegistry.JsonOptions);
            return Result(ProjectConstraintVerdict.Unknown, inputs, $"Set the observing-site latitude and longitude for '{context.TelescopeName}' before this altitude constraint can be evaluated.", default, default, "ObservingSiteMissing");
        }

        var currentAltitude = AltitudeSolver.AltitudeDegrees(context.Target, site, now);
        var riseOffsetMinutes = OffsetObservingWindow.ReadOffset(rootElement, "riseOffsetMinutes");
        var setOffsetMinutes = OffsetObservingWindow.ReadOffset(rootElement, "setOffsetMinutes");
        // When both offsets are zero, the plain crossing-based path further down is used instead.
        if (riseOffsetMinutes != 0 || setOffsetMinutes != 0)
        {
            // The callbacks supply an above-threshold test, the next rising crossing and the next
            // falling crossing, all at the configured minimum altitude.
            var windows = OffsetObservingWindow.Find(
                now, riseOffsetMinutes, setOffsetMinutes,
                at => AltitudeSolver.AltitudeDegrees(context.Target, site, at) >= parsed.MinimumAltitudeDegrees,
                at => AltitudeSolver.NextTimeAbove(context.Target, site, parsed.MinimumAltitudeDegrees, at),
                at => AltitudeSolver.NextTimeBelow(context.Target, site, parsed.MinimumAltitudeDegrees, at));
            var minimumDuration = TimeSpan.FromMinutes(parsed.MinimumContinuousMinutes);
            // A window is current when it has started (or has no start) and has not yet ended (or
            // has no end).
            var currentWindow = windows.FirstOrDefault(w =>
                (w.Start is null || w.Start <= now) && (w.End is null || now < w.End));
            // Only the time left from now counts. With a 60-minute minimum and End at now+45
            // minutes, the constraint is not satisfied; an open-ended window always qualifies.
            var satisfied = currentWindow is not null && (currentWindow.End is null || currentWindow.End.Value - now >= minimumDuration);
            // The next window must start within 24 hours and be long enough overall, or have no
            // end.
            var nextWindow = windows.FirstOrDefault(w =>
                w.Start > now && w.Start <= now.AddHours(24) && (w.End is null || w.End.Value - w.Start.Value >= minimumDuration));
            var inputs = JsonSerializer.SerializeToElement(new
            {
                version = 1,
                calculatedAt = now,
                currentAltitudeDegrees = currentAltitude,
                parsed.MinimumAltitudeDegrees,
                parsed.MinimumContinuousMinutes,
                riseOffsetMinutes,
                setOffsetMinutes,
                currentWindowMinutes = currentWindow?.End is { } end ? (end - now).TotalMinutes : (double?)null
            }, SequenceValueTypeRegistry.JsonOptions);
            var summary = !satisfied
                ? $"{context.TargetName} has no qualifying altitude window now." + (nextWindow is not null ? $" The next begins at {nextWindow.Start:O}." : " No qualifying window in the next 24 hours.")
                : $"{context.TargetName} is inside its configured altitude window" + (currentWindow!.End is not null ? $" until {currentWindow.End:O}." : ".");
            // The issue code is AltitudeNeverSatisfied whenever no next window exists, even if a
            // too-short window is current; otherwise a current window means TooShort, and no
            // current window means BelowMinimum.
            return Result(satisfied ? ProjectConstraintVerdict.Satisfied : ProjectConstraintVerdict.Unsatisfied, inputs, summary,
                satisfied ? now : nextWindow?.Start,
                satisfied ? currentWindow?.End : default,
                satisfied ? null : nextWindow is null ? "AltitudeNeverSatisfied" : currentWindow is not null ? "AltitudeWindowTooShort" : "AltitudeBelowMinimum");
        }
        // Elsewhere in this method, a null result is treated as an unbounded stay above the
        // threshold.
        var continuous = AltitudeSolver.ContinuousTimeAbove(context.Target, site, parsed.MinimumAltitudeDegrees, now);
        // There is an end time only when the target is above the threshold now and the stay is
        // bounded.
        var currentEnd = currentAltitude >= parsed.MinimumAltitudeDegrees && continuous is not null ? now + continuous.Value : default(DateTimeOffset?);
        var requiredDuration = TimeSpan.FromMinutes(parsed.MinimumContinuousMinutes);
        var satisfiedNow = currentAltitude >= parsed.MinimumAltitudeDegrees;
        // With a 120-minute requirement and 90 continuous minutes, the target is high enough but
        // the window does not qualify.
        var currentWindowQualifies = satisfiedNow && (continuous is null || continuous.Value >= requiredDuration);
        // The search starts one second after the current window ends, so a too-short current
        // window is skipped; if there is no current window, it starts at now.
        var nextQualifyingStart = currentWindowQualifies ? now : FindNextQualifyingRise(
            context.Target, site, parsed.MinimumAltitudeDegrees, requiredDuration,
            currentEnd is null ? now : currentEnd.Value.AddSeconds(1), now + AltitudeSolver.SearchWindow);
        // A qualifying current window reports its end as the next unsatisfied time; otherwise
        // nothing is reported.
        var nextEnd = currentWindowQualifies ? currentEnd : default;
        var factsObject = JsonSerializer.SerializeToElement(new
        {
            version = 1,
            calculatedAt = now,
            currentAltitudeDegrees = currentAltitude,
            parsed.MinimumAltitudeDegrees,
            parsed.MinimumContinuousMinutes,
            currentWindowMinutes = continuous?.TotalMinutes,
            site = new { site.LatitudeDeg, site.LongitudeDeg }
        }, SequenceValueTypeRegistry.JsonOptions);

        if (currentWindowQualifies)
        {
            // currentEnd is null only when continuous is null, so the dereference in the other
            // branch is reached only with a value.
            var extent = currentEnd is null ? "throughout the next 24 hours" : $"for another {continuous!.Value.TotalMinutes.ToString("0", CultureInfo.InvariantCulture)} minutes";
            return Result(ProjectConstraintVerdict.Satisfied, factsObject,
                $"{context.TargetName} is {FormatDegrees(currentAltitude)} high and remains above {FormatDegrees(parsed.MinimumAltitudeDegrees)} {extent}.",
                nextQualifyingStart,
                nextEnd,
                default);
        }

        // Reaching past this block means the target is above the threshold now but the window is
        // too short.
        if (!satisfiedNow)
        {
            var notice = nextQualifyingStart is null
                ? " It has no qualifying altitude window in the next 24 hours."
                : $" It next has a long enough window near {nextQualifyingStart.Value:O}.";
            return Result(ProjectConstraintVerdict.Unsatisfied, factsObject,
                $"{context.TargetName} is {FormatDegrees(currentAltitude)} high; this Project needs {FormatDegrees(parsed.MinimumAltitudeDegrees)}.{notice}",
                nextQualifyingStart,
                default,
                nextQualifyingStart is null ? "AltitudeNeverSatisfied" : "AltitudeBelowMinimum");
        }

        // Clamps a missing or negative duration to zero before it is formatted.
        var currentMinutes = Math.Max(0, continuous?.TotalMinutes ?? 0);
        var nextInformation = nextQualifyingStart is null
            ? " There is no qualifying window in the next 24 hours."
            : $" The next qualifying window begins near {nextQualifyingStart.Value:O}.";
        return Result(ProjectConstraintVerdict.Unsatisfied, factsObject,
            $"{context.TargetName} is high enough now, but it sets in {currentMinutes.ToString("0", CultureInfo.InvariantCulture)} minutes; this Project " +
            $"requires {parsed.MinimumContinuousMinutes} continuous minutes.{nextInformation}",
            nextQualifyingStart,
            default,
            "AltitudeWindowTooShort");
    }

    /// <summary>
    /// Walks rise/set pairs from the given start and returns the first rise whose window is long
    /// enough or never ends. It returns null if no rise occurs by searchEnd. For example, with 60
    /// minutes required: rise 21:00, set 21:40 is too short, so the cursor moves to 21:40:01; rise
    /// 23:00, set 01:00 returns 23:00.
    /// </summary>
    private static DateTimeOffset? FindNextQualifyingRise(
        ObjectCoordinates target,
        SiteLocation site,
        double minimumAltitudeDegrees,
        TimeSpan required,
        DateTimeOffset from,
        DateTimeOffset searchEnd)
    {
        var cursor = from;
        while (cursor <= searchEnd)
        {
            var rise = AltitudeSolver.NextTimeAbove(target, site, minimumAltitudeDegrees, cursor);
            if (rise is null || rise > searchEnd)
            {
                return null;
            }

            // The set search begins at the rise itself, so each pair describes one continuous
            // window.
            var set = AltitudeSolver.NextTimeBelow(target, site, minimumAltitudeDegrees, rise.Value);
            if (set is null || set.Value - rise.Value >= required)
            {
                return rise;
            }

            // Stepping one second past the set keeps the same short window from being found again.
            cursor = set.Value.AddSeconds(1);
        }
        return null;
    }

    /// <summary>
    /// One decimal in invariant culture, so 35.26 becomes "35.3°".
    /// </summary>
    private static string FormatDegrees(double value) => value.ToString("0.0", CultureInfo.InvariantCulture) + "°";

    /// <summary>
    /// The first result argument is always passed as default; the rest come straight from the
    /// callers.
    /// </summary>
    private static ProjectConstraintEvaluationResult Result(
        ProjectConstraintVerdict verdict,
        JsonElement inputs,
        string summary,
        DateTimeOffset? nextSatisfiedAt,
        DateTimeOffset? nextUnsatisfiedAt,
        string? issueCode) =>
        new(default, TypeId, verdict, inputs, summary, nextSatisfiedAt, nextUnsatisfiedAt, issueCode);

    /// <summary>
    /// Version is carried for completeness and is always 1.
    /// </summary>
    private sealed record Config(int Version, double MinimumAltitudeDegrees, int MinimumContinuousMinutes);
}
