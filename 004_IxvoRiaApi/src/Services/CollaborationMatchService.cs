using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using IxvoRia.FeatureFlags;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;

namespace IxvoRia.Api.Services;

/// <summary>
/// The participant's auto-upload watcher. On a timer, for every active joined project, it
/// matches the host's circle of interest against local data and uploads matching files to the host.
/// Upload state is persisted per frame, so progress and failures survive restarts.
/// </summary>
public sealed class CollaborationMatchService : BackgroundService
{
	private sealed record MeStatusDto(string ApplicationStatus, string? ApplicationDeclineReason);

	private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

	private IServiceScopeFactory scopeFactory;
	private IStoragePathResolver pathResolver;
	private CollaborationUploadClient uploadClient;
	private IFeatureFlagService featureFlags;
	private IHttpClientFactory httpFactory;
	private IHubContext<IxvoRiaHub> hubContext;
	private ILogger<CollaborationMatchService> logger;

	private const int MaxAttempts = 5;
	private const int LightScanBatch = 500;
	private const int CalibrationScanBatch = 2000;
	private const int UploadsPerTick = 25;
	private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

	public CollaborationMatchService(
		IServiceScopeFactory scopeFactory,
		IStoragePathResolver pathResolver,
		CollaborationUploadClient uploadClient,
		IFeatureFlagService featureFlags,
		IHttpClientFactory httpFactory,
		IHubContext<IxvoRiaHub> hubContext,
		ILogger<CollaborationMatchService> logger)
	{
		this.scopeFactory = scopeFactory;
		this.pathResolver = pathResolver;
		this.uploadClient = uploadClient;
		this.featureFlags = featureFlags;
		this.httpFactory = httpFactory;
		this.hubContext = hubContext;
		this.logger = logger;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		logger.LogInformation("CollaborationMatchService started");
		// Runs once before the first tick. A previous process may have stopped while rows were
		// marked Uploading, and the queue query only picks up Detected rows, so those rows must go
		// back to Detected first.
		await ResetInFlightAsync(stoppingToken);
		using var timer = new PeriodicTimer(Interval);
		// PeriodicTimer fires its first tick only after one full Interval (30 s), not at startup.
		// Cancelling stoppingToken makes WaitForNextTickAsync throw OperationCanceledException,
		// which ends the loop.
		while (await timer.WaitForNextTickAsync(stoppingToken))
		{
			// One failed tick is logged and the loop keeps going. Cancellation is excluded by the
			// filter so that shutdown still ends the service.
			try
			{
				await TickAsync(stoppingToken);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				logger.LogError(ex, "Collaboration match tick failed");
			}
		}
	}

	/// <summary>Uploads that were in flight when the process stopped would otherwise stay
	/// claimed-but-unprocessed forever; return them to the queue.</summary>
	private async Task ResetInFlightAsync(CancellationToken ct)
	{
		using var scope = scopeFactory.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
		await db.CollaborationAutoUploadLogs
			.Where(l => l.Status == AutoUploadStatus.Uploading)
			.ExecuteUpdateAsync(s => s.SetProperty(l => l.Status, AutoUploadStatus.Detected), ct);
	}

	private async Task TickAsync(CancellationToken ct)
	{
		// Skip all work while the flag is off.
		if (!await featureFlags.EvaluateFeatureFlagAsync("feature-collab", ct))
		{
			return;
		}
		using var scope = scopeFactory.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
		// Linking and the status sync run before the joins are loaded. That way, an approval
		// pulled in this tick already counts for matching in the same tick.
		await LinkHostProjectsAsync(db, ct);
		await SyncApplicationStatusAsync(db, ct);
		// A join takes part only if it is active and either needs no application or has an
		// Approved application. Pending, declined or other states are left out.
		List<JoinedCollaboration> joins = await db.JoinedCollaborations
			.Where(j => j.IsActive && (j.AccessMode != CollaborationAccessMode.ApplicationRequired
				|| j.ApplicationStatus == ApplicationStatus.Approved))
			.ToListAsync(ct);
		foreach (var j in joins)
		{
			try
			{
				if (j.Mode == ContributionMode.Integrated)
				{
					// Integrated: reconcile onto the host until the contribution is submitted.
					if (!j.HasSubmitted)
					{
						await ReconcileIntegratedAsync(db, j, ct);
					}
					// Integrated joins do their own matching inside ReconcileIntegratedAsync, so
					// the generic matching below must not run for them. Their frames that are
					// already queued are still uploaded by ProcessUploadsAsync after this loop.
					continue;
				}
				await MatchLightsAsync(db, j, ct);
				await EnqueueAssignedCalibrationAsync(db, j, ct);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				logger.LogWarning(ex, "Collaboration sync failed for '{Project}'", j.ProjectName);
			}
		}
		// Uploads run after all joins are matched, so frames queued in this tick can be uploaded
		// in the same tick.
		await ProcessUploadsAsync(db, ct);
	}


