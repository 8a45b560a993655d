using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Shared channel-info helpers: map a <see cref="Channel"/> to the DTO, and build the id→info
/// map a client needs to label its channel-capable Light Buckets.
/// </summary>
public static class ChannelLookupExtensions
{
    public static ChannelInfo ToChannelInfo(this Channel c) => new(c.Code, c.Name, c.IsValid, c.FilterName);
    /// <summary>
    /// Loads every channel, including placeholders, so any ChannelId on a bucket can be labelled.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, ChannelInfo>> LoadChannelInfoMapAsync(this IxvoRiaDbContext db, CancellationToken ct = default) =>
        await db.Channels.AsNoTracking().ToDictionaryAsync(c => c.Id, c => new ChannelInfo(c.Code, c.Name, c.IsValid, c.FilterName), ct);

    /// <summary>A bucket's display channel: its resolved channel, else pure OSC (the legacy-OSC signal), else null.</summary>
    public static ChannelInfo? ChannelFor(this IReadOnlyDictionary<Guid, ChannelInfo> channelsById, PhotoBucket bucket)
        => bucket.ChannelId is Guid id && channelsById.TryGetValue(id, out ChannelInfo? ci) ? ci
            : bucket.IsOsc ? new ChannelInfo(ChannelRefs.Osc.Code, ChannelRefs.Osc.Name, true, null) : null;
}
