using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Models;

/// <summary>
/// Physical device that serves one or more telescopes and reports which of them sent the last
/// frame.
/// </summary>
public class TelescopeController
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string Alias { get; set; } = string.Empty;

    public TelescopeType Type { get; set; } = TelescopeType.Unknown;

    public string ShareName { get; set; } = "EMMC Images";

    public string? Hostname { get; set; }

    public string? IpAddress { get; set; }

    /// <summary>
    /// The telescope most recently confirmed by an incoming frame. Identity is keyed by
    /// Telescope id rather than by device name.
    /// </summary>
    public Guid? LastTelescopeId { get; set; }

    /// <summary>
    /// Upstream capture timestamp for the frame that confirmed LastTelescopeId. Frames can
    /// arrive out of order; the capture timestamp lets the receiving end drop updates that
    /// are older than what it has already seen.
    /// </summary>
    public DateTimeOffset? LastTelescopeFrameCapturedAt { get; set; }

    /// <summary>
    /// Receiver-local instant the last accepted frame arrived. Identity only counts as
    /// confirmed when this is at or after OnlineSince.
    /// </summary>
    public DateTimeOffset? LastTelescopeFrameObservedAt { get; set; }

    /// <summary>
    /// JSON description of the INDIGO devices behind this controller. Null until reported.
    /// </summary>
    public string? IndigoDevicesJson { get; set; }

    /// <summary>
    /// Only the controller's own connection flag; a telescope's online status also depends on the
    /// identity fields below.
    /// </summary>
    public bool IsOnline { get; set; }

    public DateTimeOffset? LastSeenAt { get; set; }

    /// <summary>
    /// When the current connection was established.
    /// </summary>
    public DateTimeOffset? OnlineSince { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public string? MacAddress { get; set; }

    /// <summary>
    /// Whether the controller exposes an SMB share that can be used for transfers.
    /// </summary>
    public bool SmbShareConfigured { get; set; }

    /// <summary>
    /// Whether the exposed share is read+write as opposed to read-only.
    /// </summary>
    public bool SmbWriteAccess { get; set; }

    public string? SmbUsername { get; set; }

    /// <summary>
    /// Kept as plain text in this model, like the other stored credentials.
    /// </summary>
    public string? SmbPassword { get; set; }

    public bool RemoteAccessEnabled { get; set; } = true;

    public bool JsonRpcEnabled { get; set; } = true;
    /// <summary>
    /// JSON-RPC port; defaults to 4400.
    /// </summary>
    public int JsonRpcPort { get; set; } = 4400;

    public ICollection<Telescope> Telescopes { get; set; } = new List<Telescope>();
}
