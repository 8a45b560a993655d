/*
 * Acts as a standalone checkpoint that runs the same coordinator validation as the allocation
 * loop, matching the visible Project inputs against the durable execution for this instance and
 * telescope. It reports progress only when no stop is requested. It allocates nothing, stores no
 * hidden state, and leaves on Done whenever validation returns.
 */
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

public sealed class ValidateProjectExecutionAction(
    ProjectPlanExecutionCoordinator executions) : ISequenceAction
{
    public const string ActionTypeId = "ValidateProjectExecution";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        "Control Flow",
        "Validate Project Execution",
        "shield-check",
        "Confirms that the visible Project inputs match this durable telescope allocation.",
        ProjectSequenceInputs.Parameters);

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Either ID is missing outside a Project-launched sequence, and the step fails rather than
        // validating against nothing.
        if (ctx.ProjectExecutionId is not { } executionId || ctx.TelescopeId is not { } telescopeId)
        {
            throw new InvalidOperationException(
                "Validate Project Execution can run only inside a Project-launched telescope sequence.");
        }

        var request = ProjectSequenceInputs.Read(ctx);
        var snapshot = await executions
            .ValidateAsync(
                ctx.InstanceId,
                executionId,
                telescopeId,
                request.TargetName,
                request.Target,
                request.CapturePlan,
                request.AcquisitionSettings,
                ct);
        // A pending stop still leaves on Done but reports nothing; this step never diverts the
        // flow, and acting on the stop is left to later steps such as the allocation loop.
        if (!snapshot.StopRequested)
        {
            await ctx.ReportProgressAsync(
                    $"Validated Project '{request.ProjectName}' for {request.TargetName}.",
                    ct);
        }

        return SequenceActionResult.Done;
    }
}
