/*
 * Wraps the shared telescope procedure runner as a sequence action. It reads a
 * ProjectSafeIdleSettings object from the Settings input and passes its steps and warm-afterwards
 * flag to the runner for the Stand down event, then leaves on the single port once the runner
 * returns.
 */
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Services.Procedures;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing.Actions;

/// <summary>
/// Terminal utility step for Projects: runs the paired telescope's Stand down
/// procedure, then optionally warms cooling afterwards. Rerun on restart.
/// </summary>
public sealed class ProjectSafeIdleAction : ISequenceAction
{
    public const string ActionTypeId = "ProjectSafeIdle";
    public const string SettingsParameter = "Settings";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        "Utility",
        "Project Safe Idle",
        "power",
        "Runs the telescope's Stand down procedure: stops guiding and tracking, then carries out the telescope's steps in order.",
        [new SequenceParameterDescriptor(SettingsParameter, ParameterDirection.In, "ProjectSafeIdleSettings", true)],
        SequencePorts.Single,
        RestartPolicy.Rerun,
        true);

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // No fallback settings are built here, so conversion of the required input decides the
        // outcome when it is absent or mistyped.
        var settings = ctx.RequireInput(SettingsParameter).AsObject<ProjectSafeIdleSettings>(ctx.Types);
        // The runner is awaited, so Done is returned only after it finishes, and any exception it
        // raises propagates without completing the step.
        await TelescopeProcedureRunner.RunAsync(
                ctx, TelescopeProcedureEvent.StandDown, settings.Steps, ct,
                warmAfterwards: settings.WarmAfterwards);
        return SequenceActionResult.Done;
    }
}
