using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Procedures;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Mapping;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Procedures;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// What a telescope's visits do to the telescope around them.
///
/// These are the only two things that run on their own: standing a telescope
/// down when a visit ends, and readying it when one is about to begin. Anything
/// else a telescope should do, it does from inside a visit.
/// </summary>
[ApiController]
[Route("api/telescopes/{telescopeId:guid}/procedures")]
[ServiceFilter(typeof(ProjectsFeatureGate))]
public sealed class TelescopeProceduresController : ControllerBase
{
    /// <summary>
    /// What a summary says when one of the telescope's procedures cannot be read.
    /// The page has to put <em>something</em> in the block, and a sentence names
    /// what is wrong where a quiet blank would look like "nothing happens".
    /// </summary>
    internal const string UnreadableSummary = "This telescope's procedure cannot be read.";

    /// <summary>
    /// This array's order is the index contract for the whole controller. offered[i] from
    /// Task.WhenAll lines up with Events[i] because WhenAll keeps input order. This fixed order
    /// also makes offered[0] well defined.
    /// </summary>
    private static readonly TelescopeProcedureEvent[] Events = Enum.GetValues<TelescopeProcedureEvent>();

    private readonly IxvoRiaDbContext _db;
    private readonly TelescopeProcedureResolver _resolver;
    private readonly TelescopeProcedureCapabilityService _capabilities;
    private readonly CustomProcedureSequenceCheck _sequences;
    private readonly TelescopeProcedureWriter _writer;
    private readonly IProjectRigCapabilityProbe _rigProbes;
    private readonly IProjectSchedulerWakeSignal _wake;
    private readonly IHubContext<IxvoRiaHub> _hub;
    private readonly ITelescopeDriverRegistry _driverRegistry;
    private readonly ILogger<TelescopeProceduresController> _logger;

    public TelescopeProceduresController(
        IxvoRiaDbContext db,
        TelescopeProcedureResolver resolver,
        TelescopeProcedureCapabilityService capabilities,
        CustomProcedureSequenceCheck sequences,
        TelescopeProcedureWriter writer,
        IProjectRigCapabilityProbe rigProbes,
        IProjectSchedulerWakeSignal wake,
        IHubContext<IxvoRiaHub> hub,
        ITelescopeDriverRegistry driverRegistry,
        ILogger<TelescopeProceduresController> logger)
    {
        _db = db;
        _resolver = resolver;
        _capabilities = capabilities;
        _sequences = sequences;
        _writer = writer;
        _rigProbes = rigProbes;
        _wake = wake;
        _hub = hub;
        _driverRegistry = driverRegistry;
        _logger = logger;
    }

    /// <summary>What happens around this telescope's visits, and what the hardware will let happen.</summary>
    /// <param name="refresh">Look at the rig again rather than reuse what it said last time.</param>
    [HttpGet]
    public async Task<ActionResult<TelescopeProceduresDto>> Get(
        Guid telescopeId, [FromQuery] bool refresh = false, CancellationToken ct = default)
    {
        var telescope = await _db.Telescopes.AsNoTracking()
            .Include(x => x.TelescopeController)
            .SingleOrDefaultAsync(x => x.Id == telescopeId, ct);
        if (telescope == null)
        {
            return NotFound();
        }

        // A telescope with no controller has nothing cached to drop, so refresh then changes
        // nothing.
        if (refresh && telescope.TelescopeControllerId is { } controllerId)
        {
            _rigProbes.InvalidateController(controllerId);
        }

        // The same filters feed every event's capability query below, so they are read once.
        var filters = await TelescopeProcedureFilters.ForAsync(_db, telescope.Id, ct);

        // The capability queries do not depend on one another, so they run
        // together rather than one after the other.
        var offered = await Task.WhenAll(Events.Select(@event => _capabilities.DescribeAsync(telescope, @event, ct, filters)));

        var stored = await ReadAsync(telescope, ct);

        var procedures = new List<TelescopeProcedureDto>(Events.Length);
        // These awaits run one at a time on purpose. ToDtoAsync queries the shared DbContext, and
        // EF Core does not allow two operations at once on one context. The result list keeps the
        // order of Events.
        for (var i = 0; i < Events.Length; i++)
        {
            procedures.Add(await ToDtoAsync(telescope, stored[Events[i]], offered[i], ct));
        }

        // `Extended` is not specific to any one event, so read it off the first
        // rather than asking for it again.
        var extended = offered[0];

        return Ok(new TelescopeProceduresDto(
            telescope.Id,
            telescope.Name,
            telescope.TelescopeController?.Type.ToString(),
            TelescopeOnlineStatus.IsOnline(telescope),
            extended.Extended,
            extended.ExtendedReason,
            telescope.EndOfNightGraceMinutes,
            procedures,
            PolarAlignmentCheckState.Of(telescope).ToDto()));
    }

