using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
/// Supplies <see cref="NinaGuidingOps"/> to the sequence runner: start, stop and clearing the
/// calibration through NINA's guider, the dither through the PHD2 that NINA guides with.
/// </summary>
public sealed class NinaGuidingOpsProvider(ILoggerFactory loggers) : IGuidingOpsProvider
{
    public TelescopeType Type => TelescopeType.Nina;

    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(
        [
            SequencerOperationIds.GuidingStart,
            SequencerOperationIds.GuidingStop,
            SequencerOperationIds.GuidingDither,
            SequencerOperationIds.GuidingClearCalibration,
        ],
        StringComparer.Ordinal);

    public IGuidingOps Create(SequencerRunContext context) =>
        new NinaGuidingOps(context, loggers.CreateLogger<NinaGuidingOps>());
}
