/*
 * Stores the measured North and East pixel shifts per tap, plus the proven tap length.
 */
namespace IxvoRia.Api.Drivers.Collimation;

public sealed record CenteringCalibration(double Nx, double Ny, double Ex, double Ey, int TapMs = 0);
