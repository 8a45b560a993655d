/*
 * Request record that pairs a telescope id with a filter name and is stamped with the UTC time at
 * construction.
 */
namespace IxvoRia.Api.Models;

public class ChannelRehomeRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TelescopeId { get; set; }
    public string FilterName { get; set; } = string.Empty;
    public DateTimeOffset RequestedAt { get; set; } = DateTimeOffset.UtcNow;
}
