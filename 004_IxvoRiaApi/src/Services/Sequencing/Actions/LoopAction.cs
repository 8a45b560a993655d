using System.Globalization;
using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Control Flow — <c>Loop</c>: runs the items on its Body branch repeatedly.
/// </summary>
/// <remarks>
/// <para>
/// Three loops, one descriptor. <see cref="RepeatN"/> runs its <c>Body</c> a fixed number of times and
/// publishes the counter on the <see cref="IterationParameter"/> OUT. <see cref="While"/> runs it while
/// the condition input stays <see langword="true"/>. <see cref="UntilTime"/> runs it until a local clock
/// time comes round.
/// </para>
/// </remarks>
public sealed class LoopAction : ISequenceAction
{
    /// <summary>The stable persisted action-type identifier.</summary>
    public const string ActionTypeId = "Loop";

    /// <summary>The number of times <see cref="RepeatN"/> runs its body.</summary>
    public const string CountParameter = "Count";

    /// <summary>The boolean a <see cref="While"/> loop keeps evaluating.</summary>
    public const string ConditionParameter = "Condition";

    /// <summary>The zero-based iteration counter, published on the OUT.</summary>
    public const string IterationParameter = "Iteration";

    /// <summary>Repeat a fixed number of times.</summary>
    public const string RepeatN = "RepeatN";

    /// <summary>Repeat while the condition input stays true.</summary>
    public const string While = "While";

    /// <summary>Repeat until a local clock time comes round.</summary>
    public const string UntilTime = "UntilTime";

    /// <summary>The clock time a <see cref="UntilTime"/> loop stops at.</summary>
    public const string UntilTimeParameter = "UntilTime";

    /// <summary>
    /// Injected so every comparison against the deadline and every fresh deadline resolution read
    /// one clock; ShouldRunBody and NextOccurrenceUtc both call it.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>Initializes a <see cref="LoopAction"/> that reads the system clock.</summary>
    public LoopAction() : this(static () => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>
    /// Initializes a <see cref="LoopAction"/> with an explicit clock, for deterministic tests.
    /// </summary>
    public LoopAction(Func<DateTimeOffset> now)
    {
        // The palette descriptor is built for a RepeatN loop with nothing configured, so only
        // Count is required until ResolveParameters sees a config.
        Descriptor = new SequenceActionDescriptor(
            ActionTypeId,
            "Control Flow",
            "Loop",
            "repeat",
            "Runs the items on its Body branch over and over. Wire the last item of the body back to the loop's "
            + "Continue port; the Done branch runs once the loop finishes.",
            ParametersFor(RepeatN, configuredCount: null, configuredUntilTime: null),
            OutPorts: ["Body", "Done"],
            ConfigSchemaJson: new SequenceConfigSchema(
            [
                new SequenceFieldSchema(
                    Name: "kind",
                    Type: "String",
                    Required: true,
                    AllowedValues: Kinds,
                    Description: "What ends the loop: a count, a condition, or a clock time."),
                new SequenceFieldSchema(
                    Name: "count",
                    Type: "Int",
                    Required: false,
                    Min: 0,
                    Description: "How many times to repeat (RepeatN). The Count input overrides it."),
                new SequenceFieldSchema(
                    Name: "untilTime",
                    Type: "String",
                    Required: false,
                    Description: "Local clock time to stop at, as HH:mm (UntilTime). The Until Time input overrides it."),
            ]).ToJson());
        _now = now;
    }

    /// <inheritdoc />
    public SequenceActionDescriptor Descriptor { get; }

    /// <summary>
    /// The loops this version of IxvoRia can run, by the <c>kind</c> the config schema carries.
    /// </summary>
    /// <remarks>
    /// A sequence persists a plain string rather than this enum, and an install can hold a sequence a
    /// <i>newer</i> IxvoRia wrote — so validation reports an unknown kind while listing these.
    /// </remarks>
    public static readonly IReadOnlyList<string> Kinds =
    [
        RepeatN,
        While,
        UntilTime,
    ];

    /// <inheritdoc />
    public IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string? configJson)
    {
        // Unreadable or empty config yields null here, which NormalizeKind turns into RepeatN
        // rather than failing.
        Config? config = ReadConfig(configJson);
        return ParametersFor(NormalizeKind(config?.Kind), config?.Count, config?.UntilTime);
    }

    /// <inheritdoc />
    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        if (!ctx.TryGetConfig(out Config? config, out string configError))
        {
            return Task.FromResult(ActionValidationResult.Error("invalid-config", configError));
        }

