using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// Supplies <see cref="AsiAirCameraOps"/> to the sequence runner, and declares
/// up front which camera verbs the device can never perform — so a sequence
/// naming one fails before the run starts rather than after the first frame.
/// </summary>
public sealed class AsiAirCameraOpsProvider : ICameraOpsProvider
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly ILoggerFactory _loggers;

    public AsiAirCameraOpsProvider(IAsiAirConnectionRegistry connections, ILoggerFactory loggers)
    {
        _connections = connections;
        _loggers = loggers;
        // Ordinal comparison: operation ids must match exactly, including case. Only the exposure
        // abort is listed; every other camera verb has an entry in Refusals instead.
        SupportedOperations = new HashSet<string>(
        [
            SequencerOperationIds.CameraAbortExposure,
        ], StringComparer.Ordinal);
    }

    /// <summary>
    /// The runner pairs this provider with AsiAir telescopes by this value.
    /// </summary>
    public TelescopeType Type => TelescopeType.AsiAir;

    public IReadOnlySet<string> SupportedOperations { get; }

    /// <summary>
    /// One user-facing sentence per camera verb, each naming the platform
    /// condition and what to do instead.
    /// </summary>
    private static readonly Dictionary<string, string> Refusals = new(StringComparer.Ordinal)
    {
        [SequencerOperationIds.CameraCaptureAndSave] =
            "IxvoRia cannot yet make an AsiAir expose AND file a frame under external " +
            "control: the exposure verb it does know is only ever used for previews, and " +
            "no verb that starts the AsiAir's own Autorun or Plan engine has been " +
            "identified. Run the capture from the AsiAir app and let IxvoRia ingest the " +
            "frames as usual, and use the sequence for the steps that do work. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.CameraSetTemperature] =
            "The AsiAir does have a camera-control setter, but the control names and " +
            "parameter grammar for cooling have never been recorded, so a sequence cannot " +
            "set a sensor temperature. Set cooling in the AsiAir app before the run. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.CameraReadTemperature] =
            "IxvoRia has no recorded verb for reading an AsiAir's sensor temperature, so " +
            "a sequence cannot wait for one. Watch it in the AsiAir app, or put a Wait of a " +
            "fixed length where the temperature wait would go. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.CameraCoolTo] =
            "The AsiAir does have a camera-control setter, but the control names and " +
            "parameter grammar for cooling have never been recorded, so a sequence cannot " +
            "set a sensor temperature. Set cooling in the AsiAir app before the run. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.CameraWarm] =
            "The AsiAir's cooling parameters are not known to IxvoRia, so a sequence " +
            "cannot warm the sensor at the end of the night. Turn the cooler off in the " +
            "AsiAir app. See docs/asiair/sequencer-protocol.md.",
    };

    /// <summary>
    /// The declared-capability reason for a refused verb, or null when the verb
    /// has no refusal.
    /// </summary>
    public string? UnsupportedReason(string operationId) =>
        Refusals.GetValueOrDefault(operationId);

    /// <summary>
    /// The exception for one refused verb, thrown from every refused method.
    /// </summary>
    internal static CapabilityUnavailableException Refuse(string operationId) =>
        CapabilityUnavailableException.ForOperation(TelescopeType.AsiAir, operationId, Refusals[operationId]);

    /// <summary>
    /// No tuning is passed, so the ops instance falls back to AsiAirSequencerTuning.Default.
    /// </summary>
    public ICameraOps Create(SequencerRunContext context) =>
        new AsiAirCameraOps(_connections, context, _loggers.CreateLogger<AsiAirCameraOps>());
}
