/*
 * Serves the HTTP API for stacks: listing them, creating them from chosen light buckets or from a
 * collaboration project's contributed buckets, switching contributors in or out, queueing and
 * cancelling processing runs, resetting a run's results, and reading its log. Both create paths
 * follow the same order: build the stack with its light entries, add it to the context, call
 * PopulateStackAsync, then save once. Processing is not run in the request; it is enqueued on
 * ITaskQueue under a correlation id derived from the stack id, which is also used to refuse a
 * second queued job. Run state lives in the stack's ProcessingStatus string, where "Running" and
 * "Downloading" mean a run is active.
 */
using System.Diagnostics;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/stacks")]
public partial class StacksController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly SirilProcessingService _siril;
    private readonly IStoragePathResolver _pathResolver;
    private readonly IHubContext<IxvoRiaHub> _hubContext;
    private readonly ILogger<StacksController> _logger;
    /// <summary>
    /// Nullable because the constructor defaults it to null; StartProcessing checks it only when
    /// background extraction is requested.
    /// </summary>
    private readonly IGraxpertBackgroundExtractor? _graxpert;

    public StacksController(IxvoRiaDbContext db, SirilProcessingService siril, IStoragePathResolver pathResolver, IHubContext<IxvoRiaHub> hubContext, ILogger<StacksController> logger, IGraxpertBackgroundExtractor? graxpert = null)
    {
        _db = db;
        _siril = siril;
        _pathResolver = pathResolver;
        _hubContext = hubContext;
        _logger = logger;
        _graxpert = graxpert;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // Loads the entry, bucket, session and telescope chain plus bias assignments so that
        // MapListItem works on loaded data, newest stacks first.
        var stacks = await _db.Stacks
            .Include(s => s.LightEntries).ThenInclude(e => e.LightBucket).ThenInclude(b => b.Session).ThenInclude(s => s.Telescope)
            .Include(s => s.BiasAssignments)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync();

        return Ok(stacks.Select(MapListItem));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateStackRequest request)
    {
        // A null or empty list is rejected before any query runs.
        if (request.LightBucketIds == null || request.LightBucketIds.Count == 0)
        {
            return BadRequest(new { error = "At least one light bucket is required" });
        }

        // The session's SpaceObject is loaded for the automatic name below, and Photos for
        // PopulateStackAsync.
        var buckets = await _db.PhotoBuckets
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .Include(b => b.Photos)
            .Where(b => request.LightBucketIds.Contains(b.Id))
            .ToListAsync();

        // Duplicate ids also fail here: a request of [A, A] matches one bucket, 1 differs from 2,
        // so it is reported as not found.
        if (buckets.Count != request.LightBucketIds.Count)
        {
            return BadRequest(new { error = "One or more bucket IDs were not found" });
        }

        // A single bucket of any other PhotoType rejects the whole request.
        var nonLight = buckets.Where(b => b.PhotoType != PhotoType.Light).ToList();
        if (nonLight.Count > 0)
        {
            return BadRequest(new { error = "All light bucket IDs must be of type Light" });
        }

        // Auto-generate name if not provided
        string stackName;
        // A name that is empty or only whitespace counts as missing.
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            stackName = request.Name.Trim();
        }
        else
        {
            // Sessions without a named target are skipped, and repeats are collapsed and sorted;
            // targets M42, M31 and M42 give "M31, M42".
            var targetNames = buckets
                .Select(b => b.Session.SpaceObject?.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            // With no target names, the name becomes "Stack " followed by today's UTC date as
            // yyyy-MM-dd.
            stackName = targetNames.Count > 0
                ? string.Join(", ", targetNames)
                : $"Stack {DateTimeOffset.UtcNow:yyyy-MM-dd}";
        }

        // One entry per requested id, in request order.
        var stack = new Stack
        {
            Name = stackName,
            LightEntries = request.LightBucketIds.Select(id => new StackLightEntry { LightBucketId = id }).ToList()
        };
        // The stack is tracked before PopulateStackAsync, so the single SaveChangesAsync writes
        // the stack, its entries and whatever population adds together.
        _db.Stacks.Add(stack);
        await PopulateStackAsync(stack, buckets);
        await _db.SaveChangesAsync();

        // Answers 201 with a route to GetById; the body carries only the id.
        return CreatedAtAction(nameof(GetById), new { id = stack.Id }, new { id = stack.Id });
    }

    /// <summary>
    /// Calibration defaults, entry photos and bias assignments. Shared
    /// between fresh stack creation and creation from a collaboration
    /// project's contributed buckets.
    /// </summary>
    private async Task PopulateStackAsync(Stack stack, List<PhotoBucket> buckets)
    {
        // With no buckets the stack is left unpopulated.
        if (buckets.Count == 0) return;

        // Populate bias assignments per session
        await PopulateStackBiasAssignmentsAsync(stack, buckets);
    }

    /// <summary>
    /// Creates a stack from the light buckets contributed to an existing
    /// collaboration project, using the same PopulateStackAsync as the normal
    /// create path, and links it to the project via CollaborationProjectId.
    /// </summary>
    [HttpPost("from-collaboration/{projectId:guid}")]
    public async Task<IActionResult> CreateFromCollaboration(Guid projectId)
    {
        // An unknown project id answers 404 before any bucket query.
        var project = await _db.CollaborationProjects.FirstOrDefaultAsync(p => p.Id == projectId);
        if (project == null)
        {
            return NotFound(new { error = "Collaboration project not found." });
        }

        // Only sessions joined as Contribution count toward the stack.
        var contribSessionIds = await _db.CollaborationSessions
            .Where(cs => cs.CollaborationProjectId == projectId && cs.Type == CollaborationSessionType.Contribution)
            .Select(cs => cs.SessionId)
            .ToListAsync();

        // Only light buckets from those sessions are taken; if there are none, no stack is
        // created.
        var lightBucketIds = await _db.PhotoBuckets
            .Where(b => contribSessionIds.Contains(b.SessionId) && b.PhotoType == PhotoType.Light)
            .Select(b => b.Id)
            .ToListAsync();

        if (lightBucketIds.Count == 0)
        {
            return BadRequest(new { error = "This collaboration has no contributed light frames to stack yet." });
        }

        // A second query loads the full bucket entities with the session, target and photos that
        // PopulateStackAsync works on.
        var buckets = await _db.PhotoBuckets
            .Include(b => b.Session).ThenInclude(s => s.SpaceObject)
            .Include(b => b.Photos)
            .Where(b => lightBucketIds.Contains(b.Id) && b.PhotoType == PhotoType.Light)
            .ToListAsync();

        // The name is the project's name plus " (collaboration)", and the entries follow the
        // loaded buckets' order.
        var stack = new Stack
        {
            Name = $"{project.ProjectName} (collaboration)",
            CollaborationProjectId = projectId,
            LightEntries = buckets.Select(b => new StackLightEntry { LightBucketId = b.Id }).ToList()
        };
        _db.Stacks.Add(stack);
        await PopulateStackAsync(stack, buckets);
        await _db.SaveChangesAsync();

        _logger.LogInformation(
            "Created collaboration stack {Stack} from project {Project} with {Count} light bucket(s)",
            stack.Id, projectId, buckets.Count);

        return CreatedAtAction(nameof(GetById), new { id = stack.Id }, new { id = stack.Id });
    }

    /// <summary>
    /// Toggle every light entry belonging to a single contributor (telescope
    /// = a bucket's session's telescope) in or out of a stack at once.
    /// </summary>
    [HttpPatch("{id:guid}/contributor-inclusion")]
    public async Task<IActionResult> SetContributorInclusion(Guid id, [FromBody] SetContributorInclusionRequest request)
    {
        // Each entry's bucket session is loaded because contributors are matched by the session's
        // TelescopeId.
        var stack = await _db.Stacks
            .Include(s => s.LightEntries).ThenInclude(e => e.LightBucket).ThenInclude(b => b.Session)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (stack == null)
        {
            return NotFound();
        }

        // A telescope with no entries in this stack answers 404 rather than succeeding with
        // nothing changed.
        var entries = stack.LightEntries.Where(e => e.LightBucket.Session.TelescopeId == request.TelescopeId).ToList();
        if (entries.Count == 0)
        {
            return NotFound(new { error = "No entries for that contributor in this stack." });
        }

        // Entries are only flagged through IsIncluded; none are added or removed.
        foreach (var entry in entries)
        {
            entry.IsIncluded = request.Included;
        }
        await _db.SaveChangesAsync();
        return NoContent();
    }

    [HttpPost("{id:guid}/process")]
    public async Task<IActionResult> StartProcessing(Guid id, [FromBody] ProcessStackRequest request, [FromServices] ITaskQueue taskQueue)
    {
        // Mosaic options are checked before any database access; a non-null result is the error
        // message returned.
        var mosaicValidation = SirilProcessingService.ValidateMosaicOptions(request);
        if (mosaicValidation != null)
        {
            return BadRequest(new { error = mosaicValidation });
        }

        var stack = await _db.Stacks.FindAsync(id);
        if (stack == null)
        {
            return NotFound();
        }

        // A stack already marked active is refused; other statuses, including finished or failed
        // runs, may start again.
        if (stack.ProcessingStatus == "Running" || stack.ProcessingStatus == "Downloading")
        {
            return Conflict(new { error = "Processing is already running for this stack." });
        }

        // GraXpert matters only when the request asks for it; an absent or not-ready extractor
        // answers 409 with the tool name so the client can offer the download.
        if (request.GraxpertBackgroundExtraction)
        {
            var graxpert = _graxpert;
            if (graxpert is null || !graxpert.IsReady)
            {
                return Conflict(new
                {
                    error = "OptionalToolRequired",
                    tool = "graxpert",
                    message = "Download and install GraXpert before running this stack with background extraction."
                });
            }
        }

        // Checks WorkTasks for a queued or running job with this stack's correlation id, catching
        // a job that is queued while the status is not yet Running or Downloading.
        var correlation = StackProcessingTaskHandler.CorrelationFor(id);
        var alreadyQueued = await _db.WorkTasks.AnyAsync(t => t.CorrelationId == correlation && (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running));
        if (alreadyQueued)
        {
            return Conflict(new { error = "Processing is already queued for this stack." });
        }

        // EdgeCropping is saved on the stack now; the rest of the request travels inside the job.
        stack.EdgeCropping = request.EdgeCropping;
        await _db.SaveChangesAsync();

        // The job carries the stack id and the full request; the caller gets 202 with the task id.
        var taskId = await taskQueue.EnqueueAsync(
            "StackProcessing",
            "Stack — " + stack.Name,
            new StackProcessingJob(id, request),
            correlation,
            null);

        return Accepted(new { message = "Processing started.", taskId });
    }

    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id)
    {
        // Read without tracking because the stack is only inspected here.
        var stack = await _db.Stacks.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id);
        if (stack == null)
        {
            return NotFound();
        }

        // Only an active status can be cancelled; anything else answers 409.
        if (stack.ProcessingStatus != "Running" && stack.ProcessingStatus != "Downloading")
        {
            return Conflict(new { error = "This stack isn't currently processing." });
        }

        // CancelAsync reports whether a live process was found; true gives "Cancelling the run…",
        // false gives "Cleared the interrupted run.", under the error key of a 202 response.
        var hadInMemoryProcess = await _siril.CancelAsync(id);
        return Accepted(new { error = hadInMemoryProcess ? "Cancelling the run…" : "Cleared the interrupted run." });
    }

    [HttpDelete("{id:guid}/process")]
    public async Task<IActionResult> ResetProcessing(Guid id)
    {
        // Timings of the find, query and save steps are collected for the summary log below.
        var sw = Stopwatch.StartNew();
        var stack = await _db.Stacks.FindAsync(id);
        var findMs = sw.ElapsedMilliseconds;
        if (stack == null)
        {
            return NotFound();
        }

        // A Running stack is still reset; the state is only logged as a warning.
        if (stack.ProcessingStatus == "Running")
        {
            _logger.LogWarning("Force-resetting stack {Id} from Running state (likely orphaned by restart)", id);
        }

        // Every per-run field is cleared, which returns the stack to "None" so StartProcessing
        // accepts it again.
        stack.ProcessingStatus = "None";
        stack.ProcessingStartedAt = null;
        stack.ProcessingCompletedAt = null;
        stack.ProcessingLog = null;
        stack.ProcessingError = null;
        stack.ResultPath = null;
        stack.RegistrationWarning = null;

        // Remove the previous run's processing log file.
        SirilProcessingService.DeleteProcessingLogFile(_pathResolver.BasePath, id);

        // Delete result photos for this stack
        sw.Restart();
        // Metadata and Shares are included so those related rows are tracked along with the result
        // photos when they are removed.
        var oldResultPhotos = await _db.Photos
            .Include(p => p.Metadata)
            .Include(p => p.Shares)
            .Where(p => p.StackId == id)
            .ToListAsync();

        var oldProcessedPhotos = await _db.ProcessedPhotos
            .Where(p => p.StackId == id)
            .ToListAsync();
        var queryMs = sw.ElapsedMilliseconds;

        // Delete processed photo files from disk
        foreach (var processed in oldProcessedPhotos)
        {
            // Each processed photo has up to four files; a path that does not resolve or a file
            // that no longer exists is skipped.
            foreach (var path in new[] { processed.FitsPath, processed.FullResPngPath, processed.HdPngPath, processed.ThumbnailPath })
            {
                var absolute = _pathResolver.ToAbsolute(path);
                if (absolute != null && System.IO.File.Exists(absolute))
                    System.IO.File.Delete(absolute);
            }
        }

        sw.Restart();
        _db.Photos.RemoveRange(oldResultPhotos);
        // RemoveRange on ProcessedPhotos is skipped when there is nothing to remove.
        if (oldProcessedPhotos.Count > 0)
            _db.ProcessedPhotos.RemoveRange(oldProcessedPhotos);

        await _db.SaveChangesAsync();
        var saveMs = sw.ElapsedMilliseconds;

        // Physical folder delete is off the request critical path: the DB side
        // is done and committed above, so the caller doesn't wait on the
        // directory deletion.
        _ = Task.Run(() =>
        {
            // A separate stopwatch times the background deletion, which finishes after the
            // response is sent.
            var sw = Stopwatch.StartNew();
            // The discarded task means the request never waits on this; its duration is logged
            // only when the deletion returns.
            DeleteStackFolder(id);
            _logger.LogInformation("ResetProcessing {Id}: folder delete {DeleteMs}ms (background)", id, sw.ElapsedMilliseconds);
        });

        // The total adds only the three timed steps; disk deletions happen between the query and
        // the save and are not counted, so 5 + 20 + 30 gives 55 ms.
        _logger.LogInformation(
            "ResetProcessing {Id}: find={FindMs}ms query={QueryMs}ms ({PhotoCount} photos, {ProcessedCount} processed) save={SaveMs}ms total={TotalMs}ms",
            id, findMs, queryMs, oldResultPhotos.Count, oldProcessedPhotos.Count, saveMs, findMs + queryMs + saveMs);

        return NoContent();
    }

    [HttpGet("{id:guid}/log")]
    public async Task<IActionResult> GetProcessingLog(Guid id)
    {
        // A missing stack yields a null log, so it shares the 404 answer with a stack that has no
        // log.
        var stack = await _db.Stacks.FindAsync(id);
        // The column while a run streams, the run's log file after it.
        var log = stack is null ? null : SirilProcessingService.LoadProcessingLog(id, stack.ProcessingLog, _pathResolver.BasePath);
        if (log is null)
        {
            return NotFound();
        }

        // Most recent log lines, newest first.
        var entries = log
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => new { line })
            .Reverse()
            .ToList();

        // Empty lines are dropped and each remaining line is wrapped as an object; a log of
        // "a\nb\n" returns entries [{line:"b"},{line:"a"}].
        return Ok(new { entries });
    }
}
