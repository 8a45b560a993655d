using IxvoRia.Api.Drivers.Indigo.Equipment;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
namespace IxvoRia.Api.Drivers.Indigo.Sequencing;
/// <summary>
/// Mount operations over INDIGO for the <c>Mount.*</c> sequence items.
///
/// <c>Mount.MeasurePolarAlignment</c> is the capability this provider does not have, and it says
/// so through <see cref="UnsupportedReason"/>; see <see cref="PolarAlignmentRefusal"/>.
/// </summary>
public sealed class IndigoMountOpsProvider(ILoggerFactory loggers)
    : IMountOpsProvider, ITelescopeCapability
{
    /// <summary>
    /// Why a centring slew is refused on a server without the astrometry agent.
    /// </summary>
    internal const string CenterRefusal =
        "This INDIGO server is not running indigo_agent_astrometry, so a slew to it cannot confirm where the "
        + "mount actually arrived. Start the astrometry agent (and install index files for your field of view), "
        + "or switch centring off on the slew item.";

    /// <summary>The reason <c>Mount.MeasurePolarAlignment</c> gives.</summary>
    internal const string PolarAlignmentRefusal =
        "IxvoRia does not yet drive the INDIGO astrometry agent's polar alignment process, so this rig's polar "
        + "alignment cannot be checked from here. Run the agent's polar alignment from an INDIGO client before the "
        + "night.";

    /// <summary>The device selection of an INDIGO controller, by its id.</summary>
    public Func<Guid, IndigoDeviceSelection>? Selection { get; init; }

    /// <summary>Suppresses host ingest of plate-solve frames; handed to each mount.</summary>
    public IndigoIngestSuppression? Suppression { get; init; }

    /// <inheritdoc/>
    public TelescopeType Type => TelescopeType.Indigo;

    /// <inheritdoc/>
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "Mount.Slew",
        "Mount.Center",
        "Mount.Park",
        "Mount.Unpark",
        "Mount.GoHome",
        "Mount.SetTracking",
        "Mount.Stop",
        "Mount.ReadState",
    };

    /// <inheritdoc/>
    public string? UnsupportedReason(string operationId) =>
        operationId == "Mount.MeasurePolarAlignment" ? PolarAlignmentRefusal : null;

    /// <inheritdoc/>
    public IMountOps Create(SequencerRunContext context)
    {
        // The session and the mount share one logger, so their entries appear under the same
        // category.
        var logger = loggers.CreateLogger<IndigoMountOps>();
        return new IndigoMountOps(new IndigoRigSession(context, logger)
            {
                SelectionProvider = Selection == null ? null : () => Selection(context.ControllerId),
            }, logger)
            { Suppression = Suppression };
    }
}
