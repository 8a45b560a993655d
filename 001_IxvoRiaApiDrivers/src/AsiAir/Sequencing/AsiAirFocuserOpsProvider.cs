/*
 * Hands the sequence runner a focuser driver for an AsiAir run: each Create call turns the run
 * context into a workshop context and builds a new AsiAirFocuserOps over the registry given to the
 * constructor, with its own logger.
 */
using IxvoRia.Api.Drivers.Collimation.AsiAir;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// Supplies <see cref="AsiAirFocuserOps"/> (the collimation driver's focuser)
/// to the sequence runner, declaring position reads, moves and autofocus as
/// supported.
/// </summary>
public sealed class AsiAirFocuserOpsProvider : IFocuserOpsProvider
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly ILoggerFactory _loggers;

    public AsiAirFocuserOpsProvider(IAsiAirConnectionRegistry connections, ILoggerFactory loggers)
    {
        _connections = connections;
        _loggers = loggers;
        // The set is built once and never changes; ordinal comparison means an operation id
        // matches only with exact case.
        SupportedOperations = new HashSet<string>(
        [
            SequencerOperationIds.FocuserGetPosition,
            SequencerOperationIds.FocuserMove,
            SequencerOperationIds.FocuserAutofocus,
        ], StringComparer.Ordinal);
    }

    public TelescopeType Type => TelescopeType.AsiAir;

    public IReadOnlySet<string> SupportedOperations { get; }

    public IFocuserOps Create(SequencerRunContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return new AsiAirFocuserOps(_connections, context.ToWorkshopContext(), _loggers.CreateLogger<AsiAirFocuserOps>());
    }
}
