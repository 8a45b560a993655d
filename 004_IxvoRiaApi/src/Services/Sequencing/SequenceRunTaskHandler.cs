using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The task-queue handler that drives a sequence run.
/// </summary>
/// <remarks>
/// Each run is held by a task row (a lease) whose correlation id is the
/// sequence instance id. After a restart, running instances that have no
/// queued or running lease get a new one (see <see cref="RecoverAsync"/>).
/// </remarks>
public sealed class SequenceRunTaskHandler : ITaskHandler, ICancellableTaskHandler, ITaskRecoveryParticipant
{
    /// <summary>The registered task type. One row per remembered run.</summary>
    public const string TaskType = "SequenceRun";

    /// <summary>
    /// Lane for runs whose mount is not known.
    /// </summary>
    public const string NoRigLane = "rig:none";

    private readonly SequenceInterpreter interpreter;
    private readonly SequenceRunControl control;
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<SequenceRunTaskHandler> logger;

    /// <summary>Creates the handler; dependencies are DI-injected.</summary>
    public SequenceRunTaskHandler(
        SequenceInterpreter interpreter,
        SequenceRunControl control,
        IServiceScopeFactory scopeFactory,
        ILogger<SequenceRunTaskHandler> logger)
    {
        this.interpreter = interpreter;
        this.control = control;
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    /// <inheritdoc />
    public string Type => TaskType;

    /// <inheritdoc />
    public string Lane => "default";

    /// <summary>
    /// Resumable: recovery (<see cref="RecoverAsync"/> below) queues a new
    /// lease for an instance that is still running.
    /// </summary>
    public bool IsResumable => true;

    /// <summary>The lane for a run on this mount; <see cref="NoRigLane"/> when
    /// it is not known.</summary>
    public static string LaneFor(Guid? telescopeId)
    {
        // Each known mount gets its own lane, so runs on one mount share a lane; every
        // unknown-mount run shares the single "rig:none" lane.
        return telescopeId is { } id ? $"rig:{id}" : NoRigLane;
    }

    /// <summary>
    /// The queued lease for a sequence instance.
    /// </summary>
    public static WorkTask NewLease(Guid instanceId, string sequenceName, Guid? telescopeId)
    {
        return new WorkTask
        {
            Type = TaskType,
            Title = $"Running sequence '{sequenceName}'",
            Status = WorkTaskStatus.Queued,
            PayloadJson = JsonSerializer.Serialize(new SequenceRunPayload(instanceId)),
            CorrelationId = instanceId.ToString(),
            Lane = LaneFor(telescopeId),
        };
    }

    /// <inheritdoc />
    public async Task RequestCancelAsync(WorkTask task, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(task);
        // A null payload becomes an empty string, and an empty string is not valid JSON, so that
        // case throws rather than cancelling an unknown run.
        var payload = JsonSerializer.Deserialize<SequenceRunPayload>(task.PayloadJson ?? "")
            ?? throw new InvalidOperationException("SequenceRun task has no/invalid payload.");

        logger.LogInformation(
            "Cancel requested for sequence run {InstanceId} from task {TaskId}",
            payload.InstanceId,
            task.Id);

        // Cancellation is only requested through the run control here; the outcome then surfaces
        // in ExecuteAsync as Canceled.
        await control.RequestCancelAsync(payload.InstanceId, ct);
    }

    /// <inheritdoc />
    public async Task<string> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        var payload = context.Payload<SequenceRunPayload>()
            ?? throw new InvalidOperationException("SequenceRun task has no/invalid payload.");

        var outcome = await interpreter.RunAsync(
            payload.InstanceId,
            (message, token) => context.ReportProgressAsync(null, null, message, token),
            ct);

        // Only the default branch returns this result; Failed and Canceled throw before it is
        // used.
        var result = JsonSerializer.Serialize(new { outcome = Describe(outcome) });

        switch (outcome)
        {
            case SequenceRunOutcome.Failed:
            {
                // The failure message is read back from the instance row.
                var error = await ReadErrorAsync(payload.InstanceId, ct);
                // Failing by exception lets the task queue record the run as failed, and the
                // stored message is used when it can be read.
                throw new InvalidOperationException(error ?? "The sequence run failed.");
            }
            case SequenceRunOutcome.Canceled:
                // Uses the user-cancel exception so the task is recorded as cancelled, not failed.
                throw new TaskCanceledByUserException("The sequence run was cancelled.");
            default:
                // Paused, NotFound and any other outcome end the task normally, with the outcome
                // text written as the final progress, past the throttle.
                await context.ReportProgressAsync(
                    null, null, Describe(outcome), ct, force: true);
                return result;
        }
    }

    /// <summary>
    /// Hands the interrupted runs a new lease.
    /// </summary>
    /// <remarks>
    /// Every running instance that has no queued or running lease of this
    /// type gets a new queued one.
    /// </remarks>
    public async Task RecoverAsync(IServiceProvider scopedServices, CancellationToken ct)
    {
        var db = scopedServices.GetRequiredService<IxvoRiaDbContext>();

        var held = await db.WorkTasks
            .Where(t => t.Type == TaskType
                        && (t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running))
            .Select(t => t.CorrelationId)
            .ToListAsync(ct);
        // Matching is case-insensitive, so a lease whose id text differs only in letter case still
        // counts as held; null correlation ids are dropped.
        var heldIds = held.Where(c => c is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var running = await db.SequenceInstances
            .Where(i => i.Status == SequenceInstanceStatus.Running)
            .Select(i => new { i.Id, i.SequenceName, i.TelescopeId })
            .ToListAsync(ct);

        var recovered = 0;
        foreach (var instance in running)
        {
            var id = instance.Id.ToString();
            // An instance already holding a queued or running lease is skipped, so recovery never
            // gives one instance two live leases.
            if (heldIds.Contains(id)) continue;

            db.WorkTasks.Add(NewLease(instance.Id, instance.SequenceName, instance.TelescopeId));
            // Marking the id as held guards against the same instance being leased twice within
            // this pass.
            heldIds.Add(id);
            recovered++;
        }

        // With nothing recovered, nothing is saved and nothing is logged.
        if (recovered > 0)
        {
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Recovered {Count} interrupted sequence run(s)", recovered);
        }
    }

    /// <summary>
    /// The failure message stored on the instance.
    /// </summary>
    /// <remarks>
    /// Read in a fresh scope; <c>null</c> when it cannot be read.
    /// </remarks>
    private async Task<string?> ReadErrorAsync(Guid instanceId, CancellationToken ct)
    {
        try
        {
            // A fresh scope is used because the handler is not given a DbContext of its own.
            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            // Null when no row matches or when the row has no message; the caller then falls back
            // to a generic text.
            return await db.SequenceInstances
                .Where(i => i.Id == instanceId)
                .Select(i => i.ErrorMessage)
                .FirstOrDefaultAsync(ct);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read the failure message for sequence run {InstanceId}", instanceId);
            return null;
        }
    }

    private static string Describe(SequenceRunOutcome outcome) => outcome switch
    {
        SequenceRunOutcome.Succeeded => "succeeded",
        SequenceRunOutcome.Failed => "failed",
        SequenceRunOutcome.Canceled => "canceled",
        SequenceRunOutcome.Paused => "paused",
        SequenceRunOutcome.NotFound => "missing",
        _ => "already-finished",
    };
}
