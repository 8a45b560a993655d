namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// NINA's report of its most recent autofocus run (<c>/equipment/focuser/last-af</c>).
/// <see cref="Timestamp"/> is kept as NINA's string, so a new run shows as a changed stamp.
/// </summary>
public sealed record NinaAutoFocusRun(
    string? Timestamp,
    string? Filter,
    double? Temperature,
    string? Method,
    string Duration,
    NinaFocusPoint? CalculatedFocusPoint,
    IReadOnlyList<NinaFocusPoint>? MeasurePoints,
    Dictionary<string, string>? Fittings,
    NinaBacklashCompensation? BacklashCompensation);

/// <summary>The backlash compensation NINA applied during the run.</summary>
public sealed record NinaBacklashCompensation(string? BacklashCompensationModel);

/// <summary>
/// One entry of NINA's event-history buffer (<c>/event-history</c>): the event name, its time
/// when given, and the whole entry as raw JSON.
/// </summary>
public sealed record NinaHistoricEvent(string Event, DateTimeOffset? Time, System.Text.Json.JsonElement Raw);

/// <summary>
/// One exposure of NINA's image history (<c>/image-history?all=true</c>); <see cref="Date"/> is
/// NINA's acquisition time string.
/// </summary>
public sealed record NinaImageStatistics(
    string? Date,
    string? ImageType,
    string? Filter,
    double? ExposureTime,
    int? Gain,
    string? TargetName,
    string? Filename);
