using IxvoRia.Api.Drivers.Sequencing;
using OperationIds = IxvoRia.Api.Drivers.Sequencing.SequencerOperations;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>Seeds start/stop guiding against a StellaVita over the controller's own gRPC command set.</summary>
[Driver(TelescopeType.StellaVita)]
[OwnsSequencerOps(typeof(IGuidingOps))]
public sealed class StellaVitaGuidingOpsProvider : IGuidingOpsProvider
{
    /// <summary>The notes' words for the dither — carried into <see cref="CapabilityUnavailableException"/>, so the run shows them verbatim.</summary>
    internal const string DitherRefusal =
        "StellaVita dithers on its own schedule — its guiding settings carry a dither interval in frames, and its " +
        "command set has no way to ask for one dither now. Set the interval in the controller's guiding settings " +
        "instead.";

    /// <summary>The notes' words for clearing calibration.</summary>
    internal const string ClearCalibrationRefusal =
        "IxvoRia knows no StellaVita command that clears a guiding calibration. Clear it in the controller's own " +
        "guiding settings before the run.";

    /// <inheritdoc />
    public TelescopeType Type => TelescopeType.StellaVita;

    /// <inheritdoc />
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(
        [
            OperationIds.Guiding.Start,
            OperationIds.Guiding.Stop
        ],
        StringComparer.Ordinal);

    /// <summary>
    /// Kept only so each Create can hand its ops a logger of its own category.
    /// </summary>
    private ILoggerFactory _loggers;

    /// <summary>
    /// Resolves from <see cref="ActivatorUtilities"/> as the engine run's typed provider list is injected.
    /// </summary>
    public StellaVitaGuidingOpsProvider(ILoggerFactory loggers) => _loggers = loggers;

    /// <inheritdoc />
    public string? UnsupportedReason(string operationId) => operationId switch
    {
        OperationIds.Guiding.Dither => DitherRefusal,
        OperationIds.Guiding.ClearCalibration => ClearCalibrationRefusal,
        _ => null
    };

    /// <inheritdoc />
    public IGuidingOps Create(SequencerRunContext context) =>
        new StellaVitaGuidingOps(context, _loggers.CreateLogger<StellaVitaGuidingOps>());
}
