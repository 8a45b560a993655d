/*
 * Decides whether the Sun is low enough for capture under a project's darkness setting. Validate
 * checks the JSON config: version 1, a named requirement and two optional offsets. Evaluate runs
 * Validate first, so a bad config gives an Unknown verdict rather than a confident one. With a
 * plausible site, Evaluate reads the current time from the injected TimeProvider and the Sun's
 * altitude. It then either compares that altitude with the requirement's threshold directly or,
 * when an offset is set, builds shifted windows and looks for the one containing now. Each outcome
 * carries JSON facts, a readable summary, the next satisfied and unsatisfied times, and an issue
 * code.
 */
using System.Text.Json;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Sequencing;
using static IxvoRia.Api.Services.Projects.Constraints.OffsetObservingWindow;

namespace IxvoRia.Api.Services.Projects.Constraints;

/// <summary>
/// The Project CONSTRAINT TYPE <c>Darkness</c>: capture is allowed only while the Sun is at or
/// below the chosen twilight threshold, optionally offset from sunset/sunrise. It powers two
/// things — the <c>Project.Requirement</c> compatibility knob (surfaced read-only as an implicit
/// constraint) and an author-added constraint — so "is it dark enough?" has exactly one
/// implementation.
/// </summary>
public sealed class DarknessConstraintEvaluator(TimeProvider timeProvider) : IProjectConstraintEvaluator
{
    /// <summary>Deterministic id of the implicit constraint synthesised from
    /// <c>Project.Requirement</c>, so a persisted run result that names it stays meaningful
    /// across evaluations and process restarts.</summary>
    public static readonly Guid ImplicitConstraintId =
        new("7d1a0d2e-5f4b-4c1e-9c8a-2b6e3f0a1d11");

    /// <summary>
    /// Written into the descriptor, the implicit definition and every result built here, tying them
    /// back to this evaluator.
    /// </summary>
    public const string TypeId = "Darkness";
    /// <summary>
    /// Shared by the schema field and TryReadRequirement, so the documented key and the parsed key
    /// are the same string.
    /// </summary>
    public const string RequirementProperty = "requirement";

    /// <summary>
    /// The version field has Min and Max both set to 1, matching the check in Validate. The offset
    /// bounds come from MaximumOffsetMinutes in the statically imported window helper.
    /// </summary>
    public ProjectConstraintDescriptor Descriptor { get; } = new(
        TypeId,
        "Sky darkness",
        "Allows capture only between the chosen evening and morning twilight boundaries.",
        RequiresObservingSite: true,
        ConfigSchemaJson: new SequenceConfigSchema(
        [
            new SequenceFieldSchema(
                "version",
                "Int",
                Required: true,
                Min: 1,
                Max: 1,
                Description: "Configuration version. Version 1 is supported."),
            new SequenceFieldSchema(
                RequirementProperty,
                "String",
                Required: true,
                Description: "AstronomicalTwilight, NauticalTwilight, CivilTwilight or Sunset."),
            new SequenceFieldSchema(
                "sunsetOffsetMinutes",
                "Int",
                Required: false,
                Min: -MaximumOffsetMinutes,
                Max: MaximumOffsetMinutes,
                Description: "Minutes after sunset to start; negative means before. Default 0."),
            new SequenceFieldSchema(
                "sunriseOffsetMinutes",
                "Int",
                Required: false,
                Min: -MaximumOffsetMinutes,
                Max: MaximumOffsetMinutes,
                Description: "Minutes after sunrise to stop; negative means before. Default 0."),
        ]).ToJson());

    /// <summary>The implicit constraint that reports <c>Project.Requirement</c> (with its sun
    /// offsets) in the design view without the author having to duplicate either field. Its id
    /// is <see cref="ImplicitConstraintId"/>.</summary>
    public static ProjectConstraintDefinition ImplicitDefinition(
        ProjectDarknessRequirement requirement,
        int sunsetOffsetMinutes = 0,
        int sunriseOffsetMinutes = 0) =>
        new(
            Id: ImplicitConstraintId,
            TypeId: TypeId,
            ConfigJson: JsonSerializer.Serialize(new
            {
                version = 1,
                requirement = requirement.ToString(),
                sunsetOffsetMinutes,
                sunriseOffsetMinutes,
            }),
            IsEnabled: true,
            SortOrder: int.MinValue);

