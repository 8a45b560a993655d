using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>
/// Registers INDIGO's camera operations under the same backend-agnostic keys
/// <see cref="Ascom.Sequencing.AscomCameraOpsProvider"/> uses.
/// </summary>
public sealed class IndigoCameraOpsProvider(ILoggerFactory loggers) : ICameraOpsProvider
{
    /// <summary>Scope ids mapped to the devices each should drive.</summary>
    public Func<Guid, IndigoDeviceSelection>? Selection { init; get; }

    /// <inheritdoc />
    public TelescopeType Type => TelescopeType.Indigo;

    /// <inheritdoc />
    public IReadOnlySet<string> SupportedOperations { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Camera.CaptureAndSave", "Camera.SetTemperature",
            "Camera.ReadTemperature", "Camera.CoolTo", "Camera.Warm",
            "Camera.AbortExposure"
        };

    /// <inheritdoc />
    public ICameraOps Create(SequencerRunContext context)
    {
        // One logger serves both the session and the ops, so their messages share a category.
        var logger = loggers.CreateLogger<IndigoCameraOps>();
        // Each Create opens a new session, which the returned ops dispose.
        return new IndigoCameraOps(new IndigoRigSession(context, logger)
        {
            SelectionProvider = Selection is null ? null : () => Selection(context.ControllerId)
        }, logger);
    }
}
