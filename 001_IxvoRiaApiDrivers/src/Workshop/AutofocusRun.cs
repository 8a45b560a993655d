namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>An autofocus run with its measured points and curve fittings.</summary>
public sealed record AutofocusRun(
    DateTimeOffset? Timestamp,
    string? Filter,
    double? Temperature,
    string? Method,
    string Duration,
    int CalculatedPosition,
    double CalculatedValue,
    IReadOnlyList<AutofocusPoint> Points,
    IReadOnlyDictionary<string, string> Fittings,
    string? BacklashModel);