        // A blank kind is accepted and later treated as RepeatN; only a non-blank kind that
        // matches none of Kinds, ignoring case and surrounding spaces, is rejected.
        string? kind = config?.Kind;
        if (!string.IsNullOrWhiteSpace(kind)
            && !Kinds.Contains(NormalizeKind(kind), StringComparer.Ordinal))
        {
            return Task.FromResult(ActionValidationResult.Error(
                "unknown-loop-kind",
                $"'{kind}' is not a kind of loop this version of IxvoRia knows. "
                    + $"Choose one of: {string.Join(", ", Kinds)}."));
        }

        string resolvedKind = NormalizeKind(kind);

        // Only the configured count is checked; a negative Count input at run time makes the loop
        // go straight to Done, since iteration 0 is not below it.
        if (resolvedKind == RepeatN
            && config?.Count is { } count && count < 0)
        {
            return Task.FromResult(ActionValidationResult.Error(
                "negative-loop-count",
                "A loop cannot repeat a negative number of times. Use 0 to skip the body entirely."));
        }

        // A blank until-time passes validation because the Until Time input may supply it at run
        // time.
        if (resolvedKind == UntilTime
            && !string.IsNullOrWhiteSpace(config?.UntilTime)
            && !TryParseClockTime(config.UntilTime, out TimeSpan parsed))
        {
            return Task.FromResult(ActionValidationResult.Error(
                "bad-until-time",
                $"'{config.UntilTime}' is not a time of day. Enter it as HH:mm, for example 05:30."));
        }

