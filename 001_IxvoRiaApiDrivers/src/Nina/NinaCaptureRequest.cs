namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Capture request consumed by <see cref="NinaCameraDriver.CaptureFrameAsync"/>.
/// Mirrors NINA's <c>/equipment/camera/capture</c> action parameters one-for-one;
/// every property is optional so callers can supply only the fields they need.
/// Leaving an optional value null falls through to NINA's own defaults.
/// </summary>
/// <param name="Duration">Exposure time in seconds. Null defers to NINA.</param>
/// <param name="Gain">Camera gain. Null defers to NINA.</param>
/// <param name="Solve">When true, NINA runs plate solving on the new frame.</param>
/// <param name="GetResult">When true, NINA returns the solved coordinates inline.</param>
/// <param name="Resize">When true, NINA resizes the image before returning it.</param>
/// <param name="Quality">JPEG quality 0-100 (only meaningful when <see cref="ImageType"/> is JPEG).</param>
/// <param name="Size">NINA-specific resolution preset (e.g. <c>Default</c>, <c>Full</c>).</param>
/// <param name="Scale">Resize scale factor 0.0-1.0.</param>
/// <param name="Stream">When true, NINA streams the image inline in the response body rather than to a file.</param>
/// <param name="OmitImage">When true, NINA suppresses the image body but still returns metadata.</param>
/// <param name="WaitForResult">When true, NINA blocks until the capture finishes before responding.</param>
/// <param name="Save">When true, NINA saves the image to its configured directory.</param>
/// <param name="ImageType">A NINA <c>ImageTypeEnum</c> name (e.g. <c>Light</c>, <c>Bias</c>, <c>Flat</c>, <c>Dark</c>, <c>Snapshot</c>, <c>Bmp</c>).</param>
/// <param name="OnlyAwaitCaptureCompletion">When true, NINA only waits for the capture to finish (skips solve / result).</param>
/// <param name="OnlySaveRaw">When true and <see cref="Stream"/> is false, NINA saves only the raw frame.</param>
/// <param name="SkipAutoStretch">When true and <see cref="Stream"/> is false, NINA skips its auto-stretch.</param>
/// <param name="TargetName">Target name passed through for FITS metadata.</param>
public sealed record NinaCaptureRequest
{
    /// <summary>
    /// Every property is nullable so that an unset field can be told apart from an explicit false
    /// or zero; null means the caller left it to NINA.
    /// </summary>
    public double? Duration { get; init; }
    public int? Gain { get; init; }
    public bool? Solve { get; init; }
    public bool? GetResult { get; init; }
    public bool? Resize { get; init; }
    public int? Quality { get; init; }
    /// <summary>
    /// Free-form preset name, passed through as given; no check against NINA's known values happens
    /// here.
    /// </summary>
    public string? Size { get; init; }
    public double? Scale { get; init; }
    /// <summary>
    /// OnlySaveRaw and SkipAutoStretch only take effect when this is false, so setting them
    /// alongside Stream = true has no effect.
    /// </summary>
    public bool? Stream { get; init; }
    public bool? OmitImage { get; init; }
    public bool? WaitForResult { get; init; }
    public bool? Save { get; init; }
    /// <summary>
    /// Plain string rather than an enum, so a misspelt name is only caught by NINA.
    /// </summary>
    public string? ImageType { get; init; }
    /// <summary>
    /// When true, NINA skips the solve and the inline result, so Solve and GetResult have no
    /// effect.
    /// </summary>
    public bool? OnlyAwaitCaptureCompletion { get; init; }
    public bool? OnlySaveRaw { get; init; }
    public bool? SkipAutoStretch { get; init; }
    public string? TargetName { get; init; }
}
