using System.Threading.Channels; using Microsoft.AspNetCore.SignalR; using Microsoft.EntityFrameworkCore; using Microsoft.Extensions.DependencyInjection; using IxvoRia.Api.Data; using IxvoRia.Api.DTOs; using IxvoRia.Api.Hubs; using IxvoRia.Api.Models; using System.Text.Json;
using Channel = System.Threading.Channels.Channel;
namespace IxvoRia.Api.Services;
public sealed class TaskRunnerService(IServiceScopeFactory scopeFactory, IHubContext<IxvoRiaHub> hubContext, ILogger<TaskRunnerService> logger) : BackgroundService, ITaskQueue, ITaskRunnerStartupReadiness {
	/// <summary>
	/// Continuations run asynchronously so that code awaiting RecoveryCompleted does not resume
	/// inline on the runner's own thread inside TrySetResult.
	/// </summary>
	private readonly TaskCompletionSource _recoveryCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>The per-lane queues. One lane has exactly one worker (see <see cref="RunLaneAsync"/>), so a lane's tasks never overlap — that's what keeps stacking memory bounded and sequential.</summary>
	private readonly Dictionary<string, Channel<Guid>> _lanes = new()
	{
		["default"] = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions { SingleReader = true }),
		["siril"] = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions { SingleReader = true }),
	};
	private readonly List<Task> _laneWorkers = [];
	/// <summary>
	/// This is the single intake for every id. Only DispatchAsync reads it, and it forwards each id
	/// to a lane channel.
	/// </summary>
	private readonly Channel<Guid> _queue = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions { SingleReader = true });

	/// <summary>Completes once the interrupted-task recovery pass has fully queued every resumable task. Hosted-service ordering is registration order, not startup-activation order, so gating work on a one-shot `IHostApplicationLifetime.ApplicationStarted`/`IHostedService.StartAsync` subscription is racy; callers wait on this instead.</summary>
	public Task RecoveryCompleted => _recoveryCompleted.Task;
	/// <summary>
	/// Unlike EnqueueAsync, this sends no TaskCreated event and reads no database. TryWrite on an
	/// unbounded channel succeeds unless the writer has been completed.
	/// </summary>
	public void Enqueue(Guid taskId) => _queue.Writer.TryWrite(taskId);
	public async Task<Guid> EnqueueAsync(string type, string title, object? payload = null, string? correlationId = null, string? lane = null, CancellationToken ct = default)
	{
		using var scope = scopeFactory.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
		var task = new WorkTask {
			Type = type,
			Title = title,
			Status = WorkTaskStatus.Queued,
			PayloadJson = payload is null ? null : JsonSerializer.Serialize(payload),
			CorrelationId = correlationId,
			Lane = lane,
		};
		db.WorkTasks.Add(task);
		// The row is saved before the id is announced, so the dispatcher and worker can always
		// find it by id.
		await db.SaveChangesAsync(ct);
		await AnnounceAsync(task, ct);
		return task.Id;
	}
	public async Task EnqueuePersistedAsync(Guid taskId, CancellationToken ct = default)
	{
		using var scope = scopeFactory.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
		var task = await db.WorkTasks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == taskId, ct);
		if (task is null) { logger.LogWarning("Asked to queue task {TaskId}, which no longer exists", taskId); return; }
		await AnnounceAsync(task, ct);
	}
	public IReadOnlyList<ActiveTaskSnapshot> SnapshotActive()
	{
		using var scope = scopeFactory.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
		return db.WorkTasks.AsNoTracking()
			.Where(t => t.Status == WorkTaskStatus.Queued || t.Status == WorkTaskStatus.Running)
			.Select(t => new { t.Id, t.Type, t.Status, t.PayloadJson })
			.ToList()
			.Select(t => new ActiveTaskSnapshot(t.Id, t.Type, t.Status, SpaceObjectOf(t.PayloadJson)))
			.ToList();
	}
	/// <summary>The space object a payload names: its SpaceObjectId, or the Id of a "SpaceObject" cleanup job.</summary>
	private static Guid? SpaceObjectOf(string? payloadJson)
	{
		if (string.IsNullOrEmpty(payloadJson)) return null;
		try
		{
			using var doc = JsonDocument.Parse(payloadJson);
			if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
			if (doc.RootElement.TryGetProperty("SpaceObjectId", out var so) && so.ValueKind == JsonValueKind.String && so.TryGetGuid(out var id)) return id;
			if (doc.RootElement.TryGetProperty("EntityType", out var kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() == "SpaceObject"
				&& doc.RootElement.TryGetProperty("Id", out var entity) && entity.ValueKind == JsonValueKind.String && entity.TryGetGuid(out var entityId)) return entityId;
		}
		catch (JsonException) { }
		return null;
	}
	/// <summary>Tells every connected client the task was created — before a worker has picked it up — so the UI can show it as queued, then hands the id to the dispatcher.</summary>
	private async Task AnnounceAsync(WorkTask task, CancellationToken ct)
	{
		await hubContext.Clients.Group("all").SendAsync("TaskCreated", new TaskCreatedEvent(TaskDtoMapper.ToDto(task)), ct);
		_queue.Writer.TryWrite(task.Id);
	}
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		logger.LogInformation("Task runner service started");
		// Recovery runs before any lane worker starts, so nothing reads a Running row while it is
		// being re-queued or failed. Ids it enqueues wait in _queue until DispatchAsync starts
		// reading.
		await RecoverAsync(stoppingToken);
		_recoveryCompleted.TrySetResult();
		// Only the lanes that exist at startup get a worker here. Lanes named later are created by
		// LaneFor.
		foreach (var lane in _lanes.Values) _laneWorkers.Add(RunLaneAsync(lane, stoppingToken));
		try { await DispatchAsync(stoppingToken); } catch (OperationCanceledException) { }
		// Once the dispatcher stops, the runner waits for each lane worker to end its current
		// task.
		try { await Task.WhenAll(_laneWorkers); } catch (OperationCanceledException) { }
	}
	/// <summary>Routes every queued id to its lane. Never runs a handler itself, so whatever is running in one lane can't delay any other lane's pickups.</summary>
	private async Task DispatchAsync(CancellationToken stoppingToken)
	{
		await foreach (var id in _queue.Reader.ReadAllAsync(stoppingToken))
		{
			// If the lookup throws or the row is gone, the id still goes to "default". RunOneAsync
			// then returns early when the row is missing.
			var lane = "default";
			try
			{
				using var scope = scopeFactory.CreateScope();
				var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
				var row = await db.WorkTasks.AsNoTracking().Where(t => t.Id == id).Select(t => new { t.Type, t.Lane }).FirstOrDefaultAsync(stoppingToken);
				var handler = row is null ? null : scope.ServiceProvider.GetServices<ITaskHandler>().FirstOrDefault(h => h.Type == row.Type);
				// The row's own Lane takes precedence over the handler's Lane. For example, a row
				// with Lane null whose handler has Lane "siril" goes to "siril", and a row with no
				// handler goes to "default".
				lane = row?.Lane ?? handler?.Lane ?? "default";
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
			catch (Exception ex) { logger.LogError(ex, "Task dispatcher failed to resolve lane for {TaskId}", id); }
			LaneFor(lane, stoppingToken).Writer.TryWrite(id);
		}
	}
	private Channel<Guid> LaneFor(string lane, CancellationToken stoppingToken)
	{
		// Lanes are created on first use, and each new lane gets exactly one worker. Only the
		// dispatcher loop calls this method.
		if (_lanes.TryGetValue(lane, out var existing)) return existing;
		var created = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions { SingleReader = true });
		_lanes[lane] = created;
		_laneWorkers.Add(RunLaneAsync(created, stoppingToken));
		logger.LogInformation("Task runner opened lane '{Lane}'", lane);
		return created;
	}
	/// <summary>One worker per lane, running that lane's tasks one after another.</summary>
	private async Task RunLaneAsync(Channel<Guid> lane, CancellationToken stoppingToken)
	{
		await foreach (var id in lane.Reader.ReadAllAsync(stoppingToken))
		{
			// A failure in one task is logged, and the lane goes on to the next id. Only host
			// shutdown ends the worker.
			try { await RunOneAsync(id, stoppingToken); }
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
			catch (Exception ex) { logger.LogError(ex, "Task runner loop error for task {TaskId}", id); }
		}
	}
	private async Task RunOneAsync(Guid id, CancellationToken ct)
	{
		WorkTask snapshot;
		DateTimeOffset now;
		using (var scope = scopeFactory.CreateScope())
		{
			var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
			var found = await db.WorkTasks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
			// A row deleted after it was queued is skipped silently.
			if (found is null) return;
			snapshot = found;
			if (snapshot.Status is WorkTaskStatus.Succeeded or WorkTaskStatus.Failed or WorkTaskStatus.Canceled)
				return; // e.g. cancelled while queued, or re-published while still running
			var handler = scope.ServiceProvider.GetServices<ITaskHandler>().FirstOrDefault(h => h.Type == snapshot.Type);
			if (handler is null) { await FailAsync(db, id, $"No handler registered for task type '{snapshot.Type}'.", ct); return; }

			now = DateTimeOffset.UtcNow;
			// ExecuteUpdateAsync writes straight to the database and bypasses change tracking.
			// That is why the untracked snapshot is patched by hand below.
			await db.WorkTasks.Where(t => t.Id == id).ExecuteUpdateAsync(s => s
				.SetProperty(t => t.Status, WorkTaskStatus.Running)
				.SetProperty(t => t.StartedAt, t => t.StartedAt ?? now)   // preserve StartedAt across a crash-resume
				.SetProperty(t => t.ErrorMessage, (string?)null), ct);
			snapshot.Status = WorkTaskStatus.Running; // keep the in-memory copy consistent for the handler below
			snapshot.StartedAt ??= now;
			snapshot.ErrorMessage = null;
			await EmitUpdatedAsync(db, id, ct);

			try
			{
				var context = new TaskContext(scopeFactory, hubContext, snapshot);
				var result = await handler.ExecuteAsync(context, ct);
				// The handler's return value is stored as ResultJson exactly as returned.
				await db.WorkTasks.Where(t => t.Id == id).ExecuteUpdateAsync(s => s
					.SetProperty(t => t.Status, WorkTaskStatus.Succeeded)
					.SetProperty(t => t.CompletedAt, DateTimeOffset.UtcNow)
					.SetProperty(t => t.ResultJson, result), ct);
				await EmitUpdatedAsync(db, id, ct);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // host shutdown — the next startup's RecoverAsync handles this row
			catch (TaskCanceledByUserException tex)
			{
				await db.WorkTasks.Where(t => t.Id == id).ExecuteUpdateAsync(s => s
					.SetProperty(t => t.Status, WorkTaskStatus.Canceled)
					.SetProperty(t => t.CompletedAt, DateTimeOffset.UtcNow)
					.SetProperty(t => t.ErrorMessage, tex.Message), ct);
				await EmitUpdatedAsync(db, id, ct);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Task {TaskId} ({Type}) failed", id, snapshot.Type);
				await FailAsync(db, id, ex.Message, ct);
			}
		}
	}
	private async Task FailAsync(IxvoRiaDbContext db, Guid id, string error, CancellationToken ct)
	{
		await db.WorkTasks.Where(t => t.Id == id).ExecuteUpdateAsync(s => s
			.SetProperty(t => t.Status, WorkTaskStatus.Failed)
			.SetProperty(t => t.ErrorMessage, error)
			.SetProperty(t => t.CompletedAt, DateTimeOffset.UtcNow), ct);
		await EmitUpdatedAsync(db, id, ct);
	}
	private async Task EmitUpdatedAsync(IxvoRiaDbContext db, Guid id, CancellationToken ct)
	{
		// The row is re-read so the pushed event reflects what was actually persisted, not the
		// in-memory snapshot.
		var updated = await db.WorkTasks.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
		if (updated is not null)
			await hubContext.Clients.Group("all").SendAsync("TaskUpdated", new TaskUpdatedEvent(TaskDtoMapper.ToDto(updated)), ct);
	}
	/// <summary>Lets every recovery participant reset its own state, re-queues interrupted tasks whose handler is resumable and fails the rest, then queues every task still marked as queued.</summary>
	private async Task RecoverAsync(CancellationToken ct)
	{
		using var scope = scopeFactory.CreateScope();
		var sp = scope.ServiceProvider;
		var db = sp.GetRequiredService<IxvoRiaDbContext>();
		var handlers = sp.GetServices<ITaskHandler>().ToList();
		// TaskCancellation.Publish receives every handler before any participant or interrupted
		// task is touched.
		TaskCancellation.Publish(handlers);
		// Every recovery participant resets its state before anything is resumed, whether its tasks resume or not.
		foreach (var participant in handlers.OfType<ITaskRecoveryParticipant>())
		{
			// A participant that fails is logged and skipped, so one participant cannot stop
			// recovery for the others.
			try { await participant.RecoverAsync(sp, ct); }
			catch (Exception ex) { logger.LogWarning(ex, "Task recovery participant {Handler} failed", participant.GetType().Name); }
		}
		// ToDictionary throws if two handlers share a Type, while dispatch and execution just take
		// the first match.
		var resumableByType = handlers.ToDictionary(h => h.Type, h => h.IsResumable);
		var interrupted = await db.WorkTasks.Where(t => t.Status == WorkTaskStatus.Running).ToListAsync(ct);
		foreach (var t in interrupted)
		{
			// A task whose type has no registered handler, or whose handler is not resumable, is
			// failed rather than resumed.
			if (resumableByType.TryGetValue(t.Type, out var resumable) && resumable)
			{
				await db.WorkTasks.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, WorkTaskStatus.Queued), ct);
				logger.LogInformation("Re-queuing interrupted resumable task {TaskId} ({Type})", t.Id, t.Type);
			}
			else
			{
				await FailAsync(db, t.Id, "Task was interrupted by an IxvoRia restart.", ct);
			}
		}
		// This query runs after the loop above, so it picks up both the tasks that were just
		// re-queued and the tasks that never started before the restart.
		var requeue = await db.WorkTasks.Where(t => t.Status == WorkTaskStatus.Queued).Select(t => t.Id).ToListAsync(ct);
		// No TaskCreated event is sent for these tasks; clients already saw them when they were
		// first created.
		foreach (var rid in requeue) Enqueue(rid);
		if (requeue.Count > 0) logger.LogInformation("Task runner recovered {Count} queued task(s)", requeue.Count);
	}
}
