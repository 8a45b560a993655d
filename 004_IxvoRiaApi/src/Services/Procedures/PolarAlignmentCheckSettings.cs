namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// How closely the mount must already be aligned for a polar-alignment check to count as done,
/// and how often the check is repeated, with 0 meaning "check every time".
/// </summary>
public static class PolarAlignmentCheckSettings
{
  public const double DefaultToleranceArcminutes = 1.0;
  public const int DefaultIntervalHours = 16;

  /// <summary>The largest polar alignment error that may be allowed.</summary>
  public const double MaximumToleranceArcminutes = 60.0;

  public const int MinimumIntervalHours = 0;
  /// <summary>
  /// 365 * 24 = 8760 hours, about one year. Zero is a valid value and means the check runs every
  /// time.
  /// </summary>
  public const int MaximumIntervalHours = 365 * 24;

  /// <summary>
  /// IsFinite is checked first because NaN fails every comparison, and infinity would otherwise
  /// only be caught by the upper bound. Zero is rejected because no alignment can be that exact.
  /// </summary>
  public static string? ValidateTolerance(double arcminutes) =>
    double.IsFinite(arcminutes) && arcminutes is > 0 and <= MaximumToleranceArcminutes
      ? null
      : "The allowed polar alignment error must be more than 0 and at most " +
        $"{MaximumToleranceArcminutes:0} arcminutes.";

  public static string? ValidateInterval(int hours) =>
    hours is >= MinimumIntervalHours and <= MaximumIntervalHours
      ? null
      : "The polar alignment check interval must be between " +
        $"{MinimumIntervalHours} and {MaximumIntervalHours} hours (0 checks every time).";
}
