/*
 * Handles a POST that attaches light-type photo buckets to an existing stack. After validating the
 * request and stack, it drops bucket ids the stack already has, loads the remaining buckets with
 * their photos, and rejects the call if any is missing or not of type Light. For each bucket it
 * queues a stack entry carrying its default flat and dark buckets, plus one link per photo. For
 * sessions the stack has no bias assignment for yet, it queues one using the bucket gain seen most
 * often, then commits everything in one save.
 */
using System.ComponentModel.DataAnnotations;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

public partial class StacksController : ControllerBase
{
    [HttpPost("{id:guid}/lights")]
    public async Task<IActionResult> AddLights(Guid id, [FromBody] AddLightEntriesRequest request)
    {
        // A null or empty list is rejected with 400 before the database is touched.
        if (request.LightBucketIds == null || request.LightBucketIds.Count == 0)
            return BadRequest(new
            {
                error = "At least one bucket id is required"
            });

        if (!await _db.Stacks.AnyAsync(s => s.Id == id))
            return NotFound();

        // Check for existing bucket links to dedup
        var existingBucketIdSet = (await _db.StackLightEntries.AsNoTracking()
            .Where(e => e.StackId == id)
            .Select(e => e.LightBucketId)
            .ToListAsync()).ToHashSet();

        // Sessions already holding a bias assignment on this stack are collected so a second
        // assignment for the same session is never added.
        var existingSessionIdSet = (await _db.StackBiasAssignments.AsNoTracking()
            .Where(a => a.StackId == id)
            .Select(a => a.SessionId)
            .ToListAsync()).ToHashSet();

        // Filtering before Distinct means a request of [A, A, B] with A already linked yields just
        // [B].
        var newBucketIds = request.LightBucketIds
            .Where(lid => !existingBucketIdSet.Contains(lid))
            .Distinct()
            .ToList();

        // Every requested bucket is already linked, so nothing is written and repeated calls get
        // 204.
        if (newBucketIds.Count == 0)
            return NoContent();

        var buckets = await _db.PhotoBuckets
            .AsNoTracking()
            .Include(b => b.Photos)
            .Where(b => newBucketIds.Contains(b.Id))
            .ToListAsync();

        // Because newBucketIds is distinct, a lower count means at least one id has no bucket row.
        if (buckets.Count != newBucketIds.Count)
            return BadRequest(new
            {
                error = "One or more bucket IDs were not found"
            });

        var nonLight = buckets.Where(b => b.PhotoType != PhotoType.Light).ToList();
        if (nonLight.Count > 0)
            return BadRequest(new
            {
                error = "All bucket IDs must be of type Light"
            });

        // Resolve calibration bucket sets to determine which are valid
        var calibIds = buckets
            .SelectMany(b =>
                new[]
                {
                    b.DefaultFlatBucketId, b.DefaultDarkBucketId
                })
            .Where(id2 => id2.HasValue)
            .Select(id2 => id2!.Value)
            .Distinct()
            .ToList();

        // Only default flat and dark ids that still match a bucket row are kept, so an entry never
        // points at a bucket that isn't there.
        var calibBucketIdSet = calibIds.Count > 0
            ? (await _db.PhotoBuckets
                .Where(b => calibIds.Contains(b.Id))
                .Select(b => b.Id)
                .ToListAsync()).ToHashSet()
            : [];

        // Create entries
        foreach (var bucket in buckets)
        {
            // A default flat or dark id missing from calibBucketIdSet is stored as null rather
            // than rejected.
            var entry = new StackLightEntry
            {
                StackId = id,
                LightBucketId = bucket.Id,
                FlatBucketId =
                    bucket.DefaultFlatBucketId.HasValue && calibBucketIdSet.Contains(bucket.DefaultFlatBucketId.Value)
                        ? bucket.DefaultFlatBucketId
                        : null,
                DarkBucketId =
                    bucket.DefaultDarkBucketId.HasValue && calibBucketIdSet.Contains(bucket.DefaultDarkBucketId.Value)
                        ? bucket.DefaultDarkBucketId
                        : null
            };

            // Every photo in the bucket is linked and keeps its own IsApproved value.
            _db.StackLightEntries.Add(entry);

            // Auto-include all photos from this bucket
            foreach (var photo in bucket.Photos)
                _db.StackLightEntryPhotos.Add(new StackLightEntryPhoto
                {
                    StackLightEntryId = entry.Id,
                    PhotoId = photo.Id,
                    IsApproved = photo.IsApproved
                });
        }

        // Auto-assign bias for new sessions
        // Group new buckets by session
        var newSessionIds = buckets
            .Select(b => b.SessionId)
            .Distinct()
            .Where(sid => !existingSessionIdSet.Contains(sid))
            .ToList();

        // Mode gain example: buckets with gains 100, 100 and 200 in one session give 100. On a
        // tie, the gain whose group appears first wins.
        if (newSessionIds.Count > 0)
        {
            // For each new session, find the most common gain among its new buckets
            var sessionModeGains = buckets
                .Where(b => newSessionIds.Contains(b.SessionId))
                .GroupBy(b => b.SessionId)
                .ToDictionary(
                    g => g.Key,
                    g => g.GroupBy(b => b.Gain).OrderByDescending(gg => gg.Count()).First().Key);

            // Load sessions to get their defaults
            var sessions = await _db.Sessions
                .AsNoTracking()
                .Where(s => newSessionIds.Contains(s.Id))
                .Select(s => new { s.Id, s.DefaultBiasBucketId })
                .ToListAsync();

            // Load bias buckets for new sessions
            var biasBuckets = await _db.SessionBiasAssignments
                .Where(a => newSessionIds.Contains(a.SessionId))
                .Select(a => new { a.SessionId, a.Gain, a.BiasBucketId })
                .ToListAsync();

            // Sessions with no row in Sessions get no bias assignment. Each remaining session id
            // came from buckets, so the dictionary lookup below always finds a key.
            foreach (var session in sessions)
            {
                var modeGain = sessionModeGains[session.Id];
                var biasId = ResolveSessionBias(session.Id, modeGain, biasBuckets, session.DefaultBiasBucketId);

                _db.StackBiasAssignments.Add(new StackBiasAssignment
                {
                    StackId = id,
                    SessionId = session.Id,
                    BiasBucketId = biasId
                });
            }
        }

        // A single save commits entries, photo links and bias assignments together, and the
        // earlier returns leave nothing written.
        await _db.SaveChangesAsync();

        return NoContent();
    }
}
