using IxvoRia.Api.Drivers.Sequencing;

using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>
///     Names the NINA operations the provider can perform — a static
///     statement, true of the implementation regardless of the rig's
///     configuration.
/// </summary>
public sealed class NinaFilterWheelOpsProvider : IFilterWheelOpsProvider
{
    private readonly ILoggerFactory _loggers;

    public NinaFilterWheelOpsProvider(ILoggerFactory loggers)
    {
        _loggers = loggers;
        // Operation ids are compared ordinally, so a caller must spell them exactly as written
        // here.
        SupportedOperations = new HashSet<string>(
        [
            "FilterWheel.GetFilterNames",
            "FilterWheel.Select"
        ], StringComparer.Ordinal);
    }

    public TelescopeType Type => TelescopeType.Nina;

    public IReadOnlySet<string> SupportedOperations { get; }

    public IFilterWheelOps Create(SequencerRunContext context)
        => new NinaFilterWheelOps(context, _loggers.CreateLogger<NinaFilterWheelOps>());
}
