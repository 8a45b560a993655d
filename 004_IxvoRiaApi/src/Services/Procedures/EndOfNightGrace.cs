namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// How long a run that outlives the night it started in can keep going.
/// </summary>
public static class EndOfNightGrace
{
  public const int MinimumMinutes = 0;
  /// <summary>
  /// 12 * 60 = 720 minutes, half a day. Zero is allowed and means no grace.
  /// </summary>
  public const int MaximumMinutes = 12 * 60;

  public static string? Validate(int minutes) =>
    minutes is >= MinimumMinutes and <= MaximumMinutes
      ? null
      : $"End-of-night grace must be between {MinimumMinutes} and {MaximumMinutes} minutes.";
}
