using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace IxvoRia.Api.Services.Sequencing;

/// <summary>Reads the observing site from the telescopes a person has registered, falling back to configuration when none has one.</summary>
/// <remarks>
/// <para>
/// Only when no telescope knows a plausible site is the configured site used.
/// </para>
/// <para>
/// <b>Where the telescopes disagree about where they are the answer is nowhere</b> — a wait
/// that quietly used whichever row the database hands back first could plan for the wrong
/// night, and that would be hard to find.
/// </para>
/// </remarks>
public sealed class TelescopeSiteLocationProvider(
    IServiceScopeFactory scopes,
    ConfiguredSiteLocationProvider configured,
    ILogger<TelescopeSiteLocationProvider> log) : ISiteLocationProvider
{
    /// <summary>How close two telescopes' sites must be to count as the same place.</summary>
    /// <remarks>
    /// Half a degree is about thirty miles — far wider than any two readings of one site agree,
    /// and still far narrower than any honest difference between two sites anyone images from.
    /// </remarks>
    internal const double AgreementToleranceDeg = 0.5;

    public SiteLocation? TryGetSite()
    {
        using IServiceScope scope = scopes.CreateScope();
        // A new scope is created on every call, so the context is disposed with it and no
        // DbContext is held between calls.
        IxvoRiaDbContext db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();

        // Only plausible sites leave the query at all — one built from the literal 0.0,0.0 a
        // telescope uses to mean "unset" must not outvote the telescope that is actually set up.
        List<(string Name, SiteLocation Site)> known = [.. db.Telescopes
            .AsNoTracking()
            .Where(t => t.SiteLatitude != null && t.SiteLongitude != null)
            .OrderBy(t => t.Id)
            .Select(t => new { t.Name, LatitudeDeg = t.SiteLatitude!.Value, LongitudeDeg = t.SiteLongitude!.Value })
            .AsEnumerable()
            .Select(t => (t.Name, Site: new SiteLocation(t.LatitudeDeg, t.LongitudeDeg)))
            .Where(t => t.Site.IsPlausible)];

        // No telescope knows where it is, so the configured site is the answer.
        if (known.Count == 0)
        {
            // The configured provider may itself return null when no site is configured.
            return configured.TryGetSite();
        }

        (string first, SiteLocation firstSite) = known[0];
        // Every site is compared with the first one in Id order. Ordering by Id keeps "first" the
        // same from run to run.
        List<(string Name, SiteLocation Site)> disagreeing = [.. known.Where(s => !IsSamePlace(firstSite, s.Site))];

        if (disagreeing.Count == 0)
        {
            // The first telescope's site is returned as it stands, not an average of the agreeing
            // sites.
            return firstSite;
        }

        log.LogWarning(
            "Telescopes disagree about the observing site, so sequences that wait for an altitude "
            + "will refuse to run: '{First}' is at {FirstLat:0.###}, {FirstLon:0.###} but {Others} {Verb} elsewhere. "
            + "Make them match, or clear the ones that are wrong.",
            first, firstSite.LatitudeDeg, firstSite.LongitudeDeg,
            string.Join(", ", disagreeing.Select(d => $"'{d.Name}'")),
            disagreeing.Count == 1 ? "is" : "are");

        // Null here means the configured site is not used either, so altitude waits refuse to run.
        return null;
    }

    /// <summary>
    /// The tolerance applies to each axis on its own. A 0.4-degree difference in both latitude and
    /// longitude still counts as the same place.
    /// </summary>
    private static bool IsSamePlace(SiteLocation a, SiteLocation b)
        => Math.Abs(a.LatitudeDeg - b.LatitudeDeg) <= AgreementToleranceDeg
            && Math.Abs(a.LongitudeDeg - b.LongitudeDeg) <= AgreementToleranceDeg;
}