	/// <summary>Pull the host's decision for this participant and update the
	/// local mirror. Skipped once a terminal state was observed.</summary>
	private async Task SyncApplicationStatusAsync(IxvoRiaDbContext db, CancellationToken ct)
	{
		// Only Pending rows that have a return token are polled. Once a non-Pending status is
		// stored, the row drops out of this query and is never asked again.
		List<JoinedCollaboration> pending = await db.JoinedCollaborations
			.Where(j => j.IsActive
				&& j.AccessMode == CollaborationAccessMode.ApplicationRequired
				&& j.ApplicationStatus == ApplicationStatus.Pending
				&& j.HostReturnToken != null)
			.ToListAsync(ct);
		foreach (var j in pending)
		{
			try
			{
				HttpClient http = httpFactory.CreateClient();
				http.Timeout = TimeSpan.FromSeconds(20);
				using HttpResponseMessage resp = await http.GetAsync(
					$"{j.HostPublicBaseUrl}/api/collab/{j.AstroKey}/me/{j.HostReturnToken}", ct);
				// A non-success response leaves the row Pending, and the next tick retries it.
				if (!resp.IsSuccessStatusCode) continue;
				string body = await resp.Content.ReadAsStringAsync(ct);
				MeStatusDto? me = JsonSerializer.Deserialize<MeStatusDto>(body, JsonOpts);
				// A missing body or a status name that doesn't parse is ignored the same way.
				// Enum.TryParse is case-sensitive here.
				if (me == null || !Enum.TryParse(me.ApplicationStatus, out ApplicationStatus st))
				{
					continue;
				}
				if (st == ApplicationStatus.Pending)
				{
					continue; // still waiting
				}
				// Saved per join, so a failure on a later join does not lose status changes
				// already made.
				j.ApplicationStatus = st;
				j.ApplicationDeclineReason = me.ApplicationDeclineReason;
				j.LastSyncedAt = DateTimeOffset.UtcNow;
				await db.SaveChangesAsync(ct);
				logger.LogInformation("Collaboration '{Project}': application {Status}",
					j.ProjectName, st);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				logger.LogWarning(ex, "Application status sync failed for '{Project}'", j.ProjectName);
			}
		}
	}

	/// <summary>Links host contributions for every active project and notifies clients
	/// whenever anything was linked.</summary>
	private async Task LinkHostProjectsAsync(IxvoRiaDbContext db, CancellationToken ct)
	{
		List<CollaborationProject> open = await db.CollaborationProjects
			.Where(p => p.Status == CollaborationProjectStatus.Active)
			.ToListAsync(ct);
		foreach (var p in open)
		{
			int linked = await CollaborationHostLinker.LinkHostContributionsAsync(db, p, ct);
			if (linked > 0)
			{
				logger.LogInformation("Collaboration {Project}: linked {Count} host light frame(s)",
					p.ProjectName, linked);
				await hubContext.Clients.Group("all").SendAsync(
					"CollaborationChanged", new CollaborationChangedEvent(p.Id), ct);
			}
		}
	}

