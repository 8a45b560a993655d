using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace IxvoRia.Api.Drivers.StellaVita.Sequencing;

/// <summary>
/// Creates the StellaVita camera operations for the sequencer, for telescopes of type
/// <see cref="TelescopeType.StellaVita"/>.
/// </summary>
public sealed class StellaVitaCameraOpsProvider : ICameraOpsProvider
{
    /// <summary>
    /// Kept so each created operations object gets its own typed logger.
    /// </summary>
    private readonly ILoggerFactory _loggers;

    public StellaVitaCameraOpsProvider(ILoggerFactory loggers) => _loggers = loggers;

    /// <inheritdoc />
    public TelescopeType Type => TelescopeType.StellaVita;

    /// <inheritdoc />
    /// <remarks>
    /// The operation ids this provider's camera surface dispatches:
    /// <list type="bullet">
    /// <item><c>Camera.CaptureAndSave</c> sets the exposure and gain and captures the frames.</item>
    /// <item><c>Camera.SetTemperature</c> sets the cooling target AND switches the cooler on —
    /// <c>CommandType::CMD_CAMERA_SET_COOLING_TEMPERATURE</c>.</item>
    /// <item><c>Camera.ReadTemperature</c> reports the sensor — <c>CommandType::CMD_CAMERA_GET_TEMPERATURE</c>.</item>
    /// <item><c>Camera.CoolTo</c> waits for the sensor to come within tolerance of the target.</item>
    /// <item><c>Camera.Warm</c> switches the cooling off — <c>CommandType::CMD_CAMERA_SET_COOLING_ONOFF</c>.</item>
    /// <item><c>Camera.AbortExposure</c>.</item>
    /// </list>
    /// </remarks>
    public IReadOnlySet<string> SupportedOperations { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "Camera.CaptureAndSave", "Camera.SetTemperature", "Camera.ReadTemperature", "Camera.CoolTo",
        "Camera.Warm", "Camera.AbortExposure"
    };

    /// <summary>
    /// Each call makes a new operations object with its own controller connection, always on the
    /// default port, which the caller owns and disposes.
    /// </summary>
    public ICameraOps Create(SequencerRunContext context) =>
        new StellaVitaCameraOps(context, _loggers.CreateLogger<StellaVitaCameraOps>());
}
