using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

public sealed class IndigoFilterWheelOpsProvider(ILoggerFactory loggers)
    : IFilterWheelOpsProvider
{
    /// <summary>
    /// The device selection for a run, looked up by its controller id. Null leaves the rig
    /// session without a selection provider.
    /// </summary>
    public Func<Guid, IndigoDeviceSelection?>? Selection { get; init; }

    public TelescopeType Type => TelescopeType.Indigo;
    /// <summary>
    /// Operation ids are matched ordinally, so case must agree exactly with the ids the sequencer
    /// asks for.
    /// </summary>
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(
    [
        "FilterWheel.Select",
        "FilterWheel.GetFilterNames",
    ], StringComparer.Ordinal);

    /// <summary>
    /// Null means every listed operation is offered with no refusal reason.
    /// </summary>
    public string? UnsupportedReason(string operationId) => null;

    public IFilterWheelOps Create(SequencerRunContext context)
    {
        var log = loggers.CreateLogger<IndigoFilterWheelOps>();
        return new IndigoFilterWheelOps(
            new IndigoRigSession(context, log) { SelectionProvider = Selection is null ? null : () => Selection(context.ControllerId) }, log);
    }
}
