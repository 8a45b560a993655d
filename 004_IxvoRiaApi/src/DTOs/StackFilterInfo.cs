/*
 * Describes one stack by id and name, listing its available filters, palettes and channels.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record StackFilterInfo(
    Guid StackId,
    string StackName,
    List<string> AvailableFilters,
    List<string> AvailablePalettes,
    List<ChannelInfo> AvailableChannels);
