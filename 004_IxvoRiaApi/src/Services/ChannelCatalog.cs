/*
 * Resolves and caches channel rows for photos. The cache starts with the seeded channels and grows
 * whenever a lookup reads a row from the database or resolution finds or creates an invalid
 * channel. Each method opens its own service scope to get a fresh DbContext, so the instance
 * shares only the cache and the creation lock between callers. Resolution tries an exact telescope
 * and filter mapping, then an invalid channel already holding that filter name, and only then
 * creates one.
 */
using System.Collections.Concurrent;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Api.Services;

/// <summary>
/// The single source of truth for channel lookup: a cache of the seeded rows, plus DB resolution
/// (mapping lookup → invalid-channel find-or-create → create).
/// </summary>
public sealed class ChannelCatalog(IServiceScopeFactory scopeFactory) : IChannelCatalog
{
    private readonly ConcurrentDictionary<Guid, Channel> _cache = new(SeededChannels.All.ToDictionary(c => c.Id));
    private readonly SemaphoreSlim _createLock = new(1, 1);                       // serializes invalid-channel creation

    public Guid OscChannelId => SeededChannels.OscRgbId;

    public Channel? GetChannel(Guid? channelId)
    {
        if (channelId is null) return null;
        if (_cache.TryGetValue(channelId.Value, out Channel? channel)) return channel;
        using IServiceScope scope = scopeFactory.CreateScope();
        IxvoRiaDbContext db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // On a cache miss the row is read untracked; ids not found are never cached, so an unknown
        // id hits the database on every call.
        Channel? found = db.Channels.AsNoTracking().FirstOrDefault(c => c.Id == channelId.Value);
        if (found is not null) _cache[found.Id] = found;
        return found;
    }

    public async Task<Guid?> ResolveExplicitMappingAsync(Guid? telescopeId, string? rawFilter, CancellationToken ct = default)
    {
        if (telescopeId is null) return null;                                          // no rig → no mapping
        if (ChannelResolver.IsNoFilter(rawFilter)) return null;                        // luminance/unfiltered never auto-maps
        using IServiceScope scope = scopeFactory.CreateScope();
        IxvoRiaDbContext db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        return await db.TelescopeFilterMappings
            .Where(m => m.TelescopeId == telescopeId && m.FilterName == rawFilter)
            .Select(m => (Guid?)m.ChannelId)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<Guid?> ResolveOrCreateChannelIdAsync(Guid? telescopeId, string? rawFilter, PhotoType photoType,
        CancellationToken ct = default)
    {
        // Dark and Bias frames return null before any filter check, whatever filter they carry.
        if (photoType is PhotoType.Dark or PhotoType.Bias) return null;                // not channel-grouped
        if (ChannelResolver.IsNoFilter(rawFilter)) return null;                        // luminance/unfiltered stays global
        string filter = rawFilter!;
        using IServiceScope scope = scopeFactory.CreateScope();
        IxvoRiaDbContext db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // 1) mapping (exact telescope + filter)
        Guid? mapped = await db.TelescopeFilterMappings
            .Where(m => m.TelescopeId == telescopeId && m.FilterName == filter)
            .Select(m => (Guid?)m.ChannelId)
            .FirstOrDefaultAsync(ct);
        // A mapping for this telescope wins over any invalid channel with the same filter name.
        if (mapped is not null) return mapped;

        // 2) existing invalid channel for this filter
        Guid? existing = await db.Channels.Where(c => !c.IsValid && c.FilterName == filter).Select(c => (Guid?)c.Id)
            .FirstOrDefaultAsync(ct);
        if (existing is not null) return existing;

        // 3) create one — double-checked under the lock; tolerates a concurrent-create race
        await _createLock.WaitAsync(ct);
        try
        {
            // Checked again under the lock because another caller may have created the row between
            // the first check and acquiring the lock.
            existing = await db.Channels.Where(c => !c.IsValid && c.FilterName == filter).Select(c => (Guid?)c.Id)
                .FirstOrDefaultAsync(ct);
            if (existing is not null) return existing;
            Channel invalid = new() { Code = null, IsValid = false, FilterName = filter,
                Name = $"Unmapped({filter})", Description = string.Empty, SortOrder = 1000 };
            db.Channels.Add(invalid);
            // The lock only serializes callers of this instance, so a concurrent insert elsewhere
            // can still make the save fail.
            try { await db.SaveChangesAsync(ct); }
            catch (DbUpdateException)
            {
                // Clearing the tracker drops the failed Add so later saves on this context do not
                // retry it, then the row that was saved first is read back and returned.
                db.ChangeTracker.Clear();
                Channel winner = await db.Channels.AsNoTracking().FirstAsync(c => !c.IsValid && c.FilterName == filter, ct);
                _cache[winner.Id] = winner;
                return winner.Id;
            }
            _cache[invalid.Id] = invalid;
            return invalid.Id;
        }
        finally { _createLock.Release(); }
    }
}
