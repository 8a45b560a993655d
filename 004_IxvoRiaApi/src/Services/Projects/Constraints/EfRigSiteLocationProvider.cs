/*
 * Reads a telescope's stored site latitude and longitude without change tracking and wraps them in
 * a SiteLocation. It returns null when the telescope is missing, a coordinate is unset, or the
 * site is not plausible.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects.Constraints;

public sealed class EfRigSiteLocationProvider : IRigSiteLocationProvider
{
    private readonly IxvoRiaDbContext _db;

    public EfRigSiteLocationProvider(IxvoRiaDbContext db)
    {
        _db = db;
    }

    public async Task<SiteLocation?> TryGetSiteAsync(
        Guid telescopeId,
        CancellationToken ct = default)
    {
        var coordinates = await _db.Telescopes
            .AsNoTracking()
            .Where(x => x.Id == telescopeId)
            .Select(x => new { x.SiteLatitude, x.SiteLongitude })
            .SingleOrDefaultAsync(ct);
        // Both coordinates must be set; a telescope with only one of them set counts as having no
        // site.
        if (coordinates?.SiteLatitude is not { } latitude
            || coordinates.SiteLongitude is not { } longitude)
        {
            return null;
        }

        var site = new SiteLocation(latitude, longitude);
        return site.IsPlausible ? site : null;
    }
}
