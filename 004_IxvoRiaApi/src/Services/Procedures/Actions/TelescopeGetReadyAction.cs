using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Procedures.Actions;

/// <summary>
/// Runs the telescope's "Get ready" procedure: the telescope's
/// <see cref="TelescopeProcedureEvent.GetReady"/> steps run in order — e.g. unpark the mount, open the flat
/// panel.
/// </summary>
public sealed class TelescopeGetReadyAction : ISequenceAction
{
    /// <summary>The action type id stored on a node.</summary>
    public const string ActionTypeId = "TelescopeGetReady";

    /// <summary>The SettingsSlot-typed input carrying the telescope's steps.</summary>
    public const string SettingsParameter = "Settings";

    /// <summary>Sequence-level injected handles for procedure steps (device roster, etc.).</summary>
    private readonly TelescopeProcedureServices? _services;

    /// <summary>
    /// Creates the action, optionally with the procedure services used for real runs.
    /// </summary>
    public TelescopeGetReadyAction(TelescopeProcedureServices? services = null)
    {
        _services = services;
        Descriptor = new SequenceActionDescriptor(
            ActionTypeId,
            "Utility",
            "Telescope Get Ready",
            "telescope",
            Description: "Runs the telescope's Get ready procedure: carries out the telescope's steps in order, such as unparking the mount and opening the flat panel.",
            Parameters: new[] { new SequenceParameterDescriptor(SettingsParameter, ParameterDirection.In, "TelescopeGetReadySettings") });
    }

    public SequenceActionDescriptor Descriptor { get; }

    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        // A null context fails fast with ArgumentNullException here, before the settings input is
        // read.
        ArgumentNullException.ThrowIfNull(ctx);
        // The settings come from the node's "Settings" input; RequireInput is the path for a
        // missing input, so the steps are never defaulted to an empty list.
        var settings = ctx.RequireInput(SettingsParameter).AsObject<TelescopeGetReadySettings>(ctx.Types);
        // When the action was built without services, null is passed through and the runner works
        // without the injected device handles.
        await TelescopeProcedureRunner.RunAsync(
            ctx, TelescopeProcedureEvent.GetReady, settings.Steps, ct, _services);
        // Done is returned only after every step has been awaited; an exception thrown by a step
        // propagates instead.
        return SequenceActionResult.Done;
    }
}
