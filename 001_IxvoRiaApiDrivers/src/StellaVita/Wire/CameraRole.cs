namespace IxvoRia.Api.Drivers.StellaVita.Wire;

/// <summary>The <c>role</c> values of the camera commands: which of the controller's cameras a command addresses.</summary>
public static class CameraRole
{
    /// <summary>The guide camera (the RTSP stream's usual source).</summary>
    public const int Guide = 0;

    /// <summary>The main imaging camera (IMAGE_CAMERA).</summary>
    public const int Master = 1;
}
