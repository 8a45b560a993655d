using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace IxvoRia.Api.Services;

public sealed record LiveStackJob(Guid BucketId);

/// <summary>
/// Runs the canonical LiveStackCoordinator loop (claim → stack → mirror → SendBack → adopt) as a
/// queued "local" job — the same durable execution path as stacks/masters (vision). While the job
/// is running, every other trigger source (post-session hook, interval pulse, the UI's
/// live/run-now endpoints) defers to this task via LiveStackCoordinator.HasActiveWork; a pulse that
/// fires mid-run just syncs (skipped "busy") and the next pulse picks up frames that land after the
/// handler's last pass.
/// </summary>
public sealed class LiveStackTaskHandler : ITaskHandler
{
    private LiveStackCoordinator _coordinator;

    public const string TaskType = "LiveStack";

    public LiveStackTaskHandler(LiveStackCoordinator coordinator) => _coordinator = coordinator;

    public string Type => TaskType;

    // Siril-heavy lane (vision): stacking serializes with stack + master work;
    // webcam capture and uploads jump the queue.
    public string? Lane => "siril";

    public bool IsResumable => false;

    /// <summary>
    /// Reports progress only with force, so every message reaches the database and clients despite
    /// the throttle. Returns null, so no result summary is stored.
    /// </summary>
    public async Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct)
    {
        // A missing or empty payload gives null here, and the task fails.
        var job = context.Payload<LiveStackJob>()
                  ?? throw new InvalidOperationException("LiveStack task has no/invalid payload.");

        // The callback receives the previous frame count; zero or less means there is no earlier
        // stack, so the message is "Stacking…" rather than "Restacking".
        var produced = await _coordinator.RunLoopForTaskAsync(job.BucketId, prev => context.ReportProgressAsync(
            null, null, prev > 0 ? $"Restacking (had {prev} frames)…" : "Stacking…", ct, force: true), ct);
        await context.ReportProgressAsync(1, 1, $"Live stack updated · {produced} frames", ct, force: true);
        return null;
    }
}