	/// <summary>Scan local light frames not yet logged for this collaboration,
	/// test their pointing against the host circle and the data scope, and record each one as
	/// queued or skipped.</summary>
	private async Task MatchLightsAsync(IxvoRiaDbContext db, JoinedCollaboration j, CancellationToken ct)
	{
		// The NOT EXISTS check means each photo gets at most one log row per join, and Skipped
		// rows count too. A frame is judged once and is not judged again if the circle or scope
		// changes later. Take(500) with that check processes the backlog in batches of 500 per
		// tick.
		var candidates = await db.Photos
			.Where(p => p.DownloadStatus == DownloadStatus.Downloaded
				&& p.LocalPath != null
				&& p.Metadata != null && p.Metadata.RaDegrees != null && p.Metadata.DecDegrees != null
				&& p.PhotoBucket != null
				&& p.PhotoBucket.PhotoType == PhotoType.Light
				&& !db.CollaborationAutoUploadLogs.Any(l =>
					l.JoinedCollaborationId == j.Id && l.PhotoId == p.Id))
			.Select(p => new
			{
				p.Id,
				DiscoveredAt = p.DiscoveredAt,
				BucketId = p.PhotoBucketId!.Value,
				SessionId = p.PhotoBucket!.SessionId,
				Ra = p.Metadata!.RaDegrees!.Value,
				Dec = p.Metadata.DecDegrees!.Value,
				Fov = p.Metadata.FovRadiusDegrees,
			})
			.Take(LightScanBatch)
			.ToListAsync(ct);
		if (candidates.Count == 0)
		{
			return;
		}
		HashSet<Guid> selSessions = new HashSet<Guid>();
		HashSet<Guid> selBuckets = new HashSet<Guid>();
		// Only Manual scope needs selections. For the other scopes the sets stay empty and
		// IsInDataScope does not read them.
		if (j.DataScope == ContributionDataScope.Manual)
		{
			var scopeItems = await db.JoinedCollaborationScopeItems
				.Where(i => i.JoinedCollaborationId == j.Id)
				.ToListAsync(ct);
			selSessions = scopeItems.Where(i => i.Kind == "Session").Select(i => i.LocalId).ToHashSet();
			selBuckets = scopeItems.Where(i => i.Kind == "Bucket").Select(i => i.LocalId).ToHashSet();
		}
		int inScope = 0;
		foreach (var c in candidates)
		{
			bool overlaps = AstrometryService.FrameIntersectsInterest(
				c.Ra, c.Dec, c.Fov, j.TargetRaDegrees, j.TargetDecDegrees, j.InterestRadiusDegrees);
			// The data scope is tested only when the frame overlaps the circle of interest.
			bool included = overlaps && CollaborationMatchService.IsInDataScope(
				j, c.DiscoveredAt, c.SessionId, c.BucketId, selSessions, selBuckets);
			if (included)
			{
				inScope++;
			}
			// Every candidate gets a row, included or not. Without the Skipped rows, the same
			// frames would be picked up again in every scan batch.
			db.CollaborationAutoUploadLogs.Add(new CollaborationAutoUploadLog
			{
				JoinedCollaborationId = j.Id,
				PhotoId = c.Id,
				SessionId = c.SessionId,
				Status = included ? AutoUploadStatus.Detected : AutoUploadStatus.Skipped,
			});
		}
		await db.SaveChangesAsync(ct);
		if (inScope > 0)
		{
			logger.LogInformation("Collaboration {Project}: {Count} new light frame(s) in scope of the circle of interest",
				j.ProjectName, inScope);
		}
	}

	/// <summary>Does a local record fall within the collaboration's data scope? Data newer
	/// than the join follows the auto-upload setting; older data follows the per-project
	/// scope: All = everything, Manual = explicitly selected sessions and buckets,
	/// None = nothing.</summary>
	internal static bool IsInDataScope(
		JoinedCollaboration j,
		DateTimeOffset discoveredAt,
		Guid sessionId,
		Guid bucketId,
		HashSet<Guid> selSessions,
		HashSet<Guid> selBuckets)
	{
		// The comparison is strict, so a frame discovered exactly at JoinedAt counts as older data
		// and follows DataScope.
		if (discoveredAt > j.JoinedAt)
		{
			return j.AutoUploadNewData;
		}
		return j.DataScope switch
		{
			ContributionDataScope.All => true,
			ContributionDataScope.None => false,
			ContributionDataScope.Manual => selSessions.Contains(sessionId) || selBuckets.Contains(bucketId),
			_ => true,
		};
	}

