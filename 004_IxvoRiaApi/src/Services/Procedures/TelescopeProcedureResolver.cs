using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Models.Procedures;
using Microsoft.EntityFrameworkCore;
namespace IxvoRia.Api.Services.Procedures;

/// One telescope's procedure for one event, as a run uses it: its mode, its step ids, the sequence it refers to and
/// what happens when a step fails.
public sealed record ResolvedTelescopeProcedure(
    TelescopeProcedureEvent Event,
    TelescopeProcedureMode Mode,
    IReadOnlyList<string> Steps,
    Guid? SequenceId,
    string? SequenceName,
    TelescopeProcedureFailurePolicy FailurePolicy,
    bool IsDefault)
{
    /// Whether the run warms the telescope after its steps.
    public bool WarmsAfterwards { get; init; }

    /// What an event runs when a telescope has no stored procedure for it: Stand Down stays in place, Get Ready has no
    /// steps of its own.
    public static ResolvedTelescopeProcedure Default(TelescopeProcedureEvent @event) => new(
        @event,
        TelescopeProcedureMode.Steps,
        @event == TelescopeProcedureEvent.StandDown
            ? ["StayInPlace"]
            : Array.Empty<string>(),
        SequenceId: null,
        SequenceName: null,
        FailurePolicy: TelescopeProcedureFailurePolicy.DoNotAuthorize,
        IsDefault: true);
}

/// Every procedure one telescope has, one per event.
public sealed record ResolvedTelescopeProcedures(
    ResolvedTelescopeProcedure GetReady,
    ResolvedTelescopeProcedure StandDown)
{
    public ResolvedTelescopeProcedure For(TelescopeProcedureEvent @event) => @event switch
    {
        TelescopeProcedureEvent.GetReady => GetReady,
        TelescopeProcedureEvent.StandDown => StandDown,
        _ => throw new ArgumentOutOfRangeException(nameof(@event), @event, null),
    };
}

/// Fetches the stored procedures of telescopes for the runner, with defaults where none are stored.
public sealed class TelescopeProcedureResolver(IxvoRiaDbContext db, ITelescopeDriverRegistry drivers)
{
    /// Warming afterwards applies to Stand Down only, and is skipped where the telescope's controller offers
    /// telescope procedures of its own.
    public static bool WarmsAfterwards(
        ITelescopeDriverRegistry drivers,
        TelescopeType? controllerType,
        TelescopeProcedureEvent @event)
    {
        ArgumentNullException.ThrowIfNull(drivers);
        // A null or None controller type counts as no controller, so Stand Down warms afterwards;
        // Get Ready never does.
        return @event == TelescopeProcedureEvent.StandDown
            && !(controllerType is { } type
                && type != TelescopeType.Unknown
                && drivers.GetDriver(type).TelescopeProceduresAvailable);
    }

    /// One telescope's procedure for the given event, or the default when none is stored.
    public async Task<ResolvedTelescopeProcedure> ResolveAsync(
        Guid telescopeId,
        TelescopeProcedureEvent @event,
        CancellationToken ct = default)
    {
        var resolved = await ResolveManyAsync([telescopeId], ct);
        // The indexer cannot miss, because ResolveManyAsync returns an entry for every requested
        // id.
        return resolved[telescopeId].For(@event);
    }

