/*
 * Keeps a telescope's polar alignment columns on its database row. Each call opens its own scope
 * and database context, so nothing is shared between calls. ReadAsync turns the row into a
 * PolarAlignmentCheckState, and RecordAsync writes a measurement back.
 */
namespace IxvoRia.Api.Services.Procedures;

using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Keeps the polar alignment settings and measurements on the telescope's row, each call in its own scope.
/// </summary>
public sealed class PolarAlignmentCheckStore : IPolarAlignmentCheckStore
{
    private readonly IServiceScopeFactory _scopes;

    public PolarAlignmentCheckStore(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    public async Task<PolarAlignmentCheckState?> ReadAsync(Guid telescopeId, CancellationToken ct = default)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // The row is read without tracking because nothing is saved here. A missing telescope
        // returns null.
        var telescope = await db.Telescopes.AsNoTracking().SingleOrDefaultAsync(x => x.Id == telescopeId, ct);
        return telescope is null ? null : PolarAlignmentCheckState.Of(telescope);
    }

    public async Task RecordAsync(Guid telescopeId, double errorArcminutes, bool passed, DateTimeOffset measuredAt, CancellationToken ct = default)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        var telescope = db.Telescopes.Where(x => x.Id == telescopeId);

        // A pass sets CheckedAt to the same moment as MeasuredAt. A failure leaves CheckedAt
        // older, which makes LastMeasurementFailed true. For example, a pass at 10:00 followed by
        // a failure at 12:00 counts as failed.
        if (passed)
        {
            // This runs one UPDATE without loading the row. An unknown id updates nothing and
            // raises no error.
            await telescope.ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.PolarAlignmentMeasuredAt, (DateTimeOffset?)measuredAt)
                .SetProperty(x => x.PolarAlignmentErrorArcminutes, (double?)errorArcminutes)
                .SetProperty(x => x.PolarAlignmentCheckedAt, (DateTimeOffset?)measuredAt), ct);
        }
        else
        {
            await telescope.ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.PolarAlignmentMeasuredAt, (DateTimeOffset?)measuredAt)
                .SetProperty(x => x.PolarAlignmentErrorArcminutes, (double?)errorArcminutes), ct);
        }
    }
}