	/// <summary>Queue the calibration frames linked to the sessions that already
	/// contribute in-scope light frames (the light buckets' default dark/flat, the session
	/// default bias and the bias assignments).</summary>
	private async Task EnqueueAssignedCalibrationAsync(IxvoRiaDbContext db, JoinedCollaboration j, CancellationToken ct)
	{
		// Sessions that already have in-scope frames for this collaboration.
		var linkedSessionIds = await db.CollaborationAutoUploadLogs
			.Where(l => l.JoinedCollaborationId == j.Id && l.Status != AutoUploadStatus.Skipped)
			.Select(l => l.SessionId)
			.Distinct()
			.ToListAsync(ct);
		if (linkedSessionIds.Count == 0)
		{
			return;
		}
		// Only sessions with a SpaceObjectId count as light sessions for pulling in calibration.
		var lightSessionIds = await db.Sessions
			.Where(s => linkedSessionIds.Contains(s.Id) && s.SpaceObjectId != null)
			.Select(s => s.Id)
			.ToListAsync(ct);
		if (lightSessionIds.Count == 0)
		{
			return;
		}
		// Resolve the light buckets' calibration links, so the calibration frames the
		// lights reference travel with them.
		HashSet<Guid> resolved = new HashSet<Guid>();
		var linkRows = await db.PhotoBuckets
			.Where(b => lightSessionIds.Contains(b.SessionId) && b.PhotoType == PhotoType.Light)
			.Select(b => new { b.DefaultDarkBucketId, b.DefaultFlatBucketId })
			.ToListAsync(ct);
		foreach (var lr in linkRows)
		{
			if (lr.DefaultDarkBucketId is Guid d)
			{
				resolved.Add(d);
			}
			if (lr.DefaultFlatBucketId is Guid f)
			{
				resolved.Add(f);
			}
		}
		var sessionBiases = await db.Sessions
			.Where(s => lightSessionIds.Contains(s.Id) && s.DefaultBiasBucketId != null)
			.Select(s => s.DefaultBiasBucketId!.Value)
			.ToListAsync(ct);
		resolved.UnionWith(sessionBiases);
		var assignmentBiases = await db.SessionBiasAssignments
			.Where(a => lightSessionIds.Contains(a.SessionId))
			.Select(a => a.BiasBucketId)
			.ToListAsync(ct);
		resolved.UnionWith(assignmentBiases);
		if (resolved.Count == 0)
		{
			return;
		}
		List<Guid> bucketIds = resolved.ToList();

		// Calibration frames skip the sky and data-scope tests. Being linked to a contributing
		// light session is enough. The same one-row-per-photo check applies, and the backlog moves
		// in batches of 2000 per tick.
		var calibration = await db.Photos
			.Where(p => p.PhotoBucketId != null
				&& bucketIds.Contains(p.PhotoBucketId!.Value)
				&& p.DownloadStatus == DownloadStatus.Downloaded
				&& p.LocalPath != null
				&& !db.CollaborationAutoUploadLogs.Any(l =>
					l.JoinedCollaborationId == j.Id && l.PhotoId == p.Id))
			.Select(p => new { p.Id, p.PhotoBucket!.SessionId })
			.Take(CalibrationScanBatch)
			.ToListAsync(ct);
		if (calibration.Count == 0)
		{
			return;
		}
		foreach (var c in calibration)
		{
			db.CollaborationAutoUploadLogs.Add(new CollaborationAutoUploadLog
			{
				JoinedCollaborationId = j.Id,
				PhotoId = c.Id,
				SessionId = c.SessionId,
				Status = AutoUploadStatus.Detected,
			});
		}
		await db.SaveChangesAsync(ct);
		logger.LogInformation("Collaboration {Project}: {Count} assigned calibration frame(s) queued for upload",
			j.ProjectName, calibration.Count);
	}

