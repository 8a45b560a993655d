using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Holds a sequence until a local time of day comes round — the thing that turns "starting an
/// hour from now" into "starting at half past ten", which begin time and delay cannot say.
/// </summary>
public sealed class WaitUntilTimeAction : WaitActionBase
{
    public const string ActionTypeId = "WaitUntilTime";
    public const string ClockTimeParameter = "ClockTime";

    public WaitUntilTimeAction()
        : this(now: null)
    {
    }

    public WaitUntilTimeAction(Func<DateTimeOffset>? now) : base(now)
    {
    }

    public override SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        SequenceActionCategories.ControlFlow,
        "Wait: Until a Time",
        "clock",
        "Pauses the sequence until the local clock next reads a given time of day.",
        Parameters: new[] { ClockTimePort(clockTime: null) },
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        ConfigSchemaJson: new SequenceConfigSchema(new[]
        {
            new SequenceFieldSchema("clockTime", SequenceValueTypes.String, Required: true,
                Description: "Local time of day to wait for, as HH:mm — for example 22:30. The Clock Time input overrides it."),
        }).ToJson());

    /// <summary>
    /// The one port this action offers, with the clock time set in the action's dialog as its
    /// default value.
    /// </summary>
    public override IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string? configJson)
    {
        return new[] { ClockTimePort(ReadConfig<Config>(configJson)?.ClockTime) };
    }

    private static SequenceParameterDescriptor ClockTimePort(string? clockTime)
    {
        return new SequenceParameterDescriptor(
            ClockTimeParameter,
            ParameterDirection.In,
            SequenceValueTypes.String,
            Required: true,
            DefaultValueJson: string.IsNullOrWhiteSpace(clockTime)
                ? null
                : JsonSerializer.Serialize(clockTime),
            Description: "Local time of day to wait for, as HH:mm. Overrides the settings.");
    }

    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        if (!ctx.TryGetConfig<Config>(out var config, out var configError))
        {
            return Task.FromResult(ActionValidationResult.Error("invalid-config", configError));
        }

        // A wired clock time is not checked here: its value is not known until a run resolves
        // it. It is checked when the wait starts.
        if (string.IsNullOrWhiteSpace(config?.ClockTime))
        {
            return Task.FromResult(ActionValidationResult.Ok);
        }

        return Task.FromResult(LoopAction.TryParseClockTime(config.ClockTime, out _)
            ? ActionValidationResult.Ok
            : ActionValidationResult.Error(
                "bad-clock-time",
                $"'{config.ClockTime}' is not a time of day. Enter it as HH:mm, for example 22:30."));
    }

    /// <summary>
    /// The next occurrence of the clock time: today if it has not gone yet, tomorrow if it has.
    /// A session meant to start at nine that is asked about at half past twelve is not two days
    /// ahead of itself, it is waiting for tonight's nine o'clock.
    /// </summary>
    protected override DateTimeOffset ComputeDeadline(SequenceActionContext ctx, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        string? clockTime;
        // A wired value wins over the dialog's clock time even if the wired string is unparseable,
        // and an unparseable one fails below rather than falling back.
        if (ctx.TryGetInput(ClockTimeParameter, out var wired))
        {
            clockTime = wired.AsString();
        }
        else
        {
            clockTime = ReadConfig<Config>(ctx.ConfigJson)?.ClockTime;
        }

        // Null covers both a missing time and an unparseable one, so both end in the same error.
        var deadline = NextOccurrenceUtc(now, clockTime);
        if (deadline is null)
        {
            throw new InvalidOperationException(
                "This item waits until a time of day, but no valid time has been set. Enter one as HH:mm, for example 22:30.");
        }

        return deadline.Value;
    }

    /// <summary>
    /// The value this action writes into its own configuration: the clock time set in its dialog.
    /// </summary>
    public sealed record Config(string ClockTime);
}
