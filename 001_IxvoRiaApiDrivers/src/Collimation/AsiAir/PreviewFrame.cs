namespace IxvoRia.Api.Drivers.Collimation.AsiAir;

/// <summary>A decoded AsiAir preview frame.</summary>
public sealed record PreviewFrame(int Width, int Height, ushort[] Pixels);
