namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>
/// Solves an in-memory frame using the sequencer controller's astrometry
/// path — no file I/O on this host.
/// </summary>
public interface IPreviewPlateSolver
{
    /// <summary>
    /// Uses the hint, focal length and pixel size to narrow the field search; all three must
    /// describe the capturing optics.
    /// </summary>
    Task<ObjectCoordinates> SolveAsync(
        byte[] image,
        ObjectCoordinates hint,
        double focalLengthMm,
        double pixelSizeMicrons,
        CancellationToken ct);
}
