namespace IxvoRia.Api.Models;

/// <summary>
/// Maps one device filter name on one telescope to a channel.
/// </summary>
public class TelescopeFilterMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TelescopeId { get; set; }
    public Guid ChannelId { get; set; }

    /// <summary>Free-form filter name as reported by the device (e.g. "L", "R", "Red", "Slot 3").</summary>
    public string FilterName { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public Telescope? Telescope { get; set; }
    public Channel? Channel { get; set; }
}
