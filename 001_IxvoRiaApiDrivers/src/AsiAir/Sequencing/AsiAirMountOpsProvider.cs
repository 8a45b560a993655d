/*
 * Tells the sequence runner which mount steps an AsiAir can run and builds the per-run mount
 * driver. The supported steps are tracking and stop; the refusal table holds a reason for slew,
 * park, unpark, go-home, centring, polar-alignment measurement and state reads. UnsupportedReason
 * returns that reason by id, and Refuse wraps it into the exception that AsiAirMountOps throws. An
 * id in neither set gets null from UnsupportedReason. Refuse reads the table by indexer, so it
 * must only be given an id the table holds, or the dictionary lookup throws.
 */
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// Supplies <see cref="AsiAirMountOps"/> to the sequence runner, and declares
/// up front which mount verbs the device cannot perform in this build.
/// </summary>
public sealed class AsiAirMountOpsProvider : IMountOpsProvider
{
    /// <summary>
    /// The registry from which each created mount driver leases its guider-port connection; the
    /// provider itself never opens one.
    /// </summary>
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly ILoggerFactory _loggers;

    public AsiAirMountOpsProvider(IAsiAirConnectionRegistry connections, ILoggerFactory loggers)
    {
        _connections = connections;
        _loggers = loggers;
        // The supported set and the refusal table share no id, so no step is both allowed and
        // refused; ordinal comparison means ids match only with exact case.
        SupportedOperations = new HashSet<string>(
        [
            SequencerOperationIds.MountSetTracking,
            SequencerOperationIds.MountStop,
        ], StringComparer.Ordinal);
    }

    /// <summary>
    /// Fixed to AsiAir; Refuse stamps the same type onto each refusal exception it builds.
    /// </summary>
    public TelescopeType Type => TelescopeType.AsiAir;

    public IReadOnlySet<string> SupportedOperations { get; }

    /// <summary>
    /// One user-facing sentence per mount verb, each naming the platform
    /// condition and what to do instead.
    /// </summary>
    private static readonly Dictionary<string, string> Refusals = new(StringComparer.Ordinal)
    {
        [SequencerOperationIds.MountSlew] =
            "No AsiAir verb for slewing to coordinates has been identified yet, so a " +
            "sequence cannot point this mount — the AsiAir app's own goto is unaffected. " +
            "Stopping the mount and switching tracking do work from a sequence. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.MountPark] =
            "No AsiAir park verb has been identified yet, so a sequence cannot park this " +
            "mount. Park it from the AsiAir app at the end of the night. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.MountUnpark] =
            "No AsiAir unpark verb has been identified yet, so a sequence cannot unpark " +
            "this mount. Unpark it from the AsiAir app before starting. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.MountGoHome] =
            "No AsiAir go-home verb has been identified yet, so a sequence cannot send " +
            "this mount home. See docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.MountCenter] =
            "An AsiAir cannot be asked to plate-solve on demand, so a slew to it cannot " +
            "confirm where the mount actually arrived — and it has no slew verb either. " +
            "Switch centring off on the slew item and point the mount from the AsiAir app.",
        [SequencerOperationIds.MountMeasurePolarAlignment] =
            "No AsiAir verb for its polar alignment routine has been identified yet, so " +
            "IxvoRia cannot check this mount's polar alignment. Check it from the " +
            "AsiAir app's own PA tool before the night. See " +
            "docs/asiair/sequencer-protocol.md.",
        [SequencerOperationIds.MountReadState] =
            "IxvoRia cannot yet read a complete, verified AsiAir mount-state sample for " +
            "a watcher. Use the AsiAir app's own meridian-flip automation until its slew " +
            "and state protocol is confirmed.",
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
    /// Each call builds a new AsiAirMountOps with default tuning, since no tuning is passed, and a
    /// logger categorised by AsiAirMountOps; every instance it creates shares the registry given
    /// here.
    /// </summary>
    public IMountOps Create(SequencerRunContext context) =>
        new AsiAirMountOps(_connections, context, _loggers.CreateLogger<AsiAirMountOps>());
}
