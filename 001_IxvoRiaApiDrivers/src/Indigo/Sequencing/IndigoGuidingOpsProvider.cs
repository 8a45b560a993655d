using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Drivers.Indigo.Sequencing;

/// <summary>
/// Creates the INDIGO rig's guiding operations — one
/// <see cref="IndigoGuidingOps"/> over a lazily-opened rig session, released
/// once at the end of the run. Starting, stopping and dithering are offered;
/// clearing a calibration is reported as unsupported with its reason.
/// </summary>
public sealed class IndigoGuidingOpsProvider : IGuidingOpsProvider
{
    private readonly ILoggerFactory loggers;

    /// <summary>
    /// The same wording as the message thrown when no guider agent is found; both must be changed
    /// together.
    /// </summary>
    internal const string GuidingRefusal =
        "Guiding an INDIGO rig is run by indigo_agent_guider, and this server is not running " +
            "one. Start the guider agent and bind it to your guide camera and to whatever " +
            "accepts guide pulses, or remove the guiding items from the sequence.";

    /// <summary>
    /// The same wording as IndigoGuidingOps.ClearCalibrationAsync throws, so the reason shown
    /// before the run matches the one given at run time.
    /// </summary>
    internal const string ClearCalibrationRefusal =
        "IxvoRia knows no property of indigo_agent_guider that discards a calibration on its own. " +
            "Clear it from an INDIGO client before the run.";

    /// <summary>The rig to run guiding against, looked up by the run's controller id.</summary>
    public Func<Guid, IndigoDeviceSelection>? Selection { get; init; }

    /// <summary>
    /// Builds the provider, which offers starting, stopping and dithering.
    /// </summary>
    public IndigoGuidingOpsProvider(ILoggerFactory loggers)
    {
        this.loggers = loggers;
        // Ordinal, so operation ids have to match exactly, case included.
        this.SupportedOperations = new HashSet<string>(
            [
                "Guiding.Start",
                "Guiding.Stop",
                "Guiding.Dither"
            ],
            StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public TelescopeType Type => TelescopeType.Indigo;

    /// <inheritdoc />
    public IReadOnlySet<string> SupportedOperations { get; }

    /// <inheritdoc />
    public string? UnsupportedReason(string operationId) =>
        operationId == "Guiding.ClearCalibration" ? ClearCalibrationRefusal : null;

    /// <inheritdoc />
    public IGuidingOps Create(SequencerRunContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        ILogger<IndigoGuidingOps> log = this.loggers.CreateLogger<IndigoGuidingOps>();
        // The session and the operations share one logger, so their entries come out under the
        // IndigoGuidingOps category.
        return new IndigoGuidingOps(new IndigoRigSession(context, log)
        {
            SelectionProvider = this.Selection is null
                ? null
                : () => this.Selection(context.ControllerId)
        }, log);
    }
}
