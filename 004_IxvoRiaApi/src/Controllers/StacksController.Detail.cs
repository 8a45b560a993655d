/*
 * Builds the detail response for one stack. It loads the stack with its light entries, their
 * light, flat and dark buckets, its bias assignments, and each bucket's or assignment's session
 * with its space object and telescope. A single grouped query then gathers photo statistics for
 * every bucket found. A channel info map and, for stacks linked to a collaboration project, the
 * contributors are also loaded. MapDetail combines all of these into the response, and an unknown
 * id yields 404.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

public partial class StacksController : ControllerBase
{
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        // AsSplitQuery runs one SQL query per included collection instead of a single join, so the
        // many includes do not multiply result rows.
        var stack = await _db.Stacks
            .AsSplitQuery()
            .Include(s => s.LightEntries).ThenInclude(e => e.LightBucket).ThenInclude(b => b.Session).ThenInclude(s => s.SpaceObject)
            .Include(s => s.LightEntries).ThenInclude(e => e.FlatBucket).ThenInclude(f => f.Session).ThenInclude(s => s.SpaceObject)
            .Include(s => s.LightEntries).ThenInclude(e => e.DarkBucket).ThenInclude(d => d.Session).ThenInclude(s => s.SpaceObject)
            .Include(s => s.LightEntries).ThenInclude(e => e.EntryPhotos)
            .Include(s => s.LightEntries).ThenInclude(e => e.LightBucket).ThenInclude(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(s => s.LightEntries).ThenInclude(e => e.FlatBucket).ThenInclude(f => f.Session).ThenInclude(s => s.Telescope)
            .Include(s => s.LightEntries).ThenInclude(e => e.DarkBucket).ThenInclude(d => d.Session).ThenInclude(s => s.Telescope)
            .Include(s => s.BiasAssignments).ThenInclude(a => a.BiasBucket).ThenInclude(b => b.Session).ThenInclude(s => s.SpaceObject)
            .Include(s => s.BiasAssignments).ThenInclude(a => a.Session).ThenInclude(s => s.SpaceObject)
            .Include(s => s.BiasAssignments).ThenInclude(a => a.BiasBucket).ThenInclude(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(s => s.BiasAssignments).ThenInclude(a => a.Session).ThenInclude(s => s.Telescope)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (stack is null)
            return NotFound();

        // Gather all bucket IDs for photo stat queries
        var allBucketIds = new HashSet<Guid>();
        // The HashSet collapses buckets shared between entries, so a dark bucket used by three
        // entries is queried once.
        foreach (var entry in stack.LightEntries)
        {
            // Every entry has a light bucket, while flat and dark buckets are optional.
            allBucketIds.Add(entry.LightBucketId);
            if (entry.FlatBucketId.HasValue) allBucketIds.Add(entry.FlatBucketId.Value);
            if (entry.DarkBucketId.HasValue) allBucketIds.Add(entry.DarkBucketId.Value);
        }
        foreach (var assignment in stack.BiasAssignments)
        {
            if (assignment.BiasBucketId.HasValue) allBucketIds.Add(assignment.BiasBucketId.Value);
        }

        // Buckets with no photos get no key in the resulting dictionary. The counts are, in order:
        // all photos, downloaded photos, and photos that are both approved and downloaded.
        var photoStats = await _db.Photos
            .Where(p => p.PhotoBucketId.HasValue && allBucketIds.Contains(p.PhotoBucketId.Value))
            .GroupBy(p => p.PhotoBucketId!.Value)
            .Select(g => new BucketPhotoStats(
                g.Key,
                g.Count(),
                g.Count(p => p.DownloadStatus == DownloadStatus.Downloaded),
                g.Count(p => p.IsApproved && p.DownloadStatus == DownloadStatus.Downloaded),
                g.All(p => p.Temperature.HasValue && !p.IsTemperatureManual)
                    ? g.Any()
                        ? (int?)Math.Round(g.Average(p => p.Temperature!.Value))
                        : null
                    : null,
                g.Where(p => p.DownloadStatus == DownloadStatus.Downloaded && p.ThumbnailStatus == ThumbnailStatus.Generated)
                    .OrderBy(p => p.CapturedAt)
                    .Select(p => (Guid?)p.Id)
                    .FirstOrDefault()
            ))
            .ToDictionaryAsync(s => s.BucketId);

        var allBuckets = stack.LightEntries.SelectMany(e => new PhotoBucket?[] { e.LightBucket, e.FlatBucket, e.DarkBucket })
            .Concat(stack.BiasAssignments.Select(a => a.BiasBucket))
            .Where(b => b is not null).Cast<PhotoBucket>().ToList();
        var channelMap = await Api.Services.ChannelLookupExtensions.LoadChannelInfoMapAsync(_db);

        List<StackContributorDto>? contributors = null;
        // Contributors stay null for stacks without a project. Only collaborators with a telescope
        // are listed, and the last argument flags the host.
        if (stack.CollaborationProjectId is { } pid)
        {
            contributors = await _db.Collaborators
                .Where(c => c.CollaborationProjectId == pid && c.ContributorTelescopeId != null)
                .Select(c => new StackContributorDto(c.Id, c.DisplayName, c.ContributorTelescopeId!.Value, c.Kind == CollaboratorKind.Host))
                .ToListAsync();
        }

        return Ok(MapDetail(stack, photoStats, channelMap, contributors));
    }
}
