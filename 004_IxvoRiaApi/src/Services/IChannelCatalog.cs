using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Channel lookup: the seeded channels, telescope filter mappings and unmapped-filter placeholders.
/// </summary>
public interface IChannelCatalog
{
    /// <summary>The id of the seeded one-shot-colour channel.</summary>
    Guid OscChannelId { get; }

    /// <summary>The channel with this id, or null.</summary>
    Channel? GetChannel(Guid? channelId);

    /// <summary>The channel an explicit telescope filter mapping names; never creates one.</summary>
    Task<Guid?> ResolveExplicitMappingAsync(Guid? telescopeId, string? rawFilter, CancellationToken ct = default);

    /// <summary>The channel for a filter: its mapping, else an unmapped placeholder (created when missing).</summary>
    Task<Guid?> ResolveOrCreateChannelIdAsync(Guid? telescopeId, string? rawFilter, PhotoType photoType, CancellationToken ct = default);
}

/// <summary>
/// Resolves a telescope's filter name to its channel through the filter mappings.
/// </summary>
public interface IChannelResolver
{
    /// <summary>The mapped channel of one filter, or null.</summary>
    Task<ChannelRef?> ResolveAsync(Guid telescopeId, string? filter, CancellationToken ct = default);

    /// <summary>The mapped channels of many (telescope, filter) pairs in one query.</summary>
    Task<IReadOnlyDictionary<(Guid TelescopeId, string Filter), ChannelRef>> ResolveBatchAsync(
        IEnumerable<(Guid TelescopeId, string Filter)> pairs, CancellationToken ct = default);
}
