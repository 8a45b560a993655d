namespace IxvoRia.Api.Drivers.Nina;

public interface INinaImageIngestQueue
{
    /// <summary>
    /// Queues a saved frame; ingest runs later, off the capture path.
    /// </summary>
    void Enqueue(NinaImageSaveItem item);
}

/// <summary>
/// How a completed <c>CAMERA-CAPTURE</c> relates to the capture a NINA unit is
/// currently being asked to run. The capture POST can time out while the
/// exposure keeps running on the unit, so a fresh completion from an earlier
/// capture must never be honoured as a new one.
/// </summary>
public enum NinaCaptureVerdict
{
    /// <summary>The completion is for the current capture.</summary>
    Honoured,

    /// <summary>The completion belongs to an earlier capture and must be dropped.</summary>
    TooOld,

    /// <summary>The monitor reports indeterminate now, which says nothing either way.</summary>
    Unreadable,
}
