using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// Supplies <see cref="AsiAirGuidingOps"/> to the sequence runner, and declares
/// up front which guiding verbs this device can never perform — so a sequence
/// naming one fails before the run starts rather than after the first frame.
/// </summary>
public sealed class AsiAirGuidingOpsProvider : IGuidingOpsProvider
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly ILoggerFactory _loggers;

    /// <summary>
    /// Shared by the provider's declared reason and the exception thrown from
    /// AsiAirGuidingOps.ClearCalibrationAsync, so both show the same text.
    /// </summary>
    internal const string ClearCalibrationRefusal =
        "IxvoRia does not know the ASIAIR command that clears a guiding " +
        "calibration. Clear it in the ASIAIR app's guiding settings before the run.";

    public AsiAirGuidingOpsProvider(IAsiAirConnectionRegistry connections, ILoggerFactory loggers)
    {
        _connections = connections;
        _loggers = loggers;
        // The clear-calibration verb is deliberately absent from this set and is answered by
        // UnsupportedReason instead.
        SupportedOperations = new HashSet<string>(
        [
            SequencerOperationIds.GuidingStart,
            SequencerOperationIds.GuidingStop,
            SequencerOperationIds.GuidingDither,
        ], StringComparer.Ordinal);
    }

    public TelescopeType Type => TelescopeType.AsiAir;

    public IReadOnlySet<string> SupportedOperations { get; }

    /// <summary>
    /// The clear verb is refused because no verb has been identified to clear
    /// a calibration; every other verb has no refusal.
    /// </summary>
    public string? UnsupportedReason(string operationId) =>
        operationId == SequencerOperationIds.GuidingClearCalibration
            ? ClearCalibrationRefusal
            : null;

    /// <summary>
    /// No tuning is passed, so guiding runs on AsiAirSequencerTuning.Default.
    /// </summary>
    public IGuidingOps Create(SequencerRunContext context) =>
        new AsiAirGuidingOps(_connections, context, _loggers.CreateLogger<AsiAirGuidingOps>());
}
