namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>Capture, save and temperature control of an already-connected camera.</summary>
public interface ICameraOps : IAsyncDisposable
{
    /// <summary>
    /// Captures one frame and writes it to the controller at
    /// <see cref="CaptureSpec.SavePath"/>. No file reading.
    /// </summary>
    Task CaptureAndSaveAsync(CaptureSpec spec, CancellationToken ct);

    /// <summary>
    /// Only sets the target; use CoolToAsync to wait for the sensor to settle.
    /// </summary>
    Task SetTargetTemperatureAsync(double targetC, CancellationToken ct);

    /// <summary>Returns the present sensor temperature in °C.</summary>
    Task<double> ReadTemperatureAsync(CancellationToken ct);

    /// <summary>Sets the target, cools and resolves when the sensor settles within <paramref name="toleranceC"/>.</summary>
    Task CoolToAsync(double targetC, double toleranceC, TimeSpan timeout, CancellationToken ct);

    /// <summary>Turns cooling off and lets the sensor warm to ambient.</summary>
    Task WarmAsync(CancellationToken ct);

    /// <summary>
    /// Stops the exposure that is running now; unlike StopExposure, nothing here promises to keep a
    /// partial frame.
    /// </summary>
    Task AbortExposureAsync(CancellationToken ct);
}
