using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Merges duplicate photo buckets within one session.
///
/// Buckets count as duplicates when they share type, channel, exposure, temperature and gain;
/// buckets without a channel must also share their filter. Exposure is ignored for flats. The
/// bucket with the lowest id is kept. The duplicate's photos are moved onto the kept bucket, and
/// the kept bucket's time range is widened to cover both.
/// A missing default dark or flat is taken from the duplicate. References to the duplicate are
/// re-pointed at the kept bucket (see <see cref="BucketReferenceRepointer.RepointAsync"/>)
/// before the duplicate is removed.
/// </summary>
public static class BucketDeduplicator
{
    /// <returns>True when any bucket was merged and removed.</returns>
    public static async Task<bool> DedupAsync(IxvoRiaDbContext db, Guid sessionId, CancellationToken ct = default)
    {
        // Photos are loaded so they can be moved onto the keeper in memory.
        var buckets = await db.PhotoBuckets
            .Where(b => b.SessionId == sessionId)
            .Include(b => b.Photos)
            .ToListAsync(ct);

        var merged = false;
        // Flats are keyed with exposure 0, so flats with different exposures merge.
        foreach (var group in buckets.GroupBy(b =>
            (b.PhotoType, b.ChannelId, b.ChannelId.HasValue ? null : b.Filter, Exposure: b.PhotoType == Models.PhotoType.Flat ? 0 : b.ExposureSeconds, b.Temperature, b.Gain)))
        {
            var ordered = group.OrderBy(b => b.Id).ToList();
            if (ordered.Count < 2) continue;
            var keeper = ordered[0];
            foreach (var dupe in ordered.Skip(1))
            {
                // ToList copies the collection first, because changing the foreign key can alter
                // dupe.Photos while it is being iterated.
                foreach (var photo in dupe.Photos.ToList()) photo.PhotoBucketId = keeper.Id;
                if (dupe.StartedAt is not null && (keeper.StartedAt is null || dupe.StartedAt < keeper.StartedAt))
                    keeper.StartedAt = dupe.StartedAt;
                if (dupe.EndedAt is not null && (keeper.EndedAt is null || dupe.EndedAt > keeper.EndedAt))
                    keeper.EndedAt = dupe.EndedAt;
                // ??= keeps any default the keeper already has. With several duplicates, the
                // lowest-id duplicate that has a default fills it.
                keeper.DefaultDarkBucketId ??= dupe.DefaultDarkBucketId;
                keeper.DefaultFlatBucketId ??= dupe.DefaultFlatBucketId;
                // Called before Remove, so references move to the keeper instead of pointing at a
                // deleted bucket.
                await BucketReferenceRepointer.RepointAsync(db, dupe.Id, keeper.Id, ct);
                db.PhotoBuckets.Remove(dupe);
                merged = true;
            }
        }

        // All changes are saved together at the end, and only when something was merged.
        if (merged)
            await db.SaveChangesAsync(ct);
        return merged;
    }
}
