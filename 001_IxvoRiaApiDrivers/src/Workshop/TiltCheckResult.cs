namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>Per-zone best position from a tilt check.</summary>
public record TiltCheckZoneResult(string Name, int BestPosition, double BestFwhm, int DeltaFromCentre);

/// <summary>
/// Summary of a tilt check: the centre's best position, the per-zone results, the spread of best
/// positions across zones in steps and a verdict text.
/// </summary>
public record TiltCheckResult(int CentreBestPosition, TiltCheckZoneResult[] Zones, int SpreadSteps, string Verdict);
