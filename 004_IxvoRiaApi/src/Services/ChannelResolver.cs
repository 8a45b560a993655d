using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services;

/// <summary>
/// Resolves (telescopeId, filterName) → ChannelRef via the TelescopeFilterMapping
/// table. Used by every path that creates or imports a Shot, so the historical
/// channel of a FITS file is fixed at write time using the mapping that is
/// active that day. Subsequent mapping changes do not retroactively flip History.
/// </summary>
public sealed class ChannelResolver : IChannelResolver
{
    private readonly IxvoRiaDbContext _db;

    public ChannelResolver(IxvoRiaDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Filter values that always map to OSC / no mapping lookup. The blanks
    /// cover OSC / DSLR captures, the literal sentinel strings cover older
    /// rows.
    /// </summary>
    public static bool IsNoFilter(string? filter) =>
        string.IsNullOrWhiteSpace(filter)
        || string.Equals(filter, "None", StringComparison.OrdinalIgnoreCase)
        || string.Equals(filter, "n/a", StringComparison.OrdinalIgnoreCase);

    public async Task<ChannelRef?> ResolveAsync(Guid telescopeId, string? filter, CancellationToken ct = default)
    {
        // No-filter captures return null without a database query; matching those values is
        // case-insensitive.
        if (IsNoFilter(filter)) return null;

        // Filter names must match exactly here. If several mappings match, the row returned is not
        // defined, because no order is applied.
        var map = await _db.TelescopeFilterMappings
            .Where(m => m.TelescopeId == telescopeId && m.FilterName == filter)
            .Select(m => new { m.Channel.Code, m.Channel.Name })
            .FirstOrDefaultAsync(ct);

        return map?.Code is null ? null : new ChannelRef(map.Code, map.Name);
    }

    /// <summary>
    /// Batch resolve. Single round-trip even for a full observatory mapping
    /// (essentially unbounded), so there's no chunking here. Pairs are
    /// deduplicated before hitting the DB; caller maps back to their
    /// original key space using the returned dictionary.
    ///
    /// NoFilter pairs short-circuit client-side and never hit the DB.
    /// </summary>
    public async Task<IReadOnlyDictionary<(Guid TelescopeId, string Filter), ChannelRef>> ResolveBatchAsync(
        IEnumerable<(Guid TelescopeId, string Filter)> pairs,
        CancellationToken ct = default)
    {
        // Tuple deduplication uses default string equality, so "Ha" and "ha" stay separate pairs.
        var distinct = pairs.Where(p => !IsNoFilter(p.Filter)).Distinct().ToList();
        // Empty input, or input with only no-filter pairs, returns an empty map and skips the
        // query.
        if (distinct.Count == 0)
            return new Dictionary<(Guid, string), ChannelRef>();

        var telescopeIds = distinct.Select(p => p.TelescopeId).Distinct().ToList();
        var filterNames = distinct.Select(p => p.Filter).Distinct().ToList();

        // The query filters each column separately, so it returns the cross product. Requesting
        // (T1,Ha) and (T2,OIII) can also return (T1,OIII).
        var rows = await _db.TelescopeFilterMappings
            .Where(m => telescopeIds.Contains(m.TelescopeId) && filterNames.Contains(m.FilterName))
            .Select(m => new { m.TelescopeId, m.FilterName, m.Channel.Code, m.Channel.Name })
            .ToListAsync(ct);

        var requested = new HashSet<(Guid, string)>(distinct);
        var map = new Dictionary<(Guid, string), ChannelRef>();
        foreach (var r in rows)
        {
            var key = (r.TelescopeId, r.FilterName);
            // Drops cross-product rows that were never requested, and rows with no channel code.
            // For duplicate keys, the last row wins.
            if (r.Code is not null && requested.Contains(key))
                map[key] = new ChannelRef(r.Code, r.Name);
        }
        return map;
    }
}
