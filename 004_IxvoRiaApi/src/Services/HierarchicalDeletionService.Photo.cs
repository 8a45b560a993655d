using IxvoRia.Api.DTOs;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

public sealed partial class HierarchicalDeletionService
{
    /// <summary>
    /// Removes one photo: its controller original (when asked), its files and share previews, its
    /// stack-entry links and its row, then the bucket and session it leaves empty (when
    /// <paramref name="cascadeEmptyParents"/>).
    /// </summary>
    public async Task CleanupPhotoAsync(Guid id, bool deleteFromController = false, bool cascadeEmptyParents = true)
    {
        var photo = await _db.Photos.IgnoreQueryFilters()
            .Include(p => p.PhotoBucket).ThenInclude(b => b!.Session)
            .Include(p => p.Shares)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (photo == null) return;

        if (deleteFromController) await TryDeleteFromControllerAsync([photo]);
        var bucketId = photo.PhotoBucketId;
        var sessionId = photo.PhotoBucket?.SessionId ?? Guid.Empty;

        TryDeleteRel(photo.LocalPath);
        TryDeleteRel(photo.ThumbnailPath);
        foreach (var share in photo.Shares) TryDeleteAbs(SharePreviewPath(share.Token));

        await _db.StackLightEntryPhotos.Where(x => x.PhotoId == id).ExecuteDeleteAsync();
        _db.Photos.Remove(photo);
        await _db.SaveChangesAsync();
        if (bucketId.HasValue)
            await EmitAsync("PhotoDeleted", new PhotoDeletedEvent(id, bucketId.Value, sessionId, false, false));

        if (!cascadeEmptyParents || !bucketId.HasValue) return;
        await DeleteBucketIfEmptyAsync(bucketId.Value);
        await DeleteSessionIfEmptyAsync(sessionId);
    }
}
