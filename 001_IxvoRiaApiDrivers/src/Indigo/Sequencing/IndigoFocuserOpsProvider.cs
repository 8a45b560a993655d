/*
 * Builds INDIGO focuser operations for a sequencer run. Each Create call wraps a new
 * IndigoRigSession over the run's context, converted to a workshop context, and passes it the same
 * logger. When Selection is set, the session also gets a callback that looks up the device
 * selection by the run's controller id. UnsupportedReason refuses none of the listed operations.
 */
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

public sealed class IndigoFocuserOpsProvider(ILoggerFactory loggers)
    : IFocuserOpsProvider
{
    internal const string AutofocusRefusal =
        "Autofocus on an INDIGO rig is run by indigo_agent_imager, and this server is not running one. " +
        "Start the imager agent and bind it to the camera and focuser, or replace the Autofocus item with a Move Focuser step.";

    /// <summary>
    /// The device selection for a run, looked up by its controller id. Null leaves the rig
    /// session without a selection provider.
    /// </summary>
    public Func<Guid, IndigoDeviceSelection?>? Selection { get; init; }

    public TelescopeType Type => TelescopeType.Indigo;
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(
    [
        "Focuser.GetPosition",
        "Focuser.Move",
        "Focuser.Autofocus",
    ], StringComparer.Ordinal);

    public string? UnsupportedReason(string operationId) => null;

    public IFocuserOps Create(SequencerRunContext context)
    {
        // A null context fails here, before any logger or session is created.
        ArgumentNullException.ThrowIfNull(context);
        var log = loggers.CreateLogger<IndigoFocuserOps>();
        // The selection lookup runs each time the session invokes the callback, not once when
        // Create is called.
        return new IndigoFocuserOps(
            new IndigoRigSession(context.ToWorkshopContext(), log)
            { SelectionProvider = Selection is null ? null : () => Selection(context.ControllerId) }, log);
    }
}
