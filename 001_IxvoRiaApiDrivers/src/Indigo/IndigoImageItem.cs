namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// One frame an INDIGO camera has announced over <c>CCD_IMAGE_FILE</c>:
/// it has been written to disk on the server, but none of its bytes have
/// been read.
/// </summary>
/// <param name="ControllerId">The controller the frame came in on.</param>
/// <param name="TelescopeId">The telescope whose camera produced it.</param>
/// <param name="StagedPath">Absolute path of the staged file, as the server reported it.</param>
/// <param name="Size">The size INDIGO carried for the image, in bytes. Taken as
/// announced rather than measured from the file.</param>
/// <param name="AnnouncedAt">When the announcement was received.</param>
public sealed record IndigoImageItem(
    Guid ControllerId, Guid TelescopeId, string StagedPath, long Size, DateTimeOffset AnnouncedAt);
