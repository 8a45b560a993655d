namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Device information returned by the Flat Panel API.
/// </summary>
public sealed record NinaFlatDeviceInfo(
    bool Connected,
    string Name,
    string CoverState,
    bool LightOn,
    int Brightness,
    int MinBrightness,
    int MaxBrightness,
    bool SupportsOpenClose,
    bool SupportsOnOff,
    string? DisplayName = null);

/// <summary>
/// Device information returned by the Guider API.
/// </summary>
public sealed record NinaGuiderInfo(
    bool Connected,
    string State,
    double PixelScale,
    string Name);

/// <summary>
/// Device information returned by the Focuser API.
/// </summary>
public sealed record NinaFocuserInfo(
    int Position,
    bool IsMoving,
    bool IsSettling,
    double Temperature,
    bool Connected,
    string Name);

/// <summary>
/// Focus point data point for autofocus plotting.
/// </summary>
public sealed record NinaFocusPoint(
    double Position,
    double Value,
    double Error);
