using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Sequencing.Debugging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Reads and controls runs of the sequence engine.
///
/// Lifecycle commands go through a sequence-run task lease rather than
/// straight at the engine, because a scripted sequence can legitimately take
/// minutes between two of its own steps: a short client timeout would tear
/// the controller down, EF Core rolls back its unsaved changes, and every
/// progress write after that turns into a foreign-key violation on a row that
/// no longer exists.
/// </summary>
[ApiController]
[Route("api/sequence-instances")]
[ServiceFilter(typeof(Middleware.SequencerFeatureGate))]
public class SequenceInstancesController : ControllerBase
{
    private IxvoRiaDbContext _db;

    private SequenceRunControl _control;

    private SequenceRunEvents _events;

    private ITaskQueue _tasks;

    private ILogger<SequenceInstancesController> _logger;
    private const int RecentLimit = 50;

    public SequenceInstancesController(IxvoRiaDbContext db, SequenceRunControl control, SequenceRunEvents events, ITaskQueue tasks, ILogger<SequenceInstancesController> logger)
    {
        _db = db;
        _control = control;
        _events = events;
        _tasks = tasks;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] string? status, CancellationToken ct)
    {
        // The status filter runs before Take, so it returns the 50 most recent runs with that
        // status.
        IQueryable<SequenceInstance> query = _db.SequenceInstances.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(status))
        {
            // The status is parsed before the query runs, so an unknown status is refused without
            // a database read.
            if (!Enum.TryParse<SequenceInstanceStatus>(status, ignoreCase: true, out var parsed))
            {
                return BadRequest(new { error = "Status '" + status + "' is not one of pending, running, paused, succeeded, failed, canceled." });
            }
            query = query.Where(r => r.Status == parsed);
        }
        List<SequenceInstance> instances = await query.OrderByDescending(r => r.StartedAt).Take(RecentLimit).ToListAsync(ct);
        IReadOnlyList<SequenceInstanceDto> result = instances.Select(r => SequenceRunDtoMapper.ToDto(r)).ToList();
        return Ok(result);
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.AsNoTracking().Include(i => i.ProjectExecution)
            .FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        List<SequenceStepRun> steps = await _db.SequenceStepRuns.AsNoTracking().Where((SequenceStepRun s) => s.InstanceId == id)
            .OrderBy((SequenceStepRun s) => s.Seq)
            .ToListAsync(ct);
        List<SequenceWatcherRun> watchers = await _db.SequenceWatcherRuns.AsNoTracking().Where((SequenceWatcherRun w) => w.InstanceId == id)
            .OrderBy((SequenceWatcherRun w) => w.TriggeredAt)
            .ToListAsync(ct);
        return Ok(new SequenceInstanceDetailDto(
            SequenceRunDtoMapper.ToDto(instance),
            instance.DefinitionSnapshotJson,
            [.. steps.Select(s => SequenceRunDtoMapper.ToDto(s))],
            [.. watchers.Select(w => SequenceRunDtoMapper.ToDto(w))]));
    }

    [HttpGet("{id:guid}/steps/{stepRunId:guid}/photos")]
    public async Task<IActionResult> GetStepPhotos(Guid id, Guid stepRunId, CancellationToken ct)
    {
        if (!await _db.SequenceStepRuns.AsNoTracking().AnyAsync((SequenceStepRun s) => s.Id == stepRunId && s.InstanceId == id, ct))
        {
            return NotFound(new
            {
                error = "That step is not part of this run — it may belong to another run, or its history may have been cleaned up."
            });
        }
        // The photos attributed to one step run are what the run's thumbnail
        // strip shows when a row is expanded, so this is the operator's only
        // way back to an individual image — the gallery is filtered by target,
        // and a filter target names a *planned* item that repeated or loop
        // rows all share.
        //
        // Photo.Id is the last tie-break, and it is what keeps the order
        // stable: CapturedAt can come from EXIF, so two frames shot in the
        // same second — which a camera does with a fast exposure — tie, and
        // a poll between two requests could otherwise shuffle them.
        // Id is a uuid — there is no raw column order to depend on, so the
        // tie-break holds however the provider collates the column.
        List<SequenceStepPhotoDto> photos = await _db.Photos.AsNoTracking().Where((Photo p) => p.SequenceStepRunId == stepRunId).OrderBy((Photo p) => p.CapturedAt).ThenBy((Photo p) => p.DiscoveredAt)
            .ThenBy((Photo p) => p.Id)
            .Select((Photo p) => new SequenceStepPhotoDto(p.Id, p.FileName, p.CapturedAt, p.DiscoveredAt, p.ThumbnailStatus == ThumbnailStatus.Generated, p.DownloadStatus == DownloadStatus.Downloaded, p.DownloadStatus, p.ThumbnailStatus))
            .ToListAsync(ct);
        return Ok(photos);
    }

    /// <summary>
    /// Asks a running sequence to pause. The engine finishes the step it is on
    /// first — pausing mid-exposure would leave the camera working while the
    /// page says it has stopped.
    /// </summary>
    [HttpPost("{id:guid}/pause")]
    public async Task<IActionResult> Pause(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.AsNoTracking().FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        if (instance.Status != SequenceInstanceStatus.Running)
        {
            return Conflict(new
            {
                error = "Only a running sequence can be paused, and this run is " + Describe(instance.Status) + "."
            });
        }
        // The pause is only requested here; the returned DTO is re-read from the database and may
        // still show Running until the engine finishes its current step.
        await _control.RequestPauseAsync(id, ct);
        SequenceInstanceDto? dto = await PublishAsync(id, ct);
        return Accepted(dto);
    }

    [HttpPost("{id:guid}/resume")]
    public async Task<IActionResult> Resume(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.Include(i => i.ProjectExecution).FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        if (instance.Status != SequenceInstanceStatus.Paused)
        {
            return Conflict(new
            {
                error = "Only a paused sequence can be resumed, and this run is " + Describe(instance.Status) + "."
            });
        }
        bool stepping;
        if (instance.DebugMode)
        {
            DebugPause? paused = SequenceDebugState.Parse(instance.DebugStateJson).Paused;
            // Only a breakpoint hit or a completed step resumes with Continue; any other debug
            // pause, or no pause at all, passes null to the lease, which then resumes with the
            // enum's default.
            switch (paused?.Reason)
            {
                case DebugPauseReason.Breakpoint:
                case DebugPauseReason.Step:
                    stepping = true;
                    break;
                default:
                    stepping = false;
                    break;
            }
        }
        else
        {
            stepping = false;
        }
        return await LeaseAsync(instance, "resumed", ct, stepping ? DebugResume.Continue : null);
    }

    /// <summary>
    /// Lets a run stopped by a breakpoint carry on. On a sequence step this
    /// mints a new lease and restarts the engine's walk — the thing that
    /// restarts a paused run; on a script step it hands the command to the
    /// script session, which resumes the script where it stopped. The operator
    /// does not have to know which of the two applies, and a script has no
    /// engine walk of its own to restart.
    /// </summary>
    [HttpPost("{id:guid}/debug/continue")]
    public Task<IActionResult> DebugContinue(Guid id, CancellationToken ct)
    {
        return ResumeDebugAsync(id, DebugResume.Continue, "continued", ct);
    }

    /// <summary>
    /// Moves the run on by one step and pauses again — inside a script, by
    /// one code line.
    /// </summary>
    [HttpPost("{id:guid}/debug/step")]
    public Task<IActionResult> DebugStep(Guid id, CancellationToken ct)
    {
        return ResumeDebugAsync(id, DebugResume.Step, "stepped", ct);
    }

    [HttpPut("{id:guid}/debug/breakpoints")]
    public async Task<IActionResult> UpdateDebugBreakpoints(Guid id, [FromBody] UpdateDebugBreakpointsRequest request, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.Include(i => i.ProjectExecution).FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        if (!instance.DebugMode)
        {
            return Conflict(new
            {
                error = "This run was not started in debug mode, so it has no breakpoints to change."
            });
        }
        if (SequenceInstanceStatuses.IsTerminal(instance.Status))
        {
            return Conflict(new
            {
                error = "This run is " + Describe(instance.Status) + "."
            });
        }
        SequenceDebugState state = SequenceDebugState.Parse(instance.DebugStateJson);
        IReadOnlyList<Guid>? itemBreakpoints = request?.ItemBreakpoints;
        if (itemBreakpoints != null)
        {
            // Item breakpoints are replaced wholesale, with duplicates removed; a request that
            // leaves this field out keeps the existing set, while an empty list clears it.
            state = state with
            {
                ItemBreakpoints = [.. itemBreakpoints.Distinct()]
            };
        }
        // Muted only changes when the request carries a value, so leaving it out keeps the current
        // setting.
        if (request?.Muted is bool muted)
        {
            state = state with
            {
                Muted = muted
            };
        }
        Dictionary<Guid, int[]>? scriptBreakpoints = request?.ScriptBreakpoints;
        if (scriptBreakpoints != null)
        {
            // Script breakpoints are merged per item: items absent from the request keep their
            // lines, an item sent with null or no lines loses its entry, and a sent item's lines
            // replace the old ones.
            Dictionary<string, ScriptBreakpointSet> kept = new Dictionary<string, ScriptBreakpointSet>(state.ScriptBreakpoints);
            foreach ((Guid itemId, int[]? lineNumbers) in scriptBreakpoints)
            {
                string key = itemId.ToString();
                if (lineNumbers == null || lineNumbers.Length <= 0)
                {
                    kept.Remove(key);
                    continue;
                }
                // Non-positive line numbers are dropped, and the rest are deduplicated and sorted,
                // e.g. [5, 0, 3, 5] becomes [3, 5]. If every number is non-positive, an empty set
                // is still stored under the item rather than removed.
                kept[key] = new ScriptBreakpointSet([.. lineNumbers.Where(l => l > 0).Distinct().Order()], null);
            }
            state = state with
            {
                ScriptBreakpoints = kept
            };
        }
        instance.DebugStateJson = state.Serialize();
        // The instance was loaded with tracking, so this saves the new debug state; the DTO is
        // built from the same in-memory entity, which the next line broadcasts.
        await _db.SaveChangesAsync(ct);
        SequenceInstanceDto dto = SequenceRunDtoMapper.ToDto(instance);
        await _events.InstanceUpdatedAsync(dto, ct);
        return Ok(dto);
    }

    private async Task<IActionResult> ResumeDebugAsync(Guid id, DebugResume resume, string what, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.Include(i => i.ProjectExecution).FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        if (!instance.DebugMode)
        {
            return Conflict(new
            {
                error = "This run was not started in debug mode."
            });
        }
        SequenceDebugState state = SequenceDebugState.Parse(instance.DebugStateJson);
        DebugPause? paused = state.Paused;
        // A pause inside a script is handed to the live script session before any status check,
        // because the script stops on a code line while the run itself may not be in the Paused
        // state; a lease here would restart the engine walk over the script instead of resuming
        // it.
        if (paused != null && paused.Kind == DebugPauseKind.Script)
        {
            // Step maps to StepInto so a sequence-level Step on a script line moves exactly one
            // code line; anything else continues the script.
            return await ForwardToSessionAsync(instance, resume == DebugResume.Step ? DebugCommandKind.StepInto : DebugCommandKind.Continue, ct);
        }
        if (instance.Status != SequenceInstanceStatus.Paused)
        {
            return Conflict(new
            {
                error = $"This run is {Describe(instance.Status)}, so there is nothing to {what.TrimEnd('d', 'e')} from."
            });
        }
        return await LeaseAsync(instance, what, ct, resume);
    }

    /// <summary>
    /// Delivers a stepping command to the script session parked inside the
    /// run, if there is one still there, and publishes the run's state.
    /// </summary>
    private async Task<IActionResult> ForwardToSessionAsync(SequenceInstance instance, DebugCommandKind kind, CancellationToken ct)
    {
        SequenceDebugSession? session = _control.TryGetDebugSession(instance.Id);
        // Post returning false is treated the same as no session: the session has left its parked
        // line, so the command has nothing to act on.
        if (session == null || !session.Post(new DebugCommand(kind, null, null, "")))
        {
            return Conflict(new
            {
                error = "That script is no longer paused — the run may have been restarted. Reload the page to see where it is now."
            });
        }
        SequenceInstanceDto? dto = await PublishAsync(instance.Id, ct);
        if (dto != null)
        {
            return Accepted(dto);
        }
        return NotFound();
    }

    /// <summary>
    /// Asks a script session stopped on a line to move exactly one code line.
    /// </summary>
    [HttpPost("{id:guid}/debug/step-into")]
    public Task<IActionResult> DebugStepInto(Guid id, CancellationToken ct)
    {
        return ScriptCommandAsync(id, DebugCommandKind.StepInto, ct);
    }

    /// <summary>
    /// Asks a script session stopped on a line to move one code line without
    /// descending into a call.
    /// </summary>
    [HttpPost("{id:guid}/debug/step-over")]
    public Task<IActionResult> DebugStepOver(Guid id, CancellationToken ct)
    {
        return ScriptCommandAsync(id, DebugCommandKind.StepOver, ct);
    }

    /// <summary>
    /// Asks a script session stopped on a line to run out of the current
    /// function to the next line its caller stops on.
    /// </summary>
    [HttpPost("{id:guid}/debug/step-out")]
    public Task<IActionResult> DebugStepOut(Guid id, CancellationToken ct)
    {
        return ScriptCommandAsync(id, DebugCommandKind.StepOut, ct);
    }

    /// <summary>
    /// The script's call stack behind the breakpoint the run is stopped on,
    /// with the item and line it is parked on.
    /// </summary>
    [HttpGet("{id:guid}/debug/frames")]
    public async Task<IActionResult> DebugFrames(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.AsNoTracking().FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        SequenceDebugSession? session = _control.TryGetDebugSession(id);
        if (session == null || !session.IsParked)
        {
            return Conflict(new
            {
                error = "This run is not stopped inside a script."
            });
        }
        // Guid.Empty and line 0 are what the response carries when the session has no item or line
        // at that moment.
        return Ok(new DebugFramesResponse(session.ItemId ?? Guid.Empty, session.Line ?? 0, session.Frames));
    }

    /// <summary>
    /// Evaluates one watch/console expression against the parked script,
    /// under a ten-second wall-clock budget.
    /// </summary>
    [HttpPost("{id:guid}/debug/evaluate")]
    public async Task<IActionResult> DebugEvaluate(Guid id, [FromBody] DebugEvaluateRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request?.Expression))
        {
            return BadRequest(new
            {
                error = "There is nothing to evaluate."
            });
        }
        SequenceDebugSession? session = _control.TryGetDebugSession(id);
        if (session == null || !session.IsParked)
        {
            return Conflict(new
            {
                error = "This run is not stopped inside a script."
            });
        }
        // The ten-second budget bounds the wall-clock wait for the evaluation; the request token
        // can end it earlier.
        DebugEvaluation result = await session.EvaluateAsync(request.Expression, TimeSpan.FromSeconds(10L), ct);
        return Ok(new DebugEvaluateResponse(result.Value, result.Error));
    }

    private async Task<IActionResult> ScriptCommandAsync(Guid id, DebugCommandKind kind, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.Include(i => i.ProjectExecution).FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        if (!instance.DebugMode)
        {
            return Conflict(new
            {
                error = "This run was not started in debug mode."
            });
        }
        SequenceDebugState state = SequenceDebugState.Parse(instance.DebugStateJson);
        DebugPause? paused = state.Paused;
        // Code-line commands need a script pause; a sequence-level pause or none at all is refused
        // instead of being turned into a sequence step.
        if (paused == null || paused.Kind != DebugPauseKind.Script)
        {
            return Conflict(new
            {
                error = "Stepping through code needs the run to be stopped inside a script. Use Step to move one whole sequence step at a time."
            });
        }
        return await ForwardToSessionAsync(instance, kind, ct);
    }

    /// <summary>
    /// Starts a failed run again at the step that failed. A normal <c>start</c>
    /// re-plans the whole sequence from its first step — which would re-run the
    /// exposures and slews that already succeeded — so this just points the
    /// engine at the run's own failed row and lets the walk resume from there.
    /// </summary>
    [HttpPost("{id:guid}/resume-from-failed")]
    public async Task<IActionResult> ResumeFromFailed(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.Include(i => i.ProjectExecution).FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        if (instance.Status != SequenceInstanceStatus.Failed)
        {
            return Conflict(new
            {
                error = "Only a failed run can be restarted from its failed step, and this run is " + Describe(instance.Status) + "."
            });
        }
        // When a run has more than one failed step row, the one with the highest Seq is taken, the
        // latest failure in walk order. If none is found, NextItemId stays as it was and the walk
        // resumes from wherever it last pointed.
        Guid? failedItemId = await _db.SequenceStepRuns.AsNoTracking()
            .Where((SequenceStepRun s) => s.InstanceId == id && s.Status == SequenceStepStatus.Failed)
            .OrderByDescending((SequenceStepRun s) => s.Seq)
            .Select((SequenceStepRun s) => s.ItemId)
            .FirstOrDefaultAsync(ct);
        if (failedItemId is Guid itemId)
        {
            instance.NextItemId = itemId;
        }
        // Cleared so the restarted run no longer shows as ended or carries the old error while the
        // new lease runs.
        instance.CompletedAt = null;
        instance.ErrorMessage = null;
        return await LeaseAsync(instance, "restarted from its failed step", ct);
    }

    /// <summary>
    /// Asks the run to stop. Asking, rather than deleting the instance under a
    /// live engine: the engine only notices between steps, and writing from two
    /// places at once is how a run ends up neither running nor recorded.
    /// </summary>
    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.AsNoTracking().FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return NotFound();
        }
        // Cancelling an ended run succeeds with nothing to do, so repeated or late cancel clicks
        // are not errors.
        if (SequenceInstanceStatuses.IsTerminal(instance.Status))
        {
            return NoContent();
        }
        await _control.RequestCancelAsync(id, ct);
        // A paused run has no engine walk to notice the cancel request between steps, so its row
        // is moved to Canceled directly. The Paused condition in the filter makes this a no-op if
        // the run was resumed between the read above and this update.
        if (instance.Status == SequenceInstanceStatus.Paused)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            await _db.SequenceInstances.Where((SequenceInstance i) => i.Id == id && i.Status == SequenceInstanceStatus.Paused).ExecuteUpdateAsync(s => s.SetProperty((SequenceInstance i) => i.Status, SequenceInstanceStatus.Canceled).SetProperty((SequenceInstance i) => i.CompletedAt, now), ct);
        }
        // Published whether or not the row changed, so a running run still shows its current state
        // while the engine winds down.
        await PublishAsync(id, ct);
        _logger.LogInformation("Sequence run {InstanceId} was asked to cancel", id);
        return NoContent();
    }

    /// <summary>
    /// Removes a run's record. Only an ended run can go — discarding a live one
    /// would leave the engine writing rows onto a row the database has already
    /// removed.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Discard(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        // A run that is already gone counts as discarded, so a repeated delete answers the same as
        // the first.
        if (instance == null)
        {
            return NoContent();
        }
        if (!SequenceInstanceStatuses.IsTerminal(instance.Status))
        {
            return Conflict(new
            {
                error = "This run is " + Describe(instance.Status) + ". Cancel it before discarding it."
            });
        }
        // Step rows are removed with a bulk delete that bypasses the change tracker, so the
        // transaction keeps it and the instance removal atomic; a failure in either leaves both in
        // place. Watcher runs are not deleted here.
        await using IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(ct);
        // Step rows go first so the instance delete does not hit their foreign key.
        int steps = await _db.SequenceStepRuns.Where((SequenceStepRun s) => s.InstanceId == id).ExecuteDeleteAsync(ct);
        _db.SequenceInstances.Remove(instance);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        _logger.LogInformation("Sequence run {InstanceId} discarded along with {Steps} step row(s)", id, steps);
        return NoContent();
    }

    /// <summary>
    /// Hands a run back to the engine under a fresh lease and wakes the handler.
    /// Refused while a lease for the instance is still queued or running: two
    /// callers must not end up with two leases and two sequence walks fighting
    /// over one telescope and one debug state.
    /// </summary>
    private async Task<IActionResult> LeaseAsync(SequenceInstance instance, string what, CancellationToken ct, DebugResume? resume = null)
    {
        string correlation = instance.Id.ToString();
        // Only one lease per run may be queued or running at a time; the check keys on the
        // instance id as CorrelationId with Type "SequenceRun", so a lease minted with another
        // type or correlation format would slip past it. Check and insert are separate round
        // trips, so two requests that both pass the check before either saves can still each add a
        // lease.
        if (await _db.WorkTasks.AnyAsync((WorkTask t) => t.Type == "SequenceRun" && t.CorrelationId == correlation && (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running), ct))
        {
            return Conflict(new
            {
                error = "This run is already being picked up. Give it a moment and refresh."
            });
        }
        // The lease is built before the status change and added to the same unit of work, so the
        // Running status, Run desired state, debug state and the new WorkTask row are saved
        // together by the one SaveChangesAsync below.
        WorkTask lease = SequenceRunTaskHandler.NewLease(instance.Id, instance.SequenceName, instance.TelescopeId);
        instance.Status = SequenceInstanceStatus.Running;
        instance.DesiredState = SequenceDesiredState.Run;
        if (instance.DebugMode)
        {
            SequenceDebugState state = SequenceDebugState.Parse(instance.DebugStateJson);
            // With no resume mode given, GetValueOrDefault passes the enum's zero value to
            // Resumed; callers that need Continue or Step must pass it explicitly, as Resume does
            // for a breakpoint or step pause.
            instance.DebugStateJson = state.Resumed(resume.GetValueOrDefault()).Serialize();
        }
        _db.WorkTasks.Add(lease);
        await _db.SaveChangesAsync(ct);
        // Enqueued only after the save, so the handler that picks up the lease id always finds its
        // row and the Running instance already committed.
        await _tasks.EnqueuePersistedAsync(lease.Id, ct);
        SequenceInstanceDto dto = SequenceRunDtoMapper.ToDto(instance);
        await _events.InstanceUpdatedAsync(dto, ct);
        _logger.LogInformation("Sequence run {InstanceId} {What}", instance.Id, what);
        return Accepted(dto);
    }

    private async Task<SequenceInstanceDto?> PublishAsync(Guid id, CancellationToken ct)
    {
        SequenceInstance? instance = await _db.SequenceInstances.AsNoTracking().Include(i => i.ProjectExecution).FirstOrDefaultAsync((SequenceInstance i) => i.Id == id, ct);
        if (instance == null)
        {
            return null;
        }
        SequenceInstanceDto dto = SequenceRunDtoMapper.ToDto(instance);
        await _events.InstanceUpdatedAsync(dto, ct);
        return dto;
    }

    private static string Describe(SequenceInstanceStatus status)
    {
        string result;
        switch (status)
        {
            case SequenceInstanceStatus.Pending:
                result = "still waiting for its turn on the telescope";
                break;
            case SequenceInstanceStatus.Running:
                result = "running";
                break;
            case SequenceInstanceStatus.Paused:
                result = "paused";
                break;
            case SequenceInstanceStatus.Succeeded:
                result = "already finished";
                break;
            case SequenceInstanceStatus.Failed:
                result = "already failed";
                break;
            // Canceled, and any status added later, falls through to this text.
            default:
                result = "already canceled";
                break;
        }
        return result;
    }
}
