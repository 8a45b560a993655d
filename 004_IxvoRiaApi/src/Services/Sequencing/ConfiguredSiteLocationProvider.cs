using IxvoRia.Api.Configuration;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Reports the site configured on this deployment, absent when none is set or the pair fails
/// <see cref="SiteLocation.IsPlausible"/>.
/// </summary>
public sealed class ConfiguredSiteLocationProvider : ISiteLocationProvider
{
    private IOptionsMonitor<AppSettings> _settings;

    public ConfiguredSiteLocationProvider(IOptionsMonitor<AppSettings> settings)
    {
        _settings = settings;
    }

    public SiteLocation? TryGetSite()
    {
        // CurrentValue is read on every call, so a changed setting takes effect without a restart.
        var settings = _settings.CurrentValue;
        // Both coordinates must be set; one without the other yields no site rather than a partial
        // one.
        if (settings.SiteLatitude is not { } latitude || settings.SiteLongitude is not { } longitude)
        {
            return null;
        }

        var site = new SiteLocation(latitude, longitude);
        return site.IsPlausible ? site : null;
    }
}
