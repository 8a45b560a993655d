using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Re-points every pointer to a <see cref="Models.PhotoBucket"/> from a loser to a winner before the loser row
/// is deleted.
/// </summary>
public static class BucketReferenceRepointer
{
    /// <summary>
    /// Precondition: fromId and toId differ. Tracked changes here are not saved by this method; the
    /// caller must call SaveChangesAsync, while the ExecuteUpdate calls hit the database at once.
    /// </summary>
    public static async Task RepointAsync(IxvoRiaDbContext db, Guid fromId, Guid toId, CancellationToken ct = default)
    {
        // 1) Stack-Light: the light pointer, plus the one-entry-per-pair rule (StackId, LightBucketId). Entries that
        //    would clash collapse their constituent photos into the already-adopted entry, then the losers are removed.
        List<Models.StackLightEntry> entries = await db.StackLightEntries.Include(e => e.EntryPhotos)
            .Where(e => e.LightBucketId == fromId).ToListAsync(ct);
        foreach (Models.StackLightEntry src in entries)
        {
            // Looked up per source entry, so several losers for one stack each merge into the same
            // adopted entry.
            Models.StackLightEntry? existing = await db.StackLightEntries.Include(e => e.EntryPhotos)
                .FirstOrDefaultAsync(e => e.StackId == src.StackId && e.LightBucketId == toId, ct);
            if (existing is null)
            {
                src.LightBucketId = toId;                       // no clash: just repoint
                continue;
            }
            // A photo already in the adopted entry would duplicate the pair, so it is dropped; the
            // rest move over.
            HashSet<Guid> existingPhotos = existing.EntryPhotos.Select(p => p.PhotoId).ToHashSet();
            // ToList copies the collection because re-parenting a photo may alter src.EntryPhotos
            // during the loop.
            foreach (Models.StackLightEntryPhoto p in src.EntryPhotos.ToList())
            {
                if (existingPhotos.Contains(p.PhotoId)) db.StackLightEntryPhotos.Remove(p);
                else p.StackLightEntryId = existing.Id;
            }
            db.StackLightEntries.Remove(src);
        }

        // Remaining flat / dark / stack-bias role pointers.
        await db.StackLightEntries.Where(e => e.FlatBucketId == fromId).ExecuteUpdateAsync(s => s.SetProperty(e => e.FlatBucketId, toId), ct);
        // These bulk updates bypass the change tracker and run before the tracked removals are
        // saved.
        await db.StackLightEntries.Where(e => e.DarkBucketId == fromId).ExecuteUpdateAsync(s => s.SetProperty(e => e.DarkBucketId, toId), ct);
        await db.StackBiasAssignments.Where(a => a.BiasBucketId == fromId).ExecuteUpdateAsync(s => s.SetProperty(a => a.BiasBucketId, toId), ct);

        // 2) Session-Bias assignments: collapse on (SessionId, Gain, BiasBucketId).
        List<Models.SessionBiasAssignment> biasAssigns = await db.SessionBiasAssignments.Where(a => a.BiasBucketId == fromId).ToListAsync(ct);
        foreach (Models.SessionBiasAssignment src in biasAssigns)
        {
            // Equal SessionId and Gain with the winner bucket means a duplicate, so the loser row
            // is removed instead of repointed.
            Models.SessionBiasAssignment? existing = await db.SessionBiasAssignments.FirstOrDefaultAsync(
                a => a.SessionId == src.SessionId && a.Gain == src.Gain && a.BiasBucketId == toId, ct);
            if (existing is null) src.BiasBucketId = toId;
            else db.SessionBiasAssignments.Remove(src);
        }

        // 3) Plain pointers: Session defaults, Bucket defaults.
        await db.Sessions.Where(s => s.DefaultBiasBucketId == fromId).ExecuteUpdateAsync(s => s.SetProperty(x => x.DefaultBiasBucketId, toId), ct);
        // A bucket that pointed to the loser as its own default ends up pointing to the winner.
        await db.PhotoBuckets.Where(b => b.DefaultDarkBucketId == fromId).ExecuteUpdateAsync(s => s.SetProperty(b => b.DefaultDarkBucketId, toId), ct);
        await db.PhotoBuckets.Where(b => b.DefaultFlatBucketId == fromId).ExecuteUpdateAsync(s => s.SetProperty(b => b.DefaultFlatBucketId, toId), ct);
        // The bulk updates leave tracked buckets with the old id, so they are moved to the winner too.
        foreach (Models.PhotoBucket b in db.PhotoBuckets.Local)
        {
            if (b.DefaultDarkBucketId == fromId) b.DefaultDarkBucketId = toId;
            if (b.DefaultFlatBucketId == fromId) b.DefaultFlatBucketId = toId;
        }
    }
}
