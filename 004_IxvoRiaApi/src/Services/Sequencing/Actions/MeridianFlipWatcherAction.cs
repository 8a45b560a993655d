/*
 * Reads and validates the timing settings of a meridian-flip watcher root. The static descriptor
 * feeds the design palette. ExecuteAsync always throws, because the sequence runtime monitors this
 * action instead of running it as a step. Read turns stored JSON into a minutes-based Config: it
 * deserializes the minutes schema directly, converts the degrees schema through MeridianMath, and
 * falls back to defaults of 8, 8, 5 and 30 whenever input is missing or unreadable. ValidateAsync
 * checks the same poll and wait ranges that the config schema declares.
 */
using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// A watcher root. Its descriptor drives the design palette; its body is never entered directly.
/// </summary>
public sealed class MeridianFlipWatcherAction : ISequenceAction
{
    public const string ActionTypeId = "MeridianFlipWatcher";
    public const string TriggeredPort = "Triggered";
    public const string EnabledParameter = "Enabled";
    public const string TargetParameter = "Target";
    public const string BeforeParameter = "MinutesBeforeMeridian";
    public const string AfterParameter = "MinutesAfterMeridian";

    /// <summary>
    /// The "8" defaults on the Before and After inputs match the minute defaults in Config, so an
    /// unwired input and an empty config agree.
    /// </summary>
    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        "Watchers",
        "Meridian Flip",
        "refresh-cw",
        "Interrupts imaging near transit and starts a customizable meridian-flip handler. "
            + "Custom roof, panel, filter, or rotator actions must restore their own state before Resume.",
        [
            new SequenceParameterDescriptor(EnabledParameter, ParameterDirection.In, "Bool", DefaultValueJson: "true",
                Description: "Whether this watcher is active for the current sequence run."),
            new SequenceParameterDescriptor(TargetParameter, ParameterDirection.In, "ObjectCoordinates",
                Required: true, Description: "The J2000 target whose hour angle is monitored."),
            new SequenceParameterDescriptor(BeforeParameter, ParameterDirection.In, "Double",
                DefaultValueJson: "8", Description: "How many minutes before target transit to trigger."),
            new SequenceParameterDescriptor(AfterParameter, ParameterDirection.In, "Double",
                DefaultValueJson: "8", Description: "How many minutes after target transit the trigger window remains open."),
        ],
        [TriggeredPort],
        RestartPolicy.Rerun, true, false,
        new SequenceConfigSchema(
        [
            new SequenceFieldSchema("pollSeconds", "Int", Required: true, Min: 1, Max: 30),
            new SequenceFieldSchema("maximumWaitMinutes", "Int", Required: true, Min: 1, Max: 180),
        ]).ToJson(),
        "Mount.ReadState",
        SequenceActionRole.WatcherRoot,
        WatcherInterruptionPolicy.DeferUntilComplete,
        EnabledParameter);

    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        if (!ctx.TryGetConfig(out Config? config, out string error))
        {
            return Task.FromResult(ActionValidationResult.Error("invalid-config", error));
        }

        // An item with no stored config is checked against the defaults, which always pass. Only
        // polling and maximum wait are range-checked here; the minute fields are not.
        config ??= new Config(8.0, 8.0, 5, 30);
        // Relational patterns reject values outside the inclusive ranges. For example, PollSeconds
        // 0 or 31 fails, while 1 and 30 pass.
        if (config.PollSeconds is < 1 or > 30
            || config.MaximumWaitMinutes is < 1 or > 180)
        {
            return Task.FromResult(ActionValidationResult.Error(
                "bad-watcher-timing",
                "Watcher polling must be 1–30 seconds and maximum wait 1–180 minutes."));
        }

        return Task.FromResult(ActionValidationResult.Ok);
    }

    /// <summary>
    /// Throws on every call, whatever the context or token holds.
    /// </summary>
    public Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
        => throw new InvalidOperationException(
            "A watcher root is monitored by the sequence runtime and is never executed as a normal step.");

    /// <summary>
    /// Never lets a JsonException escape. Empty text, malformed JSON and a root that is not an
    /// object all yield the defaults.
    /// </summary>
    public static Config Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Config(8.0, 8.0, 5, 30);
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new Config(8.0, 8.0, 5, 30);
            }

            // Either minute key is enough to pick the direct path. Fields missing from such JSON
            // take the optional constructor defaults when System.Text.Json binds the record.
            if (root.TryGetProperty("minutesBeforeMeridian", out _)
                || root.TryGetProperty("minutesAfterMeridian", out _))
            {
                // Configs that store minutes deserialize directly.
                return JsonSerializer.Deserialize<Config>(json, SequenceValueTypeRegistry.JsonOptions)
                    ?? new Config(8.0, 8.0, 5, 30);
            }

            // Older configs stored degrees. Convert them and use the defaults for the fields that the
            // old schema never included.
            var defaults = new Config(8.0, 8.0, 5, 30);
            // The before value negates the MeridianMath result, while the after value keeps its
            // sign. A missing key, a non-number, or a number that does not fit a double falls back
            // to 8.
            double oldPositiveBeforeMeridian = root.TryGetProperty("beforeMeridianDegrees", out JsonElement beforeElement)
                && beforeElement.ValueKind == JsonValueKind.Number && beforeElement.TryGetDouble(out double beforeDegrees)
                    ? -MeridianMath.DegreesToMinutesFromMeridian(beforeDegrees)
                    : defaults.MinutesBeforeMeridian;
            double oldNegativeAfterMeridian = root.TryGetProperty("afterMeridianDegrees", out JsonElement afterElement)
                && afterElement.ValueKind == JsonValueKind.Number && afterElement.TryGetDouble(out double afterDegrees)
                    ? MeridianMath.DegreesToMinutesFromMeridian(afterDegrees)
                    : defaults.MinutesAfterMeridian;
            // TryGetInt32 fails on fractions and out-of-range numbers. A stored pollSeconds of 5.5
            // therefore becomes 5, and a maximumWaitMinutes of 1e12 becomes 30. Neither path
            // range-checks these values; ValidateAsync does that.
            int poll = root.TryGetProperty("pollSeconds", out JsonElement pollElement)
                    && pollElement.ValueKind == JsonValueKind.Number && pollElement.TryGetInt32(out int pollSeconds)
                ? pollSeconds
                : defaults.PollSeconds;
            int maximumWait = root.TryGetProperty("maximumWaitMinutes", out JsonElement waitElement)
                    && waitElement.ValueKind == JsonValueKind.Number && waitElement.TryGetInt32(out int wait)
                ? wait
                : defaults.MaximumWaitMinutes;
            return new Config(
                oldPositiveBeforeMeridian,
                oldNegativeAfterMeridian,
                poll,
                maximumWait);
        }
        catch (JsonException)
        {
            return new Config(8.0, 8.0, 5, 30);
        }
    }

    /// <summary>
    /// These parameter defaults match the literal Config(8.0, 8.0, 5, 30) used in Read and
    /// ValidateAsync, so changing one set means changing the other.
    /// </summary>
    public sealed record Config(
        double MinutesBeforeMeridian = 8.0,
        double MinutesAfterMeridian = 8.0,
        int PollSeconds = 5,
        int MaximumWaitMinutes = 30);
}