	/// <summary>Integrated-mode participant step: obtains a host access grant first when
	/// there is none, matches and queues frames, mirrors their buckets onto the host and
	/// then pushes statuses, mappings and the manifest.</summary>
	private async Task ReconcileIntegratedAsync(IxvoRiaDbContext db, JoinedCollaboration j, CancellationToken ct)
	{
		// Enrolment comes first because every later host call depends on the return token. The
		// token is saved at once, so a failure later in this method does not lead to enrolling
		// again.
		if (string.IsNullOrEmpty(j.HostReturnToken))
		{
			string? token = await uploadClient.EnrollIntegratedAsync(j, ct);
			if (token == null)
			{
				return; // host unreachable; next tick retries
			}
			j.HostReturnToken = token;
			await db.SaveChangesAsync(ct);
		}
		await MatchLightsAsync(db, j, ct);
		await EnqueueAssignedCalibrationAsync(db, j, ct);
		// Give queued frames without a host bucket one, mirroring their session and bucket.
		List<CollaborationAutoUploadLog> unmapped = await db.CollaborationAutoUploadLogs
			.Where(l => l.JoinedCollaborationId == j.Id
				&& l.Status == AutoUploadStatus.Detected
				&& l.HostBucketId == null)
			.ToListAsync(ct);
		if (unmapped.Count > 0)
		{
			List<Guid> photoIds = unmapped.Select(l => l.PhotoId).ToList();
			// Photos without a bucket drop out of the map. Their logs keep HostBucketId null, so
			// ProcessUploadsAsync holds them back for integrated joins.
			var photoBuckets = (await db.Photos
					.Where(p => photoIds.Contains(p.Id))
					.Select(p => new { p.Id, p.PhotoBucketId })
					.ToListAsync(ct))
				.Where(x => x.PhotoBucketId.HasValue)
				.ToDictionary(x => x.Id, x => x.PhotoBucketId!.Value);
			List<Guid> localBucketIds = photoBuckets.Values.Distinct().ToList();
			List<PhotoBucket> buckets = await db.PhotoBuckets
				.Include(b => b.Session)
					.ThenInclude(s => s.SpaceObject)
				.Include(b => b.Channel)
				.Where(b => localBucketIds.Contains(b.Id))
				.ToListAsync(ct);
			var hostBuckets = new Dictionary<Guid, Guid>();
			foreach (PhotoBucket lb in buckets)
			{
				// If the session cannot be mirrored, its buckets are skipped. No map row is
				// written, so the next tick tries again.
				Guid? hostSessionId = await EnsureHostSessionAsync(db, j, lb.Session, ct);
				if (hostSessionId == null)
				{
					continue;
				}
				Guid? hostBucketId = await EnsureHostBucketAsync(db, j, hostSessionId.Value, lb, ct);
				if (hostBucketId != null)
				{
					hostBuckets[lb.Id] = hostBucketId.Value;
				}
			}
			// Logs whose bucket could not be mirrored stay unmapped and are retried on the next
			// tick.
			foreach (CollaborationAutoUploadLog log in unmapped)
			{
				if (photoBuckets.TryGetValue(log.PhotoId, out Guid localBucketId)
					&& hostBuckets.TryGetValue(localBucketId, out Guid hostBucketId))
				{
					log.HostBucketId = hostBucketId;
				}
			}
			await db.SaveChangesAsync(ct);
		}
		// These pushes run after the mirroring above, so they can resolve the host ids that it has
		// just created.
		await PushSessionStatusesAsync(db, j, ct);
		await PushMappingsAndAssignmentsAsync(db, j, ct);
		await PushReconcileManifestAsync(db, j, ct);
		j.LastExternalSyncAt = DateTimeOffset.UtcNow;
		await db.SaveChangesAsync(ct);
	}

	/// <summary>Re-sends every mirrored session, with its current status, to the host.</summary>
	private async Task PushSessionStatusesAsync(IxvoRiaDbContext db, JoinedCollaboration j, CancellationToken ct)
	{
		List<Guid> sessionIds = await db.CollaborationExternalStateMaps
			.Where(m => m.JoinedCollaborationId == j.Id && m.LocalKind == "Session")
			.Select(m => m.LocalId)
			.ToListAsync(ct);
		foreach (Guid sid in sessionIds)
		{
			Session? session = await db.Sessions
				.Include(x => x.SpaceObject)
				.FirstOrDefaultAsync(x => x.Id == sid, ct);
			if (session != null)
			{
				// Every mirrored session is sent again on every tick, so status changes made
				// locally reach the host. Coordinates are always sent as null.
				await uploadClient.UpsertSessionAsync(
					j, new { localId = session.Id.ToString(), objectName = session.SpaceObject?.Name, raDegrees = (double?)null, decDegrees = (double?)null, status = session.Status.ToString() }, ct);
			}
		}
	}