    /// Several telescopes in one query. Every requested id is in the result: its own procedures where it has rows, the
    /// default where it has none.
    public async Task<IReadOnlyDictionary<Guid, ResolvedTelescopeProcedures>> ResolveManyAsync(
        IReadOnlyCollection<Guid> telescopeIds,
        CancellationToken ct = default)
    {
        // Duplicate ids are dropped so the query and the dictionary built below see each telescope
        // once; ToDictionary would throw on a repeated key.
        var ids = telescopeIds.Distinct().ToArray();
        // The inner join to Telescopes means a procedure row whose telescope is gone is not read,
        // and such a telescope gets the default. The left join keeps rows whose sequence id is
        // null or points nowhere, leaving SequenceName null.
        var stored = await db.TelescopeProcedures
            .Where(p => ids.Contains(p.TelescopeId))
            .Join(db.Telescopes, p => p.TelescopeId, t => t.Id, (p, t) => new { p, t.Name, ControllerType = t.TelescopeController == null ? (TelescopeType?)null : t.TelescopeController.Type })
            .LeftJoin(db.Sequences, r => r.p.SequenceId, s => s.Id,
                (r, s) => new
                {
                    r.p.TelescopeId,
                    TelescopeName = r.Name,
                    r.ControllerType,
                    Procedure = r.p,
                    SequenceName = s.Name,
                })
            .ToListAsync(ct);
        var controllerTypes = await db.Telescopes
            .Where(t => ids.Contains(t.Id))
            .Select(t => new { t.Id, Type = t.TelescopeController == null ? (TelescopeType?)null : t.TelescopeController.Type })
            .ToDictionaryAsync(t => t.Id, t => t.Type, ct);

        // Keyed by the requested ids, not the stored rows, so a telescope with no rows still gets
        // an entry with both defaults.
        return ids.ToDictionary(
            telescopeId => telescopeId,
            telescopeId => new ResolvedTelescopeProcedures(
                Resolve(telescopeId, TelescopeProcedureEvent.GetReady),
                Resolve(telescopeId, TelescopeProcedureEvent.StandDown)));

        // Steps are decoded here, while the dictionary is built, so one unreadable row makes the
        // whole call throw InvalidOperationException after the query has run.
        ResolvedTelescopeProcedure Resolve(Guid telescopeId, TelescopeProcedureEvent @event)
        {
            // Only the first matching row is used if a telescope has more than one for the same
            // event.
            var row = stored.FirstOrDefault(p => p.TelescopeId == telescopeId && p.Procedure.Event == @event);
            // With no stored row the controller type comes from the telescope's own row, since no
            // Telescopes row was joined for it.
            return row is null
                ? DefaultFor(@event, controllerTypes.GetValueOrDefault(telescopeId))
                : new ResolvedTelescopeProcedure(
                    @event,
                    row.Procedure.Mode,
                    DecodeSteps(row.Procedure, row.TelescopeName),
                    row.Procedure.SequenceId,
                    row.SequenceName,
                    row.Procedure.FailurePolicy,
                    IsDefault: false)
                {
                    WarmsAfterwards = WarmsAfterwards(drivers, row.ControllerType, @event),
                };
        }
    }

    /// The default procedure for an event on a telescope with the given controller.
    public ResolvedTelescopeProcedure DefaultFor(TelescopeProcedureEvent @event, TelescopeType? controllerType) =>
        ResolvedTelescopeProcedure.Default(@event) with
        {
            WarmsAfterwards = WarmsAfterwards(drivers, controllerType, @event),
        };

    /// Every readable telescope's procedures. A telescope whose stored procedure cannot be read is reported through
    /// onUnreadable and mapped to null.
    public async Task<IReadOnlyDictionary<Guid, ResolvedTelescopeProcedures?>> ResolveReadableAsync(
        IReadOnlyCollection<Guid> telescopeIds,
        Action<Guid, InvalidOperationException>? onUnreadable = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(telescopeIds);
        try
        {
            // The fast path is one query for all ids; the fallback below costs one query per
            // telescope.
            var procedures = await ResolveManyAsync(telescopeIds, ct);
            return procedures.ToDictionary(entry => entry.Key, entry => (ResolvedTelescopeProcedures?)entry.Value);
        }
        catch (InvalidOperationException)
        {
            // One unreadable procedure spoils the whole batch without saying which telescope it belongs to, so each
            // telescope is resolved on its own and only the unreadable ones are left without procedures.
            var result = new Dictionary<Guid, ResolvedTelescopeProcedures?>(telescopeIds.Count);
            // Duplicates are dropped so each telescope is queried and reported through
            // onUnreadable at most once.
            foreach (var telescopeId in telescopeIds.Distinct())
            {
                try
                {
                    // A cancellation here is not an InvalidOperationException and so ends the
                    // whole loop rather than marking one telescope.
                    result[telescopeId] = (await ResolveManyAsync([telescopeId], ct))[telescopeId];
                }
                catch (InvalidOperationException exception)
                {
                    onUnreadable?.Invoke(telescopeId, exception);
                    result[telescopeId] = null;
                }
            }
            return result;
        }
    }

    /// Decodes the stored steps, naming the telescope whenever its list will not read.
    private static IReadOnlyList<string> DecodeSteps(TelescopeProcedure procedure, string telescopeName)
    {
        try
        {
            return TelescopeProcedureDocument.Decode(procedure.StepsJson);
        }
        catch (InvalidOperationException exception)
        {
            // The original exception stays as the inner exception, and the type is kept
            // InvalidOperationException so ResolveReadableAsync still catches it.
            throw new InvalidOperationException(
                $"The stored {procedure.Event.DisplayName()} procedure of telescope " +
                $"'{telescopeName}' cannot be read. {exception.Message}",
                exception);
        }
    }
}
