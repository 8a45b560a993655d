/*
 * Positional records holding channel, filter-to-channel mapping and master details; they carry
 * data only, and equality compares every field.
 */
namespace IxvoRia.Api.DTOs;

public record MasterInfo(int PhotoCount, bool IsBiasCalibrated, Guid? BiasBucketId, bool IsStale);

public record ChannelInfo(string Code, string Name, bool IsValid, string? FilterName);

public record ChannelDetail(Guid Id, string Code, string Name, string? Description, int SortOrder);

/// <summary>
/// Both channel codes may be null, so a filter can appear with no current or suggested channel.
/// </summary>
public record FilterMappingRow(string Filter, string? ChannelCode, string? SuggestedChannelCode);

public record SaveFilterMappingsRequest(List<FilterMappingItem> Mappings);

public record FilterMappingItem(string Filter, string ChannelCode);

/// <summary>
/// Only the channel code is carried; the filter is not part of this record.
/// </summary>
public record SaveFilterMappingRequest(string ChannelCode);

public record UnmappedSummaryResponse(List<UnmappedTelescope> Telescopes);