    /// <summary>Set what one event does. The whole shape of that event comes in the body.</summary>
    /// <remarks>
    /// The writer owns the checks on what one of these events says and the ruling
    /// on a custom reference; a refusal comes back as a conflict or a bad request.
    /// </remarks>
    [HttpPut("{event}")]
    public async Task<ActionResult<TelescopeProcedureDto>> Save(
        Guid telescopeId, TelescopeProcedureEvent @event, [FromBody] SaveTelescopeProcedureRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The telescope is loaded tracked, unlike in Get, because the writer is handed this entity
        // to save. A change to the grace minutes reaches the database through it.
        var telescope = await _db.Telescopes.Include(x => x.TelescopeController)
            .SingleOrDefaultAsync(x => x.Id == telescopeId, ct);
        if (telescope == null)
        {
            return NotFound();
        }

        var result = await _writer.SaveAsync(telescope, @event, request, ct);
        if (result.Refusal is { } refusal)
        {
            var body = new TelescopeProcedureRefusalDto(refusal.Code, refusal.Message, refusal.Problems);
            return refusal.Kind == TelescopeProcedureRefusalKind.Conflict ? Conflict(body) : BadRequest(body);
        }

        // This runs only after a save with no refusal. A refused save notifies no one and wakes no
        // schedule.
        await NotifyAndWakeAsync(telescope, result.GraceMinutesChanged, ct);

        // Filters, capabilities and rows are read again after the save. That way the returned DTO
        // shows what was actually stored, not what the request asked for.
        var filters = await TelescopeProcedureFilters.ForAsync(_db, telescope.Id, ct);
        var offered = await _capabilities.DescribeAsync(telescope, @event, ct, filters);
        var stored = await ReadAsync(telescope, ct);

        return Ok(await ToDtoAsync(telescope, stored[@event], offered, ct));
    }

    /// <summary>
    /// What each telescope is set to do on the two events it has rules on.
    ///
    /// One request for the whole fleet rather than one <c>Get</c> per telescope,
    /// so a page listing every telescope can read all the summaries at once.
    /// </summary>
    /// <remarks>
    /// The bare route below is selected over the per-telescope one by route, not
    /// by being declared first: ASP.NET rates a literal segment tighter than a
    /// parameter one, and the per-telescope route's <c>{telescopeId:guid}</c>
    /// constraint already refuses the literal.
    /// </remarks>
    [HttpGet("/api/telescopes/procedure-summaries")]
    public async Task<ActionResult<IReadOnlyList<TelescopeProcedureSummaryDto>>> Summaries(
        CancellationToken ct = default)
    {
        var telescopes = await _db.Telescopes.AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new { x.Id, x.EndOfNightGraceMinutes })
            .ToListAsync(ct);

        // One resolver pass for every telescope rather than one per telescope. A
        // telescope whose rows cannot be decoded arrives absent and is answered
        // below.
        var resolved = await ResolveAllAsync(telescopes.Select(x => x.Id).ToArray(), ct);

