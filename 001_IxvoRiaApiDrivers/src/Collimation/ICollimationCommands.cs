namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// Only MountUnavailable, MountUnresponsive, MountTooFast and StarLost describe a failure;
/// NotConverged still lets the run continue.
/// </summary>
public enum CenteringOutcome
{
    /// <summary>The star was already within the advisor's tolerance when the measurement came in.</summary>
    AlreadyCentred,
    /// <summary>The centering loop walked the mount until measurements settled.</summary>
    Centred,
    /// <summary>The loop hit its bound before the star settled — the run goes on.</summary>
    NotConverged,
    /// <summary>The mount was not available, or its position could not be read.</summary>
    MountUnavailable,
    /// <summary>A move was sent but the star never appeared to follow it.</summary>
    MountUnresponsive,
    /// <summary>The mount moved too fast for the camera's pixel scale.</summary>
    MountTooFast,
    /// <summary>
    /// The star left the frame during centering.
    /// </summary>
    StarLost,
}

/// <summary>
/// A run moves through focusing, defocusing, centering and measuring, and may loop back from
/// AwaitingAdjustment; Completed, Cancelled and Failed end it.
/// </summary>
public enum CollimationPhase
{
    Focusing,
    Defocusing,
    Centering,
    Measuring,
    /// <summary>The run has the advisor's answer and is waiting for the user's screw counts before measuring again.</summary>
    AwaitingAdjustment,
    Completed,
    Cancelled,
    Failed,
}

public enum DefocusDirection
{
    Inward,
    Outward,
}
