/*
 * Fills a stack's light entries from their photo buckets and adds one bias assignment per session.
 * Each entry takes its bucket's default dark and flat bucket ids only if those buckets exist in
 * the database. The entry also gets one photo row per bucket photo, carrying that photo's approval
 * flag. For bias, each session's most common gain among the given buckets is passed to
 * ResolveSessionBias with the session's default bias bucket and its loaded gain assignments. Every
 * entry's LightBucketId must be among the buckets, and the buckets' Photos must be loaded.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

public partial class StacksController : ControllerBase
{
    private async Task PopulateStackBiasAssignmentsAsync(Stack stack, List<PhotoBucket> buckets)
    {
        // Collects each distinct, non-null default flat and dark id so that one query can check
        // them all.
        var calibIds = buckets
            .SelectMany(b => new[] { b.DefaultFlatBucketId, b.DefaultDarkBucketId })
            .Where(cid => cid.HasValue)
            .Select(cid => cid!.Value)
            .Distinct()
            .ToList();

        // Skips the query when there are no ids. If a bucket defaults to dark X, which exists, and
        // flat Y, which does not, the set is {X}, so the entry gets dark X and flat null.
        var allCalibIds = calibIds.Count > 0
            ? (await _db.PhotoBuckets
                .Where(b => calibIds.Contains(b.Id))
                .Select(b => b.Id)
                .ToListAsync()).ToHashSet()
            : new HashSet<Guid>();

        foreach (var entry in stack.LightEntries)
        {
            // Throws InvalidOperationException if no bucket matches the entry.
            var bucket = buckets.First(b => b.Id == entry.LightBucketId);

            entry.DarkBucketId = bucket.DefaultDarkBucketId is not null
                && allCalibIds.Contains(bucket.DefaultDarkBucketId.Value)
                    ? bucket.DefaultDarkBucketId
                    : null;

            entry.FlatBucketId = bucket.DefaultFlatBucketId is not null
                && allCalibIds.Contains(bucket.DefaultFlatBucketId.Value)
                    ? bucket.DefaultFlatBucketId
                    : null;

            foreach (var photo in bucket.Photos)
                entry.EntryPhotos.Add(new StackLightEntryPhoto { PhotoId = photo.Id, IsApproved = photo.IsApproved });
        }

        var distinctSessionIds = buckets.Select(b => b.SessionId).Distinct().ToList();

        // Gains 100, 100 and 200 in one session give 100; on a tie, the gain seen first wins,
        // since grouping keeps first-seen order and the sort is stable.
        var sessionGains = buckets
            .GroupBy(b => b.SessionId)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(b => b.Gain).OrderByDescending(gg => gg.Count()).First().Key);

        var sessionInfos = await _db.Sessions
            .Where(s => distinctSessionIds.Contains(s.Id))
            .Select(s => new { s.Id, s.DefaultBiasBucketId })
            .ToListAsync();

        var biasAssignments = await _db.SessionBiasAssignments
            .Where(a => distinctSessionIds.Contains(a.SessionId))
            .Select(a => new { a.SessionId, a.Gain, a.BiasBucketId })
            .ToListAsync();

        // Only sessions found in the database get an assignment, and every one of them has a gain
        // because its id came from the buckets.
        foreach (var session in sessionInfos)
        {
            var gain = sessionGains[session.Id];
            var resolved = ResolveSessionBias(session.Id, gain, biasAssignments, session.DefaultBiasBucketId);
            stack.BiasAssignments.Add(new StackBiasAssignment
            {
                SessionId = session.Id,
                BiasBucketId = resolved
            });
        }
    }
}
