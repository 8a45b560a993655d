namespace IxvoRia.Api.Services.Sequencing;

/// <summary>Where the telescope stands, for actions that compute altitudes and meridian times.</summary>
public interface ISiteLocationProvider
{
    /// <summary>The site, or <see langword="null"/> when none is known.</summary>
    SiteLocation? TryGetSite();
}