	/// <summary>Look-aside resolver: host id of a local session; creates the session on the
	/// host (ensure-only) when it doesn't exist there yet, remembering the mapping.</summary>
	private async Task<Guid?> EnsureHostSessionAsync(
		IxvoRiaDbContext db, JoinedCollaboration j, Session local, CancellationToken ct)
	{
		// If a map row exists, the host is not called, so only the first call creates the host
		// session. The map is saved at once, so it is kept even if a later step throws.
		var map = await db.CollaborationExternalStateMaps.FirstOrDefaultAsync(
			m => m.JoinedCollaborationId == j.Id && m.LocalKind == "Session" && m.LocalId == local.Id, ct);
		if (map != null)
		{
			return map.HostId;
		}
		Guid? hostId = await uploadClient.UpsertSessionAsync(
			j, new { localId = local.Id.ToString(), objectName = local.SpaceObject?.Name, raDegrees = (double?)null, decDegrees = (double?)null, status = local.Status.ToString() }, ct);
		if (hostId == null)
		{
			return null;
		}
		db.CollaborationExternalStateMaps.Add(new CollaborationExternalStateMap
		{
			JoinedCollaborationId = j.Id,
			LocalKind = "Session",
			LocalId = local.Id,
			HostId = hostId.Value,
		});
		await db.SaveChangesAsync(ct);
		return hostId;
	}

	/// <summary>Look-aside resolver for a bucket's host-side twin (parent session guaranteed
	/// by callers).</summary>
	private async Task<Guid?> EnsureHostBucketAsync(
		IxvoRiaDbContext db, JoinedCollaboration j, Guid hostSessionId, PhotoBucket lb, CancellationToken ct)
	{
		var map = await db.CollaborationExternalStateMaps.FirstOrDefaultAsync(
			m => m.JoinedCollaborationId == j.Id && m.LocalKind == "Bucket" && m.LocalId == lb.Id, ct);
		if (map != null)
		{
			return map.HostId;
		}
		// Called only when no bucket map exists yet. A null result writes no map, and the next
		// tick retries.
		Guid? hostId = await uploadClient.UpsertBucketAsync(
			j,
			hostSessionId,
			new
			{
				localId = lb.Id.ToString(),
				photoType = lb.PhotoType.ToString(),
				filterCode = lb.Channel is { IsValid: true } ? lb.Channel.Code : null,
				filter = lb.Filter,
				exposureSeconds = lb.ExposureSeconds,
				temperature = lb.Temperature,
				gain = lb.Gain,
				targetPhotos = lb.TargetPhotos,
			}, ct);
		if (hostId == null)
		{
			return null;
		}
		db.CollaborationExternalStateMaps.Add(new CollaborationExternalStateMap
		{
			JoinedCollaborationId = j.Id,
			LocalKind = "Bucket",
			LocalId = lb.Id,
			HostId = hostId.Value,
		});
		await db.SaveChangesAsync(ct);
		return hostId;
	}

	/// <summary>Host id of an already-mirrored local record, if any.</summary>
	private async Task<Guid?> HostIdAsync(IxvoRiaDbContext db, JoinedCollaboration j, string kind, Guid localId, CancellationToken ct)
	{
		return await db.CollaborationExternalStateMaps
			.Where(m => m.JoinedCollaborationId == j.Id && m.LocalKind == kind && m.LocalId == localId)
			.Select(m => (Guid?)m.HostId)
			.FirstOrDefaultAsync(ct);
	}

