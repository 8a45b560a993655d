using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Queues photo downloads from the controllers and keeps downloaded files at their computed paths.
/// </summary>
public interface IFileDownloadService
{
    /// <summary>Queues a photo for download.</summary>
    void Enqueue(Guid photoId);

    /// <summary>Moves a downloaded photo's file to its computed path; true when it moved (caller saves).</summary>
    bool RelocatePhotoFile(Photo photo);
}