    /// <summary>
    /// Collects every problem instead of stopping at the first, so the design view can mark each
    /// bad field. Only a non-object config returns early, because no field can be read from it. A
    /// config with version 2 and an unrecognised requirement name yields two issues, on
    /// config.version and on config.requirement.
    /// </summary>
    public ProjectConstraintDesignResult Validate(JsonElement? config)
    {
        // Covers both a null config and any JSON value that is not an object, such as an array or
        // a string.
        if (config is not { ValueKind: JsonValueKind.Object } root)
        {
            return ProjectConstraintDesignResult.Error(
                "ConstraintConfigInvalid",
                "Darkness configuration must be a JSON object.",
                field: "config");
        }

        var issues = new List<ProjectConstraintDesignIssue>();
        // A missing version, an unreadable one and any value other than 1 all produce the same
        // issue.
        if (!ProjectConstraintJson.TryGetInt32(root, "version", out var version) || version != 1)
        {
            issues.Add(new ProjectConstraintDesignIssue(
                "ConstraintVersionUnsupported",
                "Darkness configuration must declare version 1.",
                Field: "config.version"));
        }
        // Only success matters here; Evaluate reads the parsed value again after validation
        // passes.
        if (!TryReadRequirement(root, out _))
        {
            issues.Add(new ProjectConstraintDesignIssue(
                "DarknessRequirementInvalid",
                "Choose a supported sky darkness requirement.",
                Field: "config.requirement"));
        }
        // Both offsets are checked the same way through the imported IsValidOffset, and each bad
        // one gets its own issue naming that field.
        foreach (var field in new[] { "sunsetOffsetMinutes", "sunriseOffsetMinutes" })
        {
            if (!IsValidOffset(root, field))
            {
                issues.Add(new ProjectConstraintDesignIssue(
                    "ConstraintConfigInvalid",
                    "Offset must be a whole number between -720 and 720 minutes.",
                    Field: "config." + field));
            }
        }

        // The shared Ok instance is returned when nothing was flagged.
        return issues.Count == 0
            ? ProjectConstraintDesignResult.Ok
            : new ProjectConstraintDesignResult(issues);
    }

