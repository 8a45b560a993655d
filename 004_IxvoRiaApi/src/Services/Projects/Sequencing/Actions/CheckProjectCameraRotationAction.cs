/*
 * Checks whether the Project's camera still has the saved rotation and stops the Project when it
 * does not. ExecuteAsync validates the required angle and has the measurement service take and
 * measure a check frame, reporting progress through the step context.
 * ProjectCameraRotationConstraint decides both the circular difference and whether it matches. On
 * a mismatch the handler is asked to stop the execution; either way, the step returns the measured
 * angle, difference and match flag. Watcher interruptions are deferred for the whole check.
 */
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using static IxvoRia.Api.Services.Sequencing.SequenceParameterTypes;

namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

/// <summary>
/// Quickly measures the rotation of the Project's selected camera and stops the current
/// Project when it is outside the allowed angle. Watcher interruptions are deferred until
/// the check completes.
/// </summary>
public sealed class CheckProjectCameraRotationAction : ISequenceAction
{
    public const string ActionTypeId = "CheckProjectCameraRotation";
    public const string RequiredRotationParameter = "RequiredCameraRotationDegrees";
    public const string MeasuredRotationParameter = "MeasuredCameraRotationDegrees";
    public const string DifferenceParameter = "RotationDifferenceDegrees";
    public const string MatchesParameter = "RotationMatches";

    /// <summary>
    /// Performs the capture and returns RotationDegrees for the frame.
    /// </summary>
    private readonly ICameraRotationMeasurementService _measurements;
    /// <summary>
    /// Called only on a mismatch, to stop the current Project execution.
    /// </summary>
    private readonly IProjectCameraRotationMismatchHandler _mismatchHandler;

    public CheckProjectCameraRotationAction(
        ICameraRotationMeasurementService measurements,
        IProjectCameraRotationMismatchHandler mismatchHandler)
    {
        _measurements = measurements;
        _mismatchHandler = mismatchHandler;
        // RestartPolicy.Fail means an interrupted check is not resumed, and DeferUntilComplete
        // holds watcher interruptions until the measurement returns.
        Descriptor = new SequenceActionDescriptor(
            ActionTypeId,
            Category: "Camera",
            DisplayName: "Check camera rotation",
            IconHint: "scan-search",
            Description: "Takes a 10-second Light, measures camera rotation, and stops the current Project when it is outside the allowed angle.",
            Parameters: new[]
            {
                new SequenceParameterDescriptor(RequiredRotationParameter,
                    ParameterDirection.In, "Double", true,
                    Description: "The camera rotation saved with the current Project target."),
                new SequenceParameterDescriptor(MeasuredRotationParameter,
                    ParameterDirection.Out, "Double",
                    Description: "Camera rotation measured from the check frame."),
                new SequenceParameterDescriptor(DifferenceParameter,
                    ParameterDirection.Out, "Double",
                    Description: "Smallest circular difference from the required angle."),
                new SequenceParameterDescriptor(MatchesParameter,
                    ParameterDirection.Out, "Bool",
                    Description: "Whether the measured angle is within ±0.2°.")
            },
            OutPorts: SequencePorts.Single,
            RestartPolicy: RestartPolicy.Fail,
            RequiresRig: true,
            RequiredOperation: "Camera.CaptureAndSave",
            Role: SequenceActionRole.Action,
            WatcherInterruption: WatcherInterruptionPolicy.DeferUntilComplete);
    }

    public SequenceActionDescriptor Descriptor { get; }

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // All three ids are needed, either for the measurement call or for the stop request.
        if (ctx.ProjectExecutionId is not { } executionId ||
            ctx.TelescopeId is not { } telescopeId ||
            ctx.ControllerId is not { } controllerId)
            throw new InvalidOperationException(
                "Check camera rotation can run only inside a Project-launched telescope sequence.");

        var required = ctx.RequireInput(RequiredRotationParameter).AsDouble();
        // Accepts the half-open range from 0 up to but not including 360: 0 and 359.9 pass, while
        // 360, negative values, NaN and infinities are rejected.
        if (!double.IsFinite(required) || required < 0 || required >= 360)
            throw new InvalidOperationException(
                $"{RequiredRotationParameter} must be at least 0° and less than 360°.");

        var camera = await ctx.Devices.GetAsync<ICameraOps>();
        // The progress callback ignores its first two arguments and forwards only the message to
        // the step's progress report.
        var measurement = await _measurements.CaptureAndMeasureAsync(
            telescopeId,
            controllerId,
            ctx.StepRunId,
            camera,
            "Project rotation check",
            (_, _, message, token) => ctx.ReportProgressAsync(message, token),
            ct);
        // The difference is computed even when the angles match, so the output is always
        // populated.
        var difference = ProjectCameraRotationConstraint.Difference(
            measurement.RotationDegrees, required);
        var matches = ProjectCameraRotationConstraint.Matches(
            measurement.RotationDegrees, required);

        if (matches)
            await ctx.ReportProgressAsync(
                $"Camera rotation {measurement.RotationDegrees:0.00}° matches the required {required:0.00}°.", ct);
        else
        {
            // The stop is requested before the progress message, and the step still returns
            // normally with its outputs instead of throwing.
            await _mismatchHandler.RequestStopAsync(
                executionId,
                measurement.RotationDegrees,
                required,
                difference,
                ct);
            await ctx.ReportProgressAsync(
                $"Camera rotation differs by {difference:0.00}°; stopping this Project so the scheduler can choose another.", ct);
        }

        // All three outputs are set on both the match and mismatch paths.
        return new SequenceActionResult(new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
        {
            [MeasuredRotationParameter] = SequenceValue.FromDouble(measurement.RotationDegrees),
            [DifferenceParameter] = SequenceValue.FromDouble(difference),
            [MatchesParameter] = SequenceValue.FromBool(matches)
        });
    }
}
