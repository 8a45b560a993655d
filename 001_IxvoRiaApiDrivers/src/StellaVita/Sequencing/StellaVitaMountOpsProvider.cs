using IxvoRia.Api.Drivers.Sequencing;
using OperationIds = IxvoRia.Api.Drivers.Sequencing.SequencerOperations;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>Seeds slew/park/track against a StellaVita over the controller's own gRPC command set.</summary>
/// <remarks>
/// The port it reaches the controller on is the <see cref="StellaVitaSequencerConnection.GrpcPort"/> default;
/// the run's settings carry no port, because the controller serves it and nothing configures it.
/// </remarks>
[Driver(TelescopeType.StellaVita)]
[OwnsSequencerOps(typeof(IMountOps))]
public sealed class StellaVitaMountOpsProvider : IMountOpsProvider
{
    /// <summary>The notes' words for centring — carried into <see cref="CapabilityUnavailableException"/>, so the run shows them verbatim.</summary>
    internal const string CenterRefusal =
        "A StellaVita cannot plate-solve on request, so a slew to it cannot confirm where the mount actually " +
        "arrived. Switch centring off on the slew item and check the framing from the first frame, or use the " +
        "controller's own alignment routine before the run.";

    /// <summary>The notes' words for polar alignment.</summary>
    internal const string PolarAlignmentRefusal =
        "A StellaVita cannot plate-solve on request and exposes no polar alignment routine to IxvoRia, so its " +
        "polar alignment cannot be checked from here. Use the controller's own polar alignment routine before the " +
        "night.";

    /// <inheritdoc />
    public TelescopeType Type => TelescopeType.StellaVita;

    /// <inheritdoc />
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(
        [
            OperationIds.Mount.Slew,
            OperationIds.Mount.Park,
            OperationIds.Mount.Unpark,
            OperationIds.Mount.GoHome,
            OperationIds.Mount.SetTracking,
            OperationIds.Mount.Stop
        ],
        StringComparer.Ordinal);

    /// <summary>
    /// Kept only so each Create can hand its ops a logger of its own category.
    /// </summary>
    private ILoggerFactory _loggers;

    /// <summary>
    /// Resolves from <see cref="ActivatorUtilities"/> as the engine run's typed provider list is injected.
    /// </summary>
    public StellaVitaMountOpsProvider(ILoggerFactory loggers) => _loggers = loggers;

    /// <inheritdoc />
    public string? UnsupportedReason(string operationId) => operationId switch
    {
        OperationIds.Mount.Center => CenterRefusal,
        OperationIds.Mount.MeasurePolarAlignment => PolarAlignmentRefusal,
        OperationIds.Mount.ReadState => "StellaVita reports coordinates and motion but no verified tracking/pier-side state, so IxvoRia cannot safely arm a meridian watcher. Use StellaVita's own flip automation.",
        _ => null
    };

    /// <inheritdoc />
    public IMountOps Create(SequencerRunContext context) =>
        new StellaVitaMountOps(context, _loggers.CreateLogger<StellaVitaMountOps>());
}