    /// <summary>
    /// One pure rule, no persistence: no site → unknown (with the exact code the plan bridge maps
    /// to a blocked-schedule reason); outside the window → unsatisfied with the moment the
    /// opportunity next appears; inside → satisfied and valid until the sky brightens again.
    /// </summary>
    public ProjectConstraintEvaluationResult Evaluate(
        ProjectConstraintEvaluationContext context,
        JsonElement? config)
    {
        // Context is mandatory; a null config is allowed because Validate turns it into an Unknown
        // result.
        ArgumentNullException.ThrowIfNull(context);

        // A config the design view would have rejected — e.g. written by an older client, or with
        // an unknown requirement name — must read as unknown, never as a confident "dark enough"
        // for the plan.
        var validation = Validate(config);
        if (validation.Errors.Count != 0)
        {
            // Only the first issue is surfaced, in check order: version, then requirement, then
            // offsets.
            var problem = validation.Errors[0];
            return Result(
                ProjectConstraintVerdict.Unknown,
                ProjectConstraintJson.EmptyFacts,
                problem.Message,
                nextSatisfiedAt: null,
                nextUnsatisfiedAt: null,
                issueCode: problem.Code);
        }

        // This cannot fail here, because validation passed; that also guarantees config is
        // non-null.
        TryReadRequirement(config!.Value, out var requirement);
        // This is the highest Sun altitude, in degrees, that still counts as dark for the chosen
        // requirement. Every test below has the form altitude <= threshold.
        var threshold = requirement.MaximumSunAltitudeDegrees();
        // Normalised to UTC so the times serialised into facts and formatted with O in summaries
        // carry a zero offset.
        var now = timeProvider.GetUtcNow().ToUniversalTime();

        // A missing site and one that is not plausible are treated alike: no altitude is computed
        // and the verdict stays Unknown.
        if (context.Site is not { IsPlausible: true } site)
        {
            var facts = JsonSerializer.SerializeToElement(new
            {
                version = 1,
                requirement = requirement.ToString(),
                telescopeId = context.TelescopeId,
                telescopeName = context.TelescopeName,
                sunPositionAvailable = false,
                at = now,
            }, SequenceValueTypeRegistry.JsonOptions);
            return Result(
                ProjectConstraintVerdict.Unknown,
                facts,
                $"Set the observing-site latitude and longitude for '{context.TelescopeName}' " +
                    "before sky darkness can be evaluated.",
                nextSatisfiedAt: null,
                nextUnsatisfiedAt: null,
                issueCode: "ObservingSiteMissing");
        }

        // Computed up front because both of the remaining branches report the current altitude in
        // their facts.
        var sunAltitudeDegrees = SunAltitudeSolver.AltitudeDegrees(site, now);
        var sunsetOffset = ReadOffset(config!.Value, "sunsetOffsetMinutes");
        var sunriseOffset = ReadOffset(config.Value, "sunriseOffsetMinutes");
        // With both offsets at zero, the window edges are exactly the threshold crossings, so the
        // direct comparison further down is used. Any non-zero offset needs the shifted windows
        // from Find.
        if (sunsetOffset != 0 || sunriseOffset != 0)
        {
            // Find gets three callbacks over the same site and threshold: whether a moment is
            // dark, and the next opening and the next closing crossing after a moment.
            var windows = Find(
                now,
                sunsetOffset,
                sunriseOffset,
                inside: at => SunAltitudeSolver.AltitudeDegrees(site, at) <= threshold,
                nextOpening: at => SunAltitudeSolver.NextTimeBelow(site, threshold, at),
                nextClosing: at => SunAltitudeSolver.NextTimeAbove(site, threshold, at));
            // Half-open test: a null Start or End counts as unbounded on that side, and a window
            // whose End equals now is already over.
            var active = windows.FirstOrDefault(window =>
                (window.Start is not { } start || start <= now) &&
                (window.End is not { } end || now < end));
            // Only a window opening within 24 hours of now counts as upcoming. A later one leaves
            // upcoming null, and the result then reports that no window exists.
            var upcoming = windows.FirstOrDefault(window =>
                window.Start is { } start && start > now && start <= now.AddHours(24));
            // windowStart is now rather than the active window's own start, so it marks when
            // capture may begin from this evaluation.
            var facts = JsonSerializer.SerializeToElement(new
            {
                version = 1,
                at = now,
                requirement = requirement.ToString(),
                sunAltitudeDegrees,
                maximumSunAltitudeDegrees = threshold,
                sunsetOffsetMinutes = sunsetOffset,
                sunriseOffsetMinutes = sunriseOffset,
                windowStart = active is null ? upcoming?.Start : now,
                windowEnd = active?.End,
            }, SequenceValueTypeRegistry.JsonOptions);
            var summary = active is null
                ? "Outside the configured twilight window." +
                    (upcoming is null
                        ? " No window in the next 24 hours."
                        : $" Capture may start at {upcoming.Start:O}.")
                : $"Inside the configured window for {requirement.DisplayName()}" +
                    (active.End is not null ? $" until {active.End:O}." : ".");
            // Satisfied reports now as the next satisfied time and the active window's end as the
            // next unsatisfied time. Unsatisfied reports the upcoming start, with SkyNeverDark
            // when no window falls within 24 hours and SkyTooBright otherwise.
            return Result(
                active is null ? ProjectConstraintVerdict.Unsatisfied : ProjectConstraintVerdict.Satisfied,
                facts,
                summary,
                nextSatisfiedAt: active is null ? upcoming?.Start : now,
                nextUnsatisfiedAt: active?.End,
                issueCode: active is null ? (upcoming is null ? "SkyNeverDark" : "SkyTooBright") : null);
        }

        // Without offsets the rule is a single comparison: against a threshold of -12, an altitude
        // of -14 is satisfied and an altitude of -10 is not.
        var isSatisfied = sunAltitudeDegrees <= threshold;
        // Only the crossing that would change the current verdict is looked up; the other time is
        // either now or null.
        var nextSatisfiedAt = isSatisfied ? now : SunAltitudeSolver.NextTimeBelow(site, threshold, now);
        var nextUnsatisfiedAt = isSatisfied
            ? SunAltitudeSolver.NextTimeAbove(site, threshold, now)
            : null;

        // Unlike the offset branch, these facts echo both next times and the site coordinates.
        var facts2 = JsonSerializer.SerializeToElement(new
        {
            version = 1,
            at = now,
            requirement = requirement.ToString(),
            sunAltitudeDegrees,
            maximumSunAltitudeDegrees = threshold,
            nextSatisfiedAt,
            nextUnsatisfiedAt,
            // Echoed so a consumer reporting "why this was deferred" never has to chase the
            // observing site itself.
            site = new { latitudeDeg = site.LatitudeDeg, longitudeDeg = site.LongitudeDeg },
        }, SequenceValueTypeRegistry.JsonOptions);

        var requirementName = requirement.DisplayName();
        if (isSatisfied)
        {
            // A null crossing means no brightening was found, which the summary reports as dark
            // throughout the next 24 hours.
            var until = nextUnsatisfiedAt is null
                ? "throughout the next 24 hours"
                : $"until {nextUnsatisfiedAt.Value:O}";
            return Result(
                ProjectConstraintVerdict.Satisfied,
                facts2,
                $"The Sun is {FormatDegrees(sunAltitudeDegrees)} below the horizon; the sky stays dark " +
                    $"enough (between {requirementName}) {until}.",
                now,
                nextUnsatisfiedAt,
                issueCode: null);
        }

        // A null time means no darkening was found; the summary says so and the issue code becomes
        // SkyNeverDark instead of SkyTooBright.
        var when = nextSatisfiedAt is null
            ? " It does not get dark enough in the next 24 hours."
            : $" It is next dark enough at {nextSatisfiedAt.Value:O}.";
        // FormatDegrees drops the sign, so the words above and below carry it. For example, an
        // altitude of 5.27 gives "The Sun is 5.3° above the horizon".
        return Result(
            ProjectConstraintVerdict.Unsatisfied,
            facts2,
            $"The Sun is {FormatDegrees(-sunAltitudeDegrees)} " +
                $"{(sunAltitudeDegrees >= 0 ? "above" : "below")} the horizon; this Project captures only " +
                $"between {requirementName} (Sun below {FormatDegrees(-threshold)}).{when}",
            nextSatisfiedAt,
            null,
            issueCode: nextSatisfiedAt is null ? "SkyNeverDark" : "SkyTooBright");
    }

