// Stands in for tusdotnet.Models.DefaultTusConfiguration of the tusdotnet package.
using tusdotnet.Interfaces;
using tusdotnet.Models.Configuration;
using tusdotnet.Models.Expiration;

namespace tusdotnet.Models;

/// <summary>Configuration of one tus endpoint.</summary>
public class DefaultTusConfiguration
{
    public ITusStore Store { get; set; } = null!;

    /// <summary>Largest Upload-Length accepted; null for no limit.</summary>
    public long? MaxAllowedUploadSizeInBytes { get; set; }

    public ExpirationBase? Expiration { get; set; }

    public Events? Events { get; set; }
}
