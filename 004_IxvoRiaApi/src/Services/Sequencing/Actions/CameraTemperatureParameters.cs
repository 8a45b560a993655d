using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// The parameters every camera-temperature item shares, so "Set Camera Temperature" and "Wait For
/// Camera Temperature" are exactly one step seen from the two sides of time.
///
/// <para>
/// Read here rather than inside each action so that every item reads the same keys with the same
/// defaults.
/// </para>
/// </summary>
public static class CameraTemperatureParameters
{
    /// <summary>
    /// These keys are shared by every camera-temperature item; renaming one here renames it for all
    /// of them at once.
    /// </summary>
    public const string TargetTemperature = "TargetTemperatureC";
    public const string Tolerance = "ToleranceC";
    public const string TimeoutMinutes = "TimeoutMinutes";

    /// <summary>
    /// The default tolerance is written into the parameter descriptor as invariant-culture text, so
    /// "0.2" stays "0.2" on a server with a comma decimal separator.
    /// </summary>
    public const double DefaultToleranceC = 0.2;
    public const int DefaultTimeoutMinutes = 15;

    /// <summary>
    /// The target as an <c>In</c> parameter. No default: this is the one number a light-frame
    /// library cannot work out for itself, so a step that guessed at one would be guessing at the
    /// calibration.
    /// </summary>
    public static SequenceParameterDescriptor Target(string description)
        => new(TargetTemperature, ParameterDirection.In, "Double", true, null, description);

    public static SequenceParameterDescriptor ToleranceParameter()
        => new(Tolerance, ParameterDirection.In, "Double", false,
            DefaultToleranceC.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "How close counts as arrived, in degrees Celsius. Tighter for darks, where the sensor must really be at the temperature the library matches against.");

    public static SequenceParameterDescriptor TimeoutParameter()
        => new(TimeoutMinutes, ParameterDirection.In, "Int", false,
            DefaultTimeoutMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "How long to allow before giving up, in minutes.");

    public static double ReadTarget(SequenceActionContext ctx)
    {
        // A target that is present but NaN is rejected here rather than passed on, because there
        // is no sensible set-point to fall back to.
        double value = ctx.RequireInput(TargetTemperature).AsDouble();
        if (double.IsNaN(value))
        {
            throw new InvalidOperationException(
                "This item was given a target temperature that is not a number, so the camera " +
                "cannot be told what to do.");
        }
        return value;
    }

    public static double ReadTolerance(SequenceActionContext ctx)
    {
        // A missing tolerance takes the default. A supplied negative value is taken by magnitude
        // and floored at 0.01, so -0.5 becomes 0.5 and 0 becomes 0.01.
        double value = ctx.TryGetInput(Tolerance, out SequenceValue raw)
            ? raw.AsDouble()
            : DefaultToleranceC;
        // A NaN or non-positive tolerance would make "arrived" unreachable — or trivially true —
        // and either way the wait would never know the camera is anywhere near where it was
        // asked to go.
        return double.IsNaN(value) ? DefaultToleranceC : Math.Max(0.01, Math.Abs(value));
    }

    public static TimeSpan ReadTimeout(SequenceActionContext ctx)
    {
        // Zero or negative minutes is an error rather than a default, because the user asked for
        // that value explicitly.
        long minutes = ctx.TryGetInput(TimeoutMinutes, out SequenceValue raw)
            ? raw.AsInt()
            : DefaultTimeoutMinutes;
        if (minutes < 1)
        {
            throw new InvalidOperationException(
                $"A camera temperature step needs at least a minute to work in, but it was given {minutes}.");
        }
        // Capped at a day: anything longer is a configuration mistake.
        return TimeSpan.FromMinutes(Math.Min(minutes, TimeSpan.FromDays(1).TotalMinutes));
    }

    /// <summary>The parameter text of a step, the same wherever it is shown.</summary>
    public static string Describe(double target, double tolerance, TimeSpan timeout)
        => string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0:0.#} °C ±{1:0.##} (up to {2:0} minutes)",
            target, tolerance, timeout.TotalMinutes);
}