	/// <summary>Mirrors the telescope filter mappings, the light buckets' default dark/flat
	/// links and the bias assignments of the sessions with in-scope frames onto the host.</summary>
	private async Task PushMappingsAndAssignmentsAsync(IxvoRiaDbContext db, JoinedCollaboration j, CancellationToken ct)
	{
		// Same set of linked sessions as in EnqueueAssignedCalibrationAsync: sessions with at
		// least one non-Skipped log.
		List<Guid> linkedSessionIds = await db.CollaborationAutoUploadLogs
			.Where(l => l.JoinedCollaborationId == j.Id && l.Status != AutoUploadStatus.Skipped)
			.Select(l => l.SessionId)
			.Distinct()
			.ToListAsync(ct);
		if (linkedSessionIds.Count == 0)
		{
			return;
		}
		List<Guid> telescopeIds = await db.Sessions
			.Where(s => linkedSessionIds.Contains(s.Id) && s.TelescopeId != null)
			.Select(s => s.TelescopeId!.Value)
			.Distinct()
			.ToListAsync(ct);
		foreach (Guid tid in telescopeIds)
		{
			var mappings = await db.TelescopeFilterMappings
				.Where(m => m.TelescopeId == tid)
				.Select(m => new { m.FilterName, m.Channel.Code })
				.ToListAsync(ct);
			foreach (var m in mappings)
			{
				// The filter name is escaped because it becomes one segment of the URL path.
				await uploadClient.PutMeAsync(j, $"filter-mappings/{Uri.EscapeDataString(m.FilterName)}",
					new { filterChannel = m.Code }, ct);
			}
		}
		List<PhotoBucket> lightBuckets = await db.PhotoBuckets
			.Where(b => linkedSessionIds.Contains(b.SessionId) && b.PhotoType == PhotoType.Light)
			.ToListAsync(ct);
		foreach (PhotoBucket p in lightBuckets)
		{
			// Links are pushed only when both the light bucket and its dark or flat bucket already
			// have host twins. Missing twins are picked up on a later tick.
			Guid? hostId = await HostIdAsync(db, j, "Bucket", p.Id, ct);
			if (hostId == null)
			{
				continue;
			}
			if (p.DefaultDarkBucketId is Guid dark)
			{
				Guid? hostDark = await HostIdAsync(db, j, "Bucket", dark, ct);
				if (hostDark != null)
				{
					await uploadClient.PutMeAsync(j, $"buckets/{hostId}/default-dark",
						new { defaultDarkBucketId = hostDark.Value }, ct);
				}
			}
			if (p.DefaultFlatBucketId is Guid flat)
			{
				Guid? hostFlat = await HostIdAsync(db, j, "Bucket", flat, ct);
				if (hostFlat != null)
				{
					await uploadClient.PutMeAsync(j, $"buckets/{hostId}/default-flat",
						new { defaultFlatBucketId = hostFlat.Value }, ct);
				}
			}
		}
		List<SessionBiasAssignment> assignments = await db.SessionBiasAssignments
			.Where(a => linkedSessionIds.Contains(a.SessionId))
			.ToListAsync(ct);
		foreach (SessionBiasAssignment a in assignments)
		{
			Guid? hostSess = await HostIdAsync(db, j, "Session", a.SessionId, ct);
			Guid? hostBias = await HostIdAsync(db, j, "Bucket", a.BiasBucketId, ct);
			if (hostSess != null && hostBias != null)
			{
				// Sent only when both the session and the bias bucket are mirrored. The gain goes
				// along, so the host can tell assignments apart by gain.
				await uploadClient.PutMeAsync(j, $"sessions/{hostSess}/bias-assignment",
					new { a.Gain, hostBiasBucketId = hostBias }, ct);
			}
		}
	}

	/// <summary>Uploads the participant's asserted external ids for the host to reconcile into
	/// manifest mappings.</summary>
	private async Task PushReconcileManifestAsync(IxvoRiaDbContext db, JoinedCollaboration j, CancellationToken ct)
	{
		// Assert external ids for everything in scope (re-pushed each tick).
		List<Guid> mappedSessionIds = await db.CollaborationExternalStateMaps
			.Where(m => m.JoinedCollaborationId == j.Id && m.LocalKind == "Session")
			.Select(m => m.LocalId)
			.ToListAsync(ct);
		List<Guid> mappedBucketIds = await db.CollaborationExternalStateMaps
			.Where(m => m.JoinedCollaborationId == j.Id && m.LocalKind == "Bucket")
			.Select(m => m.LocalId)
			.ToListAsync(ct);
		// Reading back from Sessions drops mapped ids whose local record no longer exists, so only
		// existing records are asserted.
		List<Guid> sessionIds = await db.Sessions
			.Where(s => mappedSessionIds.Contains(s.Id))
			.Select(s => s.Id)
			.ToListAsync(ct);
		List<string> sessionExternalIds = sessionIds.Select(id => id.ToString()).ToList();
		List<Guid> bucketIds = await db.PhotoBuckets
			.Where(b => mappedBucketIds.Contains(b.Id))
			.Select(b => b.Id)
			.ToListAsync(ct);
		List<string> bucketExternalIds = bucketIds.Select(id => id.ToString()).ToList();
		List<Guid> inScopePhotoIds = await db.CollaborationAutoUploadLogs
			.Where(l => l.JoinedCollaborationId == j.Id && l.Status != AutoUploadStatus.Skipped)
			.Select(l => l.PhotoId)
			.ToListAsync(ct);
		// The photo ids are likewise filtered against Photos, so photos deleted locally are not
		// asserted.
		List<string> photoExternalIds = (await db.Photos
			.Where(p => inScopePhotoIds.Contains(p.Id))
			.Select(p => p.Id)
			.ToListAsync(ct)).Select(id => id.ToString()).ToList();
		await uploadClient.PostMeAsync(j, "reconcile",
			new { sessionExternalIds, bucketExternalIds, photoExternalIds }, ct);
	}