        return Task.FromResult(ActionValidationResult.Ok);
    }

    /// <inheritdoc />
    public Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        Config? config = ReadConfig(ctx.ConfigJson);
        string kind = NormalizeKind(config?.Kind);
        string counterKey = CounterKey(ctx.ItemId);

        LoopState? state = ReadState(ctx, counterKey);
        // The counter only advances on re-entry through Continue; any other entry restarts at 0
        // even if stale state exists, e.g. state 4 via Continue gives 5, via the normal entry
        // gives 0.
        int iteration = ctx.EnteredPort == "Continue" && state is not null
            ? state.Iteration + 1
            : 0;
        // A wired Until Time input wins over the configured value, mirroring how Count is
        // resolved.
        string? untilTime = ctx.TryGetInput(UntilTimeParameter, out SequenceValue suppliedTime)
            ? suppliedTime.AsString()
            : config?.UntilTime;

        // The deadline is sticky: once the clock time has been resolved to a moment, every re-entry of the
        // Continue port compares against that same moment. Resolving "05:30" afresh each time would make a
        // loop that ran past it look as though tomorrow's 05:30 already arrived.
        DateTimeOffset? deadline = kind == UntilTime
            ? (ctx.EnteredPort == "Continue" ? state?.DeadlineUtc : null) ?? NextOccurrenceUtc(_now(), untilTime)
            : null;

        Dictionary<string, SequenceValue> outputs = new(StringComparer.Ordinal)
        {
            [IterationParameter] = SequenceValue.FromInt(iteration),
        };

        // Before deciding, the Iteration OUT already carries the value for this pass, so the body
        // sees 0 on its first run.
        if (ShouldRunBody(ctx, kind, config, iteration, deadline))
        {
            // The deadline is saved with the counter so re-entries reuse it instead of resolving
            // the clock time again.
            ctx.SetHiddenState(counterKey, new LoopState(iteration, deadline));
            return Task.FromResult(new SequenceActionResult(outputs, "Body"));
        }

        // Clearing the state on Done means the next entry to this loop starts from 0 with a
        // freshly resolved deadline.
        ctx.SetHiddenState(counterKey, null);
        return Task.FromResult(new SequenceActionResult(outputs, "Done"));
    }

    /// <summary>
    /// The hidden-state key a loop keeps its counter under — the item's id, because two loops in one
    /// sequence must not share a counter.
    /// </summary>
    public static string CounterKey(Guid itemId) => $"__loop:{itemId}";

    /// <summary>
    /// With no parseable until-time the deadline is null and an UntilTime loop goes straight to
    /// Done. Any kind that is not While or UntilTime, including an unknown one, is treated as a
    /// count loop.
    /// </summary>
    private bool ShouldRunBody(
        SequenceActionContext ctx,
        string kind,
        Config? config,
        int iteration,
        DateTimeOffset? deadline) => kind switch
        {
            While => ctx.RequireInput(ConditionParameter).AsBool(),
            UntilTime => deadline is { } moment && _now() < moment,
            _ => iteration < ResolveCount(ctx, config),
        };

    /// <summary>
    /// Returns long so a large supplied input is compared without truncation; with neither input
    /// nor configured count the limit is 0 and the body never runs.
    /// </summary>
    private static long ResolveCount(SequenceActionContext ctx, Config? config)
        => ctx.TryGetInput(CountParameter, out SequenceValue supplied)
            ? supplied.AsInt()
            : config?.Count ?? 0;

    private static LoopState? ReadState(SequenceActionContext ctx, string key)
    {
        if (!ctx.TryGetHiddenState(key, out JsonElement element))
        {
            return null;
        }

        try
        {
            // State written by ExecuteAsync is read back with the same options, so the record
            // shape must stay compatible across runs.
            return element.Deserialize<LoopState>(SequenceValueTypeRegistry.JsonOptions);
        }
        catch (JsonException)
        {
            // A failed counter read must not stop the loop — losing the count is recoverable, a run that
            // will not start is not.
            return null;
        }
    }

    private static IReadOnlyList<SequenceParameterDescriptor> ParametersFor(
        string kind,
        int? configuredCount,
        string? configuredUntilTime)
        =>
        [
            new SequenceParameterDescriptor(
                Name: CountParameter,
                Direction: ParameterDirection.In,
                Type: "Int",
                Required: kind == RepeatN,
                DefaultValueJson: configuredCount?.ToString(CultureInfo.InvariantCulture),
                Description: "How many times to repeat. Overrides the count in the settings."),
            new SequenceParameterDescriptor(
                Name: ConditionParameter,
                Direction: ParameterDirection.In,
                Type: "Bool",
                Required: kind == While,
                Description: "While this stays true the loop keeps going."),
            new SequenceParameterDescriptor(
                Name: UntilTimeParameter,
                Direction: ParameterDirection.In,
                Type: "String",
                Required: kind == UntilTime,
                DefaultValueJson: string.IsNullOrWhiteSpace(configuredUntilTime)
                    ? null
                    : JsonSerializer.Serialize(configuredUntilTime),
                Description: "Local clock time to stop at, as HH:mm. Overrides the settings."),
            new SequenceParameterDescriptor(
                Name: IterationParameter,
                Direction: ParameterDirection.Out,
                Type: "Int",
                Description: "The iteration about to run, counting from 0."),
        ];

    /// <summary>
    /// Known kinds are returned in their canonical casing, e.g. " while " becomes While; unknown
    /// text is only trimmed so validation can echo it.
    /// </summary>
    private static string NormalizeKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return RepeatN;
        }

        return Kinds.FirstOrDefault(k => string.Equals(k, kind.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? kind.Trim();
    }

    /// <summary>
    /// Resolves the next local occurrence of <paramref name="clockTime"/>, as a UTC instant.
    /// </summary>
    /// <remarks>
    /// A clock time with no date around it means <i>the next time the clock reads this</i>. If that
    /// reading has already passed today, the deadline is tomorrow's — which is what a user asking to loop
    /// "until 05:30" at 22:00 means, and also the only reading that guarantees the loop terminates.
    /// </remarks>
    private static DateTimeOffset? NextOccurrenceUtc(DateTimeOffset nowUtc, string? clockTime)
    {
        if (!TryParseClockTime(clockTime, out TimeSpan time))
        {
            return null;
        }

        // The time of day is read on the server's local clock, so the deadline depends on that
        // machine's time zone.
        DateTimeOffset now = nowUtc.ToLocalTime();
        DateTimeOffset todays = new(now.Date + time, now.Offset);
        // A time equal to now counts as passed, e.g. at 22:00 "05:30" resolves to tomorrow 05:30,
        // and at exactly 05:30 also to tomorrow.
        DateTimeOffset occurrence = todays > now ? todays : todays.AddDays(1);
        return occurrence.ToUniversalTime();
    }

    /// <summary>
    /// Parses <c>HH:mm</c> (or <c>HH:mm:ss</c>) — a time of day, 00:00 to 23:59:59, local clock.
    /// </summary>
    internal static bool TryParseClockTime(string? text, out TimeSpan time)
    {
        // time is reset so callers never see a partial value when the parse fails.
        time = default;
        return !string.IsNullOrWhiteSpace(text)
            && TimeSpan.TryParseExact(
                text.Trim(),
                ["hh\\:mm", "h\\:mm", "hh\\:mm\\:ss"],
                CultureInfo.InvariantCulture,
                out time)
            && time >= TimeSpan.Zero
            && time < TimeSpan.FromDays(1);
    }

    private static Config? ReadConfig(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Config>(configJson, SequenceValueTypeRegistry.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The persisted configuration for one Loop action.</summary>
    public sealed record Config(string? Kind, int? Count, string? UntilTime);

    /// <summary>The persisted progress of one loop.</summary>
    private sealed record LoopState(int Iteration, DateTimeOffset? DeadlineUtc);
}
