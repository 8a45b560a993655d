using Microsoft.Extensions.Logging;
using IxvoRia.Analysis;
using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Drivers.Workshop;
/// <summary>
/// One backfocus measurement sample for the B(pos) calibration: focuser position, the measured
/// B value, the FWHM and the number of stars measured.
/// </summary>
public record BackfocusSample(int Position, double B, double Fwhm, int Stars);