	/// <summary>Uploads queued frames to the host, retrying failed ones up to the attempt limit.</summary>
	private async Task ProcessUploadsAsync(IxvoRiaDbContext db, CancellationToken ct)
	{
		// Oldest rows first, at most 25 per tick. Rows at the attempt limit are left out even when
		// they are still Detected. Rows of inactive joins, and integrated rows whose host bucket
		// has not been mirrored yet, keep their status and are reconsidered on later ticks.
		List<CollaborationAutoUploadLog> queue = await db.CollaborationAutoUploadLogs
			.Where(l => l.Status == AutoUploadStatus.Detected && l.Attempts < MaxAttempts
				&& l.JoinedCollaboration.IsActive
				&& (l.JoinedCollaboration.Mode != ContributionMode.Integrated || l.HostBucketId != null))
			.OrderBy(l => l.CreatedAt)
			.Take(UploadsPerTick)
			.Include(l => l.JoinedCollaboration)
			.ToListAsync(ct);
		foreach (var log in queue)
		{
			// Stopping here leaves the remaining rows Detected for the next run.
			if (ct.IsCancellationRequested)
			{
				break;
			}
			Photo? photo = await db.Photos.FindAsync(new object[] { log.PhotoId }, ct);
			// Local frame no longer available (moved/removed before the upload ran)? Stop retrying.
			if (photo?.LocalPath == null)
			{
				log.Status = AutoUploadStatus.Skipped;
				await db.SaveChangesAsync(ct);
				continue;
			}
			string? abs = pathResolver.ToAbsolute(photo.LocalPath);
			if (abs == null || !File.Exists(abs))
			{
				log.Status = AutoUploadStatus.Skipped;
				await db.SaveChangesAsync(ct);
				continue;
			}
			// Claim the row (survives a restart via the Uploading->Detected reset).
			log.Status = AutoUploadStatus.Uploading;
			log.Attempts += 1;
			await db.SaveChangesAsync(ct);
			bool ok;
			try
			{
				// A mapped row goes to its host bucket and passes the photo id as its external id.
				// Otherwise the plain upload is used.
				if (log.HostBucketId is Guid hostBucketId)
				{
					ok = await uploadClient.UploadToBucketAsync(log.JoinedCollaboration, hostBucketId, abs, photo.FileName, photo.Id.ToString(), ct);
				}
				else
				{
					ok = await uploadClient.UploadAsync(log.JoinedCollaboration, abs, photo.FileName, ct);
				}
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Collaboration upload threw for photo {Photo}", log.PhotoId);
				ok = false;
			}
			if (ok)
			{
				log.Status = AutoUploadStatus.Uploaded;
				log.UploadedAt = DateTimeOffset.UtcNow;
				log.LastError = null;
			}
			else
			{
				// With MaxAttempts 5, failures 1 to 4 return the row to Detected. The fifth
				// failure sets Failed, which is final.
				log.Status = log.Attempts >= MaxAttempts ? AutoUploadStatus.Failed : AutoUploadStatus.Detected;
				log.LastError = "Upload to host failed.";
			}
			await db.SaveChangesAsync(ct);
		}
	}
}
