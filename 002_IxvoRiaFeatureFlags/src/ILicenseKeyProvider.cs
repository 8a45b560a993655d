namespace IxvoRia.FeatureFlags;

/// <summary>
/// Abstraction over the current license-key state of the host. Implementations
/// are supplied by the host application so the feature-flag consumer can stay
/// decoupled from concrete UI services.
/// </summary>
public interface ILicenseKeyProvider
{
    /// <summary>License key reported by the licensing server, or empty when unknown.</summary>
    string CurrentLicenseKey { get; }

    /// <summary>True once the host has confirmed the license server has been reached.</summary>
    bool IsLicenseValid { get; }
}
