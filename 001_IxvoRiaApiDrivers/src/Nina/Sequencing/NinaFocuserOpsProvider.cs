using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Supplies <see cref="NinaFocuserOps"/> (the Workshop's NINA focuser) to the sequence runner:
/// position reads, absolute moves and NINA's own autofocus.
/// </summary>
public sealed class NinaFocuserOpsProvider(ILoggerFactory loggers) : IFocuserOpsProvider
{
    public TelescopeType Type => TelescopeType.Nina;

    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(
        [
            SequencerOperationIds.FocuserGetPosition,
            SequencerOperationIds.FocuserMove,
            SequencerOperationIds.FocuserAutofocus,
        ],
        StringComparer.Ordinal);

    public IFocuserOps Create(SequencerRunContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return new NinaFocuserOps(context.ToWorkshopContext(), loggers.CreateLogger<NinaFocuserOps>());
    }
}
