namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// The measured star as an image, with its size and PNG-encoded bytes.
/// </summary>
public sealed record CollimationPreview(int Width, int Height, byte[] PngBytes);
