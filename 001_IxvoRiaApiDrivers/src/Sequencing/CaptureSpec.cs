namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>
/// What one exposure is, with the per-frame hook a stage can set.
/// </summary>
/// <remarks>
/// The hook lets a stage do work on individual frames without the driver having to
/// know about it.
/// </remarks>
public sealed record CaptureSpec(
    double ExposureSeconds,
    int? Gain,
    string ImageType,
    string TargetName,
    int Count = 1,
    Action<int>? OnFrameCompleted = null);