        return Ok(telescopes.Select(telescope =>
        {
            // A telescope whose rows cannot be decoded is answered with a sentence
            // rather than left blank: a blank would read as "this telescope does
            // nothing", which is not what is wrong.
            if (resolved[telescope.Id] is { } pair)
            {
                return new TelescopeProcedureSummaryDto(
                    telescope.Id,
                    TelescopeProcedureSummary.Describe(pair.StandDown) ?? string.Empty,
                    TelescopeProcedureSummary.Describe(pair.GetReady),
                    telescope.EndOfNightGraceMinutes);
            }

            // Both events get UnreadableSummary, because a resolver failure is per telescope, not
            // per event.
            return new TelescopeProcedureSummaryDto(
                telescope.Id, UnreadableSummary, UnreadableSummary, telescope.EndOfNightGraceMinutes);
        }).ToArray());
    }

    /// <summary>
    /// Resolves every telescope's procedures; a telescope whose rows cannot be
    /// decoded is logged and arrives absent rather than failing the whole request.
    /// </summary>
    private Task<IReadOnlyDictionary<Guid, ResolvedTelescopeProcedures>> ResolveAllAsync(
        IReadOnlyCollection<Guid> telescopeIds, CancellationToken ct) =>
        _resolver.ResolveReadableAsync(telescopeIds, (telescopeId, ex) => _logger.LogWarning(ex,
            "The procedures of telescope {TelescopeId} cannot be read", telescopeId), ct);

    /// <summary>Every event's row, or the stand-still a telescope without one behaves as.</summary>
    /// <remarks>
    /// When the resolver cannot read the telescope's procedures, this gathers the
    /// raw rows itself: an event whose step text cannot be decoded is still
    /// returned, with no steps and marked unreadable, so one bad row does not turn
    /// into an exception over every event.
    /// </remarks>
    private async Task<IReadOnlyDictionary<TelescopeProcedureEvent, StoredProcedure>> ReadAsync(
        Telescope telescope, CancellationToken ct)
    {
        try
        {
            var resolved = await _resolver.ResolveManyAsync(new[] { telescope.Id }, ct);
            var pair = resolved[telescope.Id];

            return Events.ToDictionary(
                @event => @event,
                @event => new StoredProcedure(pair.For(@event), Unreadable: false));
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex,
                "The procedures of telescope {TelescopeId} cannot be read", telescope.Id);
        }

        // The sequence name is projected through the navigation. A row with no sequence gets a
        // null name instead of a failed join.
        var rows = await _db.TelescopeProcedures.AsNoTracking()
            .Where(x => x.TelescopeId == telescope.Id)
            .Select(x => new { Row = x, SequenceName = x.Sequence == null ? null : x.Sequence.Name })
            .ToListAsync(ct);

        var stored = new Dictionary<TelescopeProcedureEvent, StoredProcedure>();
        foreach (var @event in Events)
        {
            // At most one row per event is expected. If there were more, the first one the query
            // returned would be used.
            var row = rows.FirstOrDefault(x => x.Row.Event == @event);
            if (row == null)
            {
                // An event with no row behaves as the resolver's default for the controller type.
                // That type is null when the telescope has no controller.
                stored[@event] = new StoredProcedure(_resolver.DefaultFor(
                    @event, telescope.TelescopeController?.Type), Unreadable: false);
                continue;
            }

            var unreadableSteps = false;
            IReadOnlyList<string> steps;
            try
            {
                steps = TelescopeProcedureDocument.Decode(row.Row.StepsJson);
            }
            catch (InvalidOperationException)
            {
                // A row that cannot be decoded keeps its mode, sequence and failure policy but has
                // no steps. ToDtoAsync then shows UnreadableSummary instead of describing the
                // empty list.
                steps = Array.Empty<string>();
                unreadableSteps = true;
            }

            stored[@event] = new StoredProcedure(
                new ResolvedTelescopeProcedure(
                    @event, row.Row.Mode, steps, row.Row.SequenceId, row.SequenceName,
                    row.Row.FailurePolicy, IsDefault: false)
                {
                    WarmsAfterwards = TelescopeProcedureResolver.WarmsAfterwards(
                        _driverRegistry, telescope.TelescopeController?.Type, @event),
                },
                unreadableSteps);
        }

        return stored;
    }

    private sealed record StoredProcedure(ResolvedTelescopeProcedure Procedure, bool Unreadable);

    private async Task<TelescopeProcedureDto> ToDtoAsync(
        Telescope telescope, StoredProcedure stored, TelescopeProcedureCapabilities offered, CancellationToken ct)
    {
        var procedure = stored.Procedure;

        // Problems are named only for a custom sequence.
        IReadOnlyList<string> problems = Array.Empty<string>();
        // A custom mode with no SequenceId gives exactly one fixed problem. It does not ask the
        // sequence check, which needs an id.
        if (procedure.Mode == TelescopeProcedureMode.CustomSequence)
        {
            problems = procedure.SequenceId is { } sequenceId
                ? await _sequences.CheckAsync(sequenceId, telescope.TelescopeController?.Type, ct)
                : new[]
                {
                    "This procedure is set to run a custom sequence, but none is chosen.",
                };
        }

        return new TelescopeProcedureDto(
            procedure.Event,
            procedure.Mode,
            procedure.Steps,
            procedure.SequenceId,
            procedure.SequenceName,
            problems,
            procedure.FailurePolicy,
            stored.Unreadable ? UnreadableSummary : TelescopeProcedureSummary.Describe(procedure),
            TelescopeProcedureSteps.Prelude(procedure.Event).Select(x => x.Description).ToArray(),
            TelescopeProcedureSteps.Epilogue(procedure.Event, procedure.WarmsAfterwards)
                .Select(x => x.Description).ToArray(),
            offered.Options,
            await LastRunAsync(telescope.Id, procedure.Event, ct));
    }

    /// <summary>What the last one of these said. Absent until one has run.</summary>
    /// <remarks>
    /// <c>CreatedAt</c> stands in for a missing <c>StartedAt</c>: a sequence cannot
    /// begin before it was queued, and the queue is what <c>CreatedAt</c> is.
    /// </remarks>
    private async Task<TelescopeProcedureRunDto?> LastRunAsync(
        Guid telescopeId, TelescopeProcedureEvent @event, CancellationToken ct)
    {
        // Runs are told apart only by origin. Each event therefore has to map to its own origin,
        // or one event's last run would show up under the other.
        var origin = TelescopeProcedureLauncher.OriginFor(@event);

        var instance = await _db.SequenceInstances.AsNoTracking()
            .Where(x => x.TelescopeId == telescopeId && x.Origin == origin)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Select(x => new
            {
                x.Id,
                x.SequenceId,
                x.Status,
                x.CreatedAt,
                x.StartedAt,
                x.CompletedAt,
                x.ErrorMessage,
            })
            .FirstOrDefaultAsync(ct);

        return instance == null
            ? null
            : new TelescopeProcedureRunDto(
                instance.Id,
                instance.SequenceId,
                instance.Status.ToString(),
                instance.StartedAt ?? instance.CreatedAt,
                instance.CompletedAt,
                instance.ErrorMessage);
    }

    // --------------------------------------------------------------- delivery

    /// <summary>
    /// Everything that needs to learn this telescope changed: the telescope
    /// cards, each project that could run on this telescope, and, when the grace
    /// minutes changed, everyone listening for the telescope itself.
    /// </summary>
    private async Task NotifyAndWakeAsync(Telescope telescope, bool graceMinutesChanged, CancellationToken ct)
    {
        // This goes to every client in the "all" group. Each client decides whether the telescope
        // id concerns it.
        await _hub.Clients.Group("all")
            .SendAsync("TelescopeProceduresChanged",
                new TelescopeProceduresChangedEvent(telescope.Id), ct);

        // Every project whose assignment list holds this telescope and that has
        // not been deleted.
        foreach (var projectId in await _db.ProjectTelescopeAssignments.AsNoTracking()
                     .Where(x => x.TelescopeId == telescope.Id && !x.Project.IsDeleted)
                     .Select(x => x.ProjectId)
                     .Distinct()
                     .ToListAsync(ct))
        {
            _wake.Wake(projectId, ProjectSchedulerWakeReason.ReadinessChanged);
        }

        // TelescopeChanged carries the whole telescope, so it is sent only when a telescope-level
        // field, the grace minutes, actually changed.
        if (graceMinutesChanged)
        {
            await _hub.Clients.Group("all")
                .SendAsync("TelescopeChanged",
                    telescope.ToChangedEvent(_driverRegistry), ct);
        }
    }
}
