/*
 * Holds a watcher handler until a target's signed hour angle reaches a threshold past the
 * meridian, checking every five seconds. The injected TimeProvider supplies both the clock and the
 * delay, so the wait follows whatever clock is given. The constructor builds the descriptor with
 * target, threshold and timeout inputs. Execution checks the watcher lane, validates the inputs
 * and the site, then loops until the threshold is met, the deadline passes or the token is
 * cancelled, reporting the current offset from the meridian on each pass.
 */
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Parks inside a meridian watcher until the named target has passed a configurable
/// distance past the meridian, reading the observing site from the run context.
/// </summary>
public sealed class WaitToPassMeridianAction : ISequenceAction
{
    public const string ActionTypeId = "WaitToPassMeridian";
    public const string TargetParameter = "Target";
    public const string AfterParameter = "MinutesAfterMeridian";
    public const string TimeoutParameter = "MaximumWaitMinutes";

    private readonly System.TimeProvider time;

    public WaitToPassMeridianAction(System.TimeProvider time)
    {
        this.time = time;
        Descriptor = new SequenceActionDescriptor(
            ActionTypeId,
            "Control Flow",
            "Wait to pass meridian",
            "clock",
            "Waits until the target is past the configured post-meridian threshold.",
            [
                new SequenceParameterDescriptor(
                    TargetParameter,
                    ParameterDirection.In,
                    "ObjectCoordinates",
                    Required: true),
                new SequenceParameterDescriptor(
                    AfterParameter,
                    ParameterDirection.In,
                    "Double",
                    DefaultValueJson: "8",
                    Description: "How many minutes after target transit to wait before continuing."),
                new SequenceParameterDescriptor(
                    TimeoutParameter,
                    ParameterDirection.In,
                    "Int",
                    DefaultValueJson: "30"),
            ],
            SequencePorts.Single,
            RestartPolicy.Rerun,
            RequiredOperation: "Mount.ReadState",
            Role: SequenceActionRole.Action,
            WatcherInterruption: WatcherInterruptionPolicy.DeferUntilComplete);
    }

    public SequenceActionDescriptor Descriptor { get; }

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx, CancellationToken ct)
    {
        if (ctx.ExecutionLane != SequenceExecutionLane.Watcher || ctx.WatcherRunId is null)
        {
            throw new System.InvalidOperationException(
                "Wait to Pass Meridian can run only inside a triggered watcher handler.");
        }

        var target = ctx.RequireInput(TargetParameter)
            .AsObject<ObjectCoordinates>(ctx.Types);
        var afterMinutes = ctx.RequireInput(AfterParameter).AsDouble();
        var maxMinutes = ctx.RequireInput(TimeoutParameter).AsInt();
        // The threshold must be finite and within 0–60 minutes, so NaN and infinities fail. The
        // timeout must be 1–180 minutes. The descriptor's defaults of 8 and 30 fall inside these
        // ranges.
        if (!double.IsFinite(afterMinutes) || afterMinutes < 0
            || afterMinutes > 60 || maxMinutes is < 1 or > 180)
        {
            throw new System.InvalidOperationException(
                "The meridian wait needs an after threshold of 0–60 minutes and a timeout of 1–180 minutes.");
        }

        var location = ctx.Site ?? throw new System.InvalidOperationException(
            "Waiting for the meridian needs this telescope's longitude. Open Telescopes and set its observing site.");

        // The deadline is fixed once, from the start time. For example, with a 30-minute timeout
        // and a start at 22:00 UTC, the deadline is 22:30.
        var deadline = time.GetUtcNow() + System.TimeSpan.FromMinutes(maxMinutes);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var now = time.GetUtcNow();
            var hourAngle = MeridianMath.SignedHourAngleDegrees(target, location, now);
            var minutes = MeridianMath.DegreesToMinutesFromMeridian(hourAngle);
            await ctx.ReportProgressAsync(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "Waiting for {0:0.##} min past the meridian; now {1:+0.##;-0.##;0} min…",
                    afterMinutes,
                    minutes),
                ct);
            // The threshold is converted to degrees of hour angle and compared with the signed
            // angle. Because this test runs before the deadline test, a check at or after the
            // deadline that meets the threshold still succeeds.
            if (hourAngle >= MeridianMath.MinutesFromMeridianToDegrees(afterMinutes))
            {
                return SequenceActionResult.Done;
            }
            if (now >= deadline)
            {
                throw new System.TimeoutException(
                    $"The target did not pass {afterMinutes:0.##} minutes after the meridian within {maxMinutes} minutes.");
            }
            // The delay uses the same TimeProvider and the token, so cancelling during the
            // five-second wait ends the loop with an exception. The deadline can be overshot by up
            // to one interval before the timeout is thrown.
            await Task.Delay(System.TimeSpan.FromSeconds(5), time, ct);
        }
    }
}
