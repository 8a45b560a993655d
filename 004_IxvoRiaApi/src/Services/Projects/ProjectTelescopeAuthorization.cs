using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Projects;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Procedures;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Projects;

// Whether a telescope is ready for imaging. The ProjectReadyAt timestamp is the whole rule: the
// controller must be online, and the timestamp must be no older than the controller's current
// online session, so a disconnect followed by a reconnect cannot resurrect an older readiness.
public static class ProjectTelescopeAuthorization
{
    public static bool IsReady(Telescope telescope, TelescopeController? controller)
    {
        // Both timestamps must be present; a controller never marked online or a telescope never
        // marked ready is not ready. Equal timestamps count as ready.
        return controller != null
            && TelescopeOnlineStatus.IsOnline(telescope, controller)
            && controller.OnlineSince is { } onlineSince
            && telescope.ProjectReadyAt is { } readyAt
            && readyAt >= onlineSince;
    }
}

// The read side of project telescope authorization, for the telescope-authorization endpoint. A
// one-shot read, so AsNoTracking: nothing it returns is written back, and the controller is loaded
// through the navigation property rather than an explicit second query.
public sealed class ProjectTelescopeAuthorizationReader
{
    private const string ProcedureUnreadable = "This telescope's procedure cannot be read.";

    private static readonly SequenceInstanceOrigin[] ProcedureOrigins =
    [
        SequenceInstanceOrigin.ProjectSafeIdle,
        SequenceInstanceOrigin.TelescopeGetReady,
    ];
    private readonly IxvoRiaDbContext _db;
    private readonly TelescopeProcedureResolver _procedures;
    private readonly ILogger<ProjectTelescopeAuthorizationReader> _logger;

    public ProjectTelescopeAuthorizationReader(
        IxvoRiaDbContext db,
        TelescopeProcedureResolver procedures,
        ILogger<ProjectTelescopeAuthorizationReader> logger)
    {
        _db = db;
        _procedures = procedures;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ProjectTelescopeAuthorizationDto>> ListAsync(CancellationToken ct = default)
    {
        List<Telescope> telescopes = await _db.Telescopes
            .AsNoTracking()
            .Include(x => x.TelescopeController)
            .Where(x => _db.ProjectTelescopeAssignments.Any(a =>
                a.TelescopeId == x.Id && !a.Project.IsDeleted))
            .OrderBy(x => x.Name)
            .ToListAsync(ct);

        return await DescribeAsync(telescopes, ct);
    }

    // A one-element window of the batch describe below, so single and batch cannot report
    // different runs or procedures for one telescope.
    public async Task<ProjectTelescopeAuthorizationDto> DescribeAsync(Telescope telescope, CancellationToken ct = default)
    {
        IReadOnlyList<ProjectTelescopeAuthorizationDto> described = await DescribeAsync(new[] { telescope }, ct);
        // The batch returns one entry per input telescope in input order, so index 0 is this
        // telescope.
        return described[0];
    }

    // The live runs of a batch are read once for all of it rather than once per telescope.
    public async Task<IReadOnlyList<ProjectTelescopeAuthorizationDto>> DescribeAsync(
        IReadOnlyList<Telescope> telescopes,
        CancellationToken ct = default)
    {
        Guid[] ids = telescopes.Select(x => x.Id).ToArray();
        // The run's telescope id is nullable, so the id list is widened to Guid? for Contains to
        // translate into an IN clause.
        Guid?[] nullableIds = ids.Select(id => (Guid?)id).ToArray();

        // More than one live run per telescope may exist, so FirstOrDefault picks one rather than
        // a Single() failing the whole page.
        var live = await (
            from run in _db.SequenceInstances
            where nullableIds.Contains(run.TelescopeId)
                && (run.Status == SequenceInstanceStatus.Pending || run.Status == SequenceInstanceStatus.Running)
                && ProcedureOrigins.Contains(run.Origin)
            select new { run.Id, run.SequenceId, run.TelescopeId, run.Origin, run.CreatedAt, run.StartedAt })
            .ToListAsync(ct);

        // The project assignment counts of every telescope at once.
        Dictionary<Guid, (Guid TelescopeId, int ProjectCount, int ActiveProjectCount)> counts =
            await _db.ProjectTelescopeAssignments
                .Where(x => ids.Contains(x.TelescopeId))
                .GroupBy(x => x.TelescopeId)
                .Select(g => new
                {
                    TelescopeId = g.Key,
                    ProjectCount = g.Select(x => x.ProjectId).Distinct().Count(),
                    ActiveProjectCount = g.Where(x => x.Project.Status == ImagingProjectStatus.Active).Select(x => x.ProjectId).Distinct().Count(),
                })
                .ToDictionaryAsync(x => x.TelescopeId, x => (x.TelescopeId, x.ProjectCount, x.ActiveProjectCount), ct);

        IReadOnlyDictionary<Guid, ResolvedTelescopeProcedures?> resolved = await _procedures.ResolveReadableAsync(
            ids,
            (telescopeId, ex) => _logger.LogWarning(ex,
                "The procedures of telescope {TelescopeId} cannot be read",
                telescopeId),
            ct);

        List<ProjectTelescopeAuthorizationDto> described = new(telescopes.Count);
        foreach (Telescope telescope in telescopes)
        {
            // A telescope with no assignment row leaves the tuple at its default, so both project
            // counts report as zero rather than failing.
            counts.TryGetValue(telescope.Id, out (Guid TelescopeId, int ProjectCount, int ActiveProjectCount) projectCounts);

            TelescopeController? controller = telescope.TelescopeController;
            // The indexer assumes the resolver returns an entry for every telescope passed in; a
            // missing id would throw and fail the whole batch.
            ResolvedTelescopeProcedures? procedures = resolved[telescope.Id];

            ProjectTelescopeRunDto? Render(SequenceInstanceOrigin origin)
            {
                // FirstOrDefault is needed here because several waiting runs of one origin may
                // exist for a telescope; which one is reported is not ordered.
                var row = live.FirstOrDefault(x => x.TelescopeId == telescope.Id && x.Origin == origin);

                return row is null
                    ? null
                    : new ProjectTelescopeRunDto(row.Id, row.SequenceId, row.StartedAt ?? row.CreatedAt);
            }

            ProjectTelescopeAuthorizationDto dto = new(
                telescope.Id,
                telescope.Name,
                controller?.Id,
                controller?.Name,
                TelescopeOnlineStatus.IsOnline(telescope, controller),
                ProjectTelescopeAuthorization.IsReady(telescope, controller),
                controller?.OnlineSince,
                telescope.ProjectReadyAt,
                projectCounts.ProjectCount,
                projectCounts.ActiveProjectCount,
                telescope.EndOfNightGraceMinutes,
                procedures is not null ? TelescopeProcedureSummary.Describe(procedures.StandDown) ?? string.Empty : ProcedureUnreadable,
                procedures is null ? ProcedureUnreadable : TelescopeProcedureSummary.Describe(procedures.GetReady),
                Render(SequenceInstanceOrigin.TelescopeGetReady),
                Render(SequenceInstanceOrigin.ProjectSafeIdle),
                telescope.GetReadyError,
                procedures?.GetReady is { Mode: TelescopeProcedureMode.Steps } getReady
                    && getReady.Steps.Contains("CheckPolarAlignment")
                    ? PolarAlignmentCheckState.Of(telescope).ToDto()
                    : null);

            described.Add(dto);
        }

        return described;
    }
}
