using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// Creates the StellaVita controller's filter-wheel operations for the sequencer, for telescopes of
/// type <see cref="TelescopeType.StellaVita"/>.
/// </summary>
public sealed class StellaVitaFilterWheelOpsProvider : IFilterWheelOpsProvider
{
    private readonly ILoggerFactory _loggers;

    public StellaVitaFilterWheelOpsProvider(ILoggerFactory loggers) => _loggers = loggers;

    /// <inheritdoc />
    public TelescopeType Type => TelescopeType.StellaVita;

    /// <inheritdoc />
    /// <remarks>
    /// The operation ids this capability dispatches under <c>FilterWheel</c>: <c>GetFilterNames</c>
    /// reads the wheel's names (<c>CommandType::CMD_FILTERWHEEL_GET_DATA_BUNDLE</c>) and <c>Select</c>
    /// changes slots (<c>CommandType::CMD_FILTERWHEEL_SET_SLOT_NUMBER</c>, completion observed on
    /// <c>CommandType::CMD_FILTERWHEEL_GET_SLOT_NUMBER</c>).
    /// </remarks>
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "FilterWheel.GetFilterNames", "FilterWheel.Select"
    };

    /// <summary>
    /// A new operations object and connection per call, on the default port; the caller disposes
    /// it.
    /// </summary>
    public IFilterWheelOps Create(SequencerRunContext context) =>
        new StellaVitaFilterWheelOps(context, _loggers.CreateLogger<StellaVitaFilterWheelOps>());
}