    /// <summary>
    /// Sets the out value to a default member first, so callers get a defined value even when
    /// parsing fails. Parsing is case-sensitive, and Enum.IsDefined rejects numeric strings that
    /// Enum.TryParse accepts but that name no member.
    /// </summary>
    private static bool TryReadRequirement(JsonElement root, out ProjectDarknessRequirement requirement)
    {
        requirement = ProjectDarknessRequirement.AstronomicalTwilight;
        return root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(RequirementProperty, out var value) &&
            value.ValueKind == JsonValueKind.String &&
            Enum.TryParse(value.GetString(), ignoreCase: false, out requirement) &&
            Enum.IsDefined(requirement);
    }

    /// <summary>
    /// Formats only the magnitude, to one decimal place and in the invariant culture; for example,
    /// -8.27 becomes 8.3°.
    /// </summary>
    private static string FormatDegrees(double value) =>
        Math.Abs(value).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "°";

    /// <summary>
    /// Every result from this evaluator is built here, with ConstraintId left null and TypeId set
    /// to this class's constant.
    /// </summary>
    private static ProjectConstraintEvaluationResult Result(
        ProjectConstraintVerdict verdict,
        JsonElement facts,
        string summary,
        DateTimeOffset? nextSatisfiedAt,
        DateTimeOffset? nextUnsatisfiedAt,
        string? issueCode) =>
        new(
            ConstraintId: null,
            TypeId: TypeId,
            Verdict: verdict,
            Facts: facts,
            Summary: summary,
            NextSatisfiedAt: nextSatisfiedAt,
            NextUnsatisfiedAt: nextUnsatisfiedAt,
            IssueCode: issueCode);
}
