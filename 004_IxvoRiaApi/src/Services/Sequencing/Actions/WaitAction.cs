using System.Globalization;
using System.Text.Json.Serialization;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Pauses the flow for a fixed number of seconds — one of the runtime's
/// ordinary actions rather than an engine concept, so it shows up in the
/// catalogue, takes its place on the canvas, and can be given an input port.
/// Waits until a time of day or until a target is high enough are separate
/// items.
/// </summary>
/// <remarks>
/// <para>
/// It is a <see cref="WaitActionBase"/> so the pause itself has exactly
/// one implementation.
/// </para>
/// <para>
/// With a <c>Duration</c> input the length is resolved per evaluated node
/// (<see cref="ComputeDeadline"/>), so <c>{ "DurationSeconds": 2 }</c> in a
/// node's settings is a working 2-second wait.
/// </para>
/// </remarks>
public sealed class WaitAction : WaitActionBase
{
    public const string ActionTypeId = "Wait";
    public const string DurationSecondsParameter = "DurationSeconds";

    public WaitAction() : this(null) { }

    public WaitAction(Func<DateTimeOffset> now) : base(now) { }

    public override SequenceActionDescriptor Descriptor { get; } = new(
        TypeId: ActionTypeId,
        Category: "Control Flow",
        DisplayName: "Wait: For a Duration",
        IconHint: "hourglass",
        Description: "Pauses the sequence for a fixed length of time.",
        Parameters: new[] { DurationPort(null) },
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        ConfigSchemaJson: new SequenceConfigSchema(
        [
            new SequenceFieldSchema(
                Name: "durationSeconds",
                Type: "Int",
                Required: true,
                Min: 0,
                Description: "How long to wait, in seconds. The Duration input overrides it.")
        ]).ToJson());

    /// <summary>
    /// The input port advertises the settings value as its default, so the
    /// placed item shows the seconds it waits on rather than an empty box.
    /// </summary>
    public override IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string configJson) =>
        new[] { DurationPort(ReadConfig<Config>(configJson)?.DurationSeconds) };

    /// <summary>
    /// With no configured value the default is null rather than a number, so the port shows empty.
    /// </summary>
    private static SequenceParameterDescriptor DurationPort(int? configured) => new(
        Name: DurationSecondsParameter,
        Direction: ParameterDirection.In,
        Type: "Int",
        Required: true,
        DefaultValueJson: configured?.ToString(CultureInfo.InvariantCulture),
        Description: "How long to wait, in seconds. Overrides the duration in the settings.");

    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        if (!ctx.TryGetConfig<Config>(out var config, out var error))
        {
            return Task.FromResult(ActionValidationResult.Error("invalid-config", error));
        }

        // Wait is single-purpose now, so a settings Kind naming anything but
        // a plain duration means the item on the canvas is an old multi-mode
        // one — which would silently run as a fixed wait while its settings
        // and logs claimed otherwise. Refuse it at the design seat, and fail
        // loudly at run time for the run whose snapshot predates the
        // replacement.
        var legacyKind = LegacyKind(config);

        if (legacyKind is not null)
        {
            return Task.FromResult(ActionValidationResult.Error(
                "legacy-wait-kind",
                $"This Wait item is an old '{legacyKind}' wait. Waiting for a time of day " +
                "and waiting for a target to rise are their own items now — delete this one and " +
                "drag in 'Wait: Until a Time' or 'Wait: Until Target Is High Enough'."));
        }

        // Only a negative configured value is an error here; a null duration passes validation and
        // waits zero seconds at run time.
        return Task.FromResult(config?.DurationSeconds is < 0
            ? ActionValidationResult.Error(
                "negative-duration",
                "A wait cannot last a negative number of seconds.")
            : ActionValidationResult.Ok);
    }

    /// <summary>
    /// Resolved once per evaluated node: the <c>Duration</c> input when the
    /// node has one, otherwise the configured fixed length.
    /// </summary>
    protected override DateTimeOffset ComputeDeadline(SequenceActionContext ctx, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var config = ReadConfig<Config>(ctx.ConfigJson);

        var legacyKind = LegacyKind(config);

        if (legacyKind is not null)
        {
            throw new InvalidOperationException(
                $"This run's copy of the sequence has a Wait item set to '{legacyKind}', which is now " +
                "its own kind of item. Open the sequence, replace that Wait, and start the run again.");
        }

        // A bound input takes precedence over the settings value, and with neither the wait is
        // zero seconds.
        var seconds = ctx.TryGetInput(DurationSecondsParameter, out var value)
            ? value.AsInt()
            : config?.DurationSeconds ?? 0L;

        // Negative lengths are treated as zero, so a negative input ends the wait at once rather
        // than setting a deadline in the past.
        return now.AddSeconds(Math.Max(0L, seconds));
    }

    /// <summary>
    /// The mode a settings document asks for when it asks for one this
    /// item no longer has — <c>null</c> when it names none or the plain
    /// duration, which every old duration item did too.
    /// </summary>
    private static string? LegacyKind(Config? config)
    {
        var kind = config?.Kind?.Trim();

        // A Kind of "Duration" in any casing, or one that is blank, is treated as the current item
        // and not as a legacy mode.
        return string.IsNullOrEmpty(kind) || string.Equals(kind, "Duration", StringComparison.OrdinalIgnoreCase)
            ? null
            : kind;
    }

    /// <summary>
    /// The current settings shape.
    /// </summary>
    public sealed record Config(
        [property: JsonPropertyOrder(0)] int? DurationSeconds,
        [property: JsonPropertyOrder(1)] string? Kind = null);
}
