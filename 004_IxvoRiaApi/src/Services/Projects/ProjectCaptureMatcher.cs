/*
 * Attributes an indexed photo to one project capture intent and records that claim as a
 * ProjectFrameAssessment. MatchExactAsync relies on the intent id carried by a live capture. It
 * only confirms that the intent is unclaimed, not expired, consistent with the capture's execution
 * and goal, and not armed after the frame. MatchDurableAsync has no such id, so it scores intents
 * from the same rig whose arming and completion overlap a one-hour bracket around the frame. Both
 * paths first ask ExistingAsync whether the photo is already assessed, and both end in
 * AttachAsync, which rechecks claims inside a transaction before writing. A tie at the top score
 * is written onto the executions involved instead of being attached.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.Json;

namespace IxvoRia.Api.Services.Projects;

public sealed class ProjectCaptureMatcher
{
  /// <summary>
  /// The wake signal and progress invalidator are optional, and AttachAsync uses them only after
  /// committing a transaction it opened itself.
  /// </summary>
  public ProjectCaptureMatcher(
    IxvoRiaDbContext db,
    ProjectSessionLinkService sessions,
    TimeProvider timeProvider,
    ILogger<ProjectCaptureMatcher> logger,
    IProjectSchedulerWakeSignal? wakeSignal = null,
    IProjectProgressInvalidator? progressInvalidator = null)
  {
    _db = db;
    _sessions = sessions;
    _timeProvider = timeProvider;
    _logger = logger;
    _wakeSignal = wakeSignal;
    _progressInvalidator = progressInvalidator;
  }

  private readonly IxvoRiaDbContext _db;
  private readonly ProjectSessionLinkService _sessions;
  private readonly TimeProvider _timeProvider;
  private readonly ILogger<ProjectCaptureMatcher> _logger;
  private readonly IProjectSchedulerWakeSignal? _wakeSignal;
  private readonly IProjectProgressInvalidator? _progressInvalidator;

  /// <summary>
  /// Lets a frame be stamped up to 5 s before its intent armed and still count, absorbing clock
  /// skew between camera and server.
  /// </summary>
  public static readonly TimeSpan CaptureClockTolerance = TimeSpan.FromSeconds(5);
  public static readonly TimeSpan DurableRecoveryBracket = TimeSpan.FromHours(1);
  /// <summary>
  /// Score weights: target, exposure and channel always add 75 once the hard gates pass, and time
  /// adds 40, 25 or 10. For example, a frame 12 s from its intent scores 75 + 25 = 100.
  /// </summary>
  public const int TimeWithinFiveSeconds = 40;
  public const int TimeWithinThirtySeconds = 25;
  public const int TimeWithinLinger = 10;
  public const int TargetExact = 25;
  public const int ExposureExact = 20;
  public const int GainExact = 10;
  public const int DeviceFilterExact = 10;
  public const int ChannelExact = 30;
  /// <summary>
  /// With the weights above, a frame within 30 s passes on time alone (100 or 115). Past 30 s it
  /// reaches only 85 and needs the gain or filter bonus to hit 95.
  /// </summary>
  public const int MinimumScore = 95;
  /// <summary>
  /// Exposure lengths are compared as absolute seconds, so 300.0005 and 300 match but 300.002 does
  /// not.
  /// </summary>
  public const double ExposureToleranceSeconds = 0.001;

  public async Task<ProjectCaptureMatchResult?> MatchExactAsync(
    Guid photoId,
    ActiveCapture capture,
    CancellationToken ct = default)
  {
    // A capture with no intent id cannot be attributed on this path.
    if (capture.ProjectIntentId is not { } intentId)
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    var existing = await ExistingAsync(photoId, ct);
    if (existing is not null)
    {
      return existing;
    }

    var intent = await _db.ProjectCaptureIntents
      .Include(x => x.Execution)
      .SingleOrDefaultAsync(x => x.Id == intentId, ct);
    // The execution and goal checks apply only when the capture carries those ids.
    if (intent is null
      || intent.MatchedPhotoId is not null
      || intent.State == ProjectCaptureIntentState.Expired
      || (capture.ProjectExecutionId is { } executionId && intent.ExecutionId != executionId)
      || (capture.ProjectGoalId is { } goalId && intent.GoalId != goalId))
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    var photo = await _db.Photos.AsNoTracking()
      .Where(x => x.Id == photoId)
      .Select(x => new { x.CapturedAt })
      .SingleOrDefaultAsync(ct);
    if (photo is null)
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    // If either timestamp is missing this check is skipped and the intent is attached.
    if (photo.CapturedAt is { } capturedAt
      && intent.ArmedAt is { } armedAt
      && capturedAt < armedAt - CaptureClockTolerance)
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    // No score is passed because this path never scores; it trusts the intent id.
    return await AttachAsync(photoId, intent, null, ct);
  }

  /// <summary>
  /// Targeted recovery for a capture that completed without a live registry entry. Every
  /// condition is still evaluated by <see cref="Score"/>; the only broadening is a bracket
  /// on the wall clock.
  /// </summary>
  public async Task<ProjectCaptureMatchResult?> MatchDurableAsync(
    Guid photoId,
    CancellationToken ct = default)
  {
    var existing = await ExistingAsync(photoId, ct);
    if (existing is not null)
    {
      // Even for an already assessed photo, session links are reconciled and saved, so a repeated
      // recovery can repair them.
      await _sessions.ReconcilePhotoAsync(_db, photoId, ct);
      await _db.SaveChangesAsync(ct);
      return existing;
    }

    var photo = await _db.Photos
      .Include(x => x.PhotoBucket).ThenInclude(x => x!.Channel)
      .Include(x => x.PhotoBucket).ThenInclude(x => x!.Session)
      .ThenInclude(x => x!.SpaceObject)
      .SingleOrDefaultAsync(x => x.Id == photoId, ct);
    var bucket = photo?.PhotoBucket;
    var session = bucket?.Session;
    // Only indexed light frames in locally managed, non-collaboration sessions with a capture time
    // and a channel can be recovered.
    if (photo is null || bucket is null || session is null
      || bucket.PhotoType != PhotoType.Light
      || photo.MetadataStatus != MetadataStatus.Indexed
      || session.IsExternallyManaged
      || bucket.IsExternallyManaged
      || session.CollaborationProjectId.HasValue
      || photo.CapturedAt is null
      || bucket.ChannelId is null)
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    var capturedAt = photo.CapturedAt.Value;
    // A frame captured at T keeps intents armed no later than T+1h whose exposure completed no
    // earlier than T−1h. Expired intents stay eligible as long as they recorded completion and
    // were never matched.
    var earliest = capturedAt - DurableRecoveryBracket;
    var latest = capturedAt + DurableRecoveryBracket;
    var candidates = _db.ProjectCaptureIntents
      .Include(x => x.Execution)
      .Where(x => (x.State == ProjectCaptureIntentState.ExposureCompleted
          || x.State == ProjectCaptureIntentState.Expired)
        && x.ExposureCompletedAt != null
        && x.MatchedPhotoId == null
        && x.ArmedAt != null
        && x.ArmedAt <= latest
        && x.ExposureCompletedAt >= earliest
        && ((session.TelescopeControllerId != null
            && x.ControllerId == session.TelescopeControllerId)
          || (session.TelescopeId != null
            && x.TelescopeId == session.TelescopeId)));

    // A step stamp whose intents all armed after the frame was captured is the registry's
    // one-frame bleed rather than the rig recording who captured this frame; such a stamp
    // is ignored and the rig's intents are scored by time instead.
    if (photo.SequenceStepRunId is { } stampedRunId)
    {
      // Stamped intents with no arm time are treated as in window.
      var stamped = await _db.ProjectCaptureIntents.AsNoTracking()
        .Where(x => x.SequenceStepRunId == stampedRunId)
        .Select(x => new { x.Id, x.ArmedAt, x.MatchedPhotoId })
        .ToListAsync(ct);
      var stampedWithinWindow = stamped
        .Where(x => x.ArmedAt is null || capturedAt >= x.ArmedAt.Value - CaptureClockTolerance)
        .ToList();
      if (stampedWithinWindow.Count > 0)
      {
        // The stamp points at a step whose plausible intents are all claimed, so the frame is not
        // offered to the rest of the rig.
        if (stampedWithinWindow.All(x => x.MatchedPhotoId != null))
        {
          return new ProjectCaptureMatchResult(
            ProjectCaptureMatchKind.NoExactMatch,
            photoId,
            null,
            null,
            null,
            null);
        }

        var stampedIds = stampedWithinWindow
          .Select(x => x.Id)
          .ToList();
        // The stamp narrows the candidates to that step's in-window intents. A stamp with no
        // intents at all leaves the candidates unnarrowed without logging.
        candidates = candidates.Where(x => stampedIds.Contains(x.Id));
      }
      else if (stamped.Count > 0)
      {
        _logger.LogDebug(
          "Photo {PhotoId} is stamped with step {StepRunId}, which armed after the frame was "
          + "captured; treating the stamp as the registry's one-frame bleed and scoring the "
          + "rig's intents by time instead",
          photoId,
          stampedRunId);
      }
    }

    // At most 50 candidates, lowest ids first, are scored in memory. Survivors sort by score and
    // then by id, so ranked[0] is stable.
    var ranked = (await candidates.OrderBy(x => x.Id).Take(50).ToListAsync(ct))
      .Select(intent => new { Intent = intent, Score = Score(photo, intent) })
      .Where(x => x.Score is not null && x.Score.Value >= MinimumScore)
      .OrderByDescending(x => x.Score)
      .ThenBy(x => x.Intent.Id)
      .ToList();
    if (ranked.Count == 0)
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    var best = ranked[0].Score!.Value;
    // Winners are every candidate sharing the top score; more than one means no single intent can
    // be chosen.
    var winners = ranked.Where(x => x.Score == best).ToList();
    if (winners.Count > 1)
    {
      var ids = winners.Select(x => x.Intent.Id).ToArray();
      // Each execution is passed once even when several of its intents tie, so each receives one
      // warning.
      await RecordAmbiguityAsync(photoId, best, winners
        .Select(x => x.Intent.Execution).DistinctBy(x => x.Id), ids, ct);
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.AmbiguousExactMatch,
        photoId,
        null,
        null,
        best,
        Array.AsReadOnly(ids));
    }

    return await AttachAsync(photoId, winners[0].Intent, best, ct);
  }

  internal static int? Score(Photo photo, ProjectCaptureIntent intent)
  {
    // Returns null when any hard condition fails, otherwise the summed weights. The channel,
    // target text and exposure must agree; gain and filter reject only when both sides are known
    // and differ.
    var bucket = photo.PhotoBucket;
    var session = bucket?.Session;
    if (bucket?.ChannelId != intent.ChannelId || session is null
      || session.SpaceObject is null || photo.CapturedAt is null)
    {
      return null;
    }

    if (!string.Equals(
        NormalizeTarget(session.SpaceObject.Name),
        NormalizeTarget(intent.TargetName),
        StringComparison.Ordinal))
    {
      return null;
    }

    if (Math.Abs(bucket.ExposureSeconds - intent.ExposureSeconds) > ExposureToleranceSeconds)
    {
      return null;
    }

    if (intent.Gain is not null && photo.Gain is not null && intent.Gain != photo.Gain)
    {
      return null;
    }

    if (intent.DeviceFilterName is not null
      && photo.RawFilter is not null
      && !string.Equals(intent.DeviceFilterName, photo.RawFilter, StringComparison.Ordinal))
    {
      return null;
    }

    // The distance is the smaller of the frame's offsets from arming and from completion. With
    // neither time known it is double.MaxValue, which always fails the linger gate.
    var reference = new[] { intent.ArmedAt, intent.ExposureCompletedAt }
      .Where(x => x is not null)
      .Select(x => Math.Abs((photo.CapturedAt.Value - x!.Value).TotalSeconds))
      .DefaultIfEmpty(double.MaxValue)
      .Min();
    if (reference > ActiveCaptureRegistry.DefaultLinger.TotalSeconds)
    {
      return null;
    }

    if (intent.ArmedAt is { } armedAt
      && photo.CapturedAt.Value < armedAt - CaptureClockTolerance)
    {
      // A frame dated before its own intent armed is the registry's one-frame bleed being
      // mistaken for identity. The linger gate above cannot catch it: ExposureCompletedAt is
      // later, so the minimum distance still reads as in-window.
      return null;
    }

    // Boundaries are inclusive: exactly 5 s scores 40 and exactly 30 s scores 25.
    var score = reference switch
    {
      <= 5 => TimeWithinFiveSeconds,
      <= 30 => TimeWithinThirtySeconds,
      _ => TimeWithinLinger,
    };
    score += TargetExact + ExposureExact + ChannelExact;
    // A missing photo gain earns no bonus; it only avoids rejection above.
    if (intent.Gain is not null && photo.Gain == intent.Gain)
    {
      score += GainExact;
    }

    if (intent.DeviceFilterName is not null
      && string.Equals(intent.DeviceFilterName, photo.RawFilter, StringComparison.Ordinal))
    {
      score += DeviceFilterExact;
    }

    return score;
  }

  /// <summary>
  /// Compatibility normalization folds width and presentation variants before non-letters and
  /// non-digits are dropped. For example, "NGC 7000" and "ngc-7000" both become "NGC7000".
  /// </summary>
  internal static string NormalizeTarget(string? value)
  {
    if (string.IsNullOrWhiteSpace(value))
    {
      return string.Empty;
    }

    var builder = new StringBuilder(value.Length);
    var normalized = value.Normalize(NormalizationForm.FormKC);
    for (var index = 0; index < normalized.Length; index++)
    {
      var character = normalized[index];
      if (char.IsLetterOrDigit(character))
      {
        builder.Append(char.ToUpperInvariant(character));
      }
    }

    return builder.ToString();
  }

  private async Task<ProjectCaptureMatchResult?> ExistingAsync(
    Guid photoId,
    CancellationToken ct)
  {
    // SingleOrDefaultAsync throws if the photo has more than one assessment, so one assessment per
    // photo is assumed.
    var existing = await _db.ProjectFrameAssessments
      .AsNoTracking()
      .Where(x => x.PhotoId == photoId)
      .Select(x => new { x.CaptureIntentId, x.ProjectId })
      .SingleOrDefaultAsync(ct);
    return existing is null
      ? null
      : new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.AlreadyMatched,
        photoId,
        existing.CaptureIntentId,
        existing.ProjectId,
        null,
        null);
  }

  private async Task<ProjectCaptureMatchResult> AttachAsync(
    Guid photoId,
    ProjectCaptureIntent intent,
    int? score,
    CancellationToken ct)
  {
    // The photo's bucket supplies the session to link; a photo without a bucket is not attached.
    var sessionId = await (
        from photo in _db.Photos
        join bucket in _db.PhotoBuckets on photo.PhotoBucketId equals (Guid?)bucket.Id
        where photo.Id == photoId
        select (Guid?)bucket.SessionId)
      .SingleOrDefaultAsync(ct);
    if (sessionId is null)
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    // A serializable transaction is started only when the caller has none. Inside a caller's
    // transaction, committing and notifying are left to the caller.
    await using var transaction = _db.Database.CurrentTransaction is null
      ? await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)
      : null;

    // Rechecked inside the transaction, because another matcher may have claimed the photo or
    // intent since the earlier reads. Returning here disposes the transaction uncommitted, so
    // nothing is written.
    var alreadyClaimed = await _db.ProjectFrameAssessments
      .AnyAsync(x => x.PhotoId == photoId || x.CaptureIntentId == intent.Id, ct);
    if (alreadyClaimed || intent.MatchedPhotoId is not null)
    {
      return new ProjectCaptureMatchResult(
        ProjectCaptureMatchKind.NoExactMatch,
        photoId,
        null,
        null,
        null,
        null);
    }

    var now = _timeProvider.GetUtcNow();
    intent.State = ProjectCaptureIntentState.Matched;
    intent.MatchedAt = now;
    intent.MatchedPhotoId = photoId;
    // The assessment starts with an empty reason-code list; it ties the photo to the intent's
    // project, target, execution, goal and panel.
    _db.ProjectFrameAssessments.Add(new ProjectFrameAssessment
    {
      ProjectId = intent.Execution.ProjectId,
      TargetId = intent.TargetId,
      ExecutionId = intent.ExecutionId,
      GoalId = intent.GoalId,
      MosaicPanelId = intent.MosaicPanelId,
      CaptureIntentId = intent.Id,
      PhotoId = photoId,
      ReasonCodesJson = "[]",
      CreatedAt = now,
      UpdatedAt = now,
    });
    await _sessions.EnsureCurrentLinkAsync(
      _db, intent.Execution.ProjectId, intent.TargetId,
      intent.ExecutionId, sessionId.Value, ct);

    await _db.SaveChangesAsync(ct);
    if (transaction is not null)
    {
      await transaction.CommitAsync(ct);
      // The progress invalidator takes precedence, and the scheduler wake is used only when no
      // invalidator is registered.
      if (_progressInvalidator is not null)
      {
        await _progressInvalidator.InvalidateAsync(intent.Execution.ProjectId, ct);
      }
      else
      {
        _wakeSignal?.Wake(intent.Execution.ProjectId, ProjectSchedulerWakeReason.ProgressChanged);
      }
    }

    _logger.LogInformation(
      "Matched Project intent {IntentId} to photo {PhotoId} with score {Score}",
      intent.Id,
      photoId,
      score);
    return new ProjectCaptureMatchResult(
      ProjectCaptureMatchKind.Matched,
      photoId,
      intent.Id,
      intent.Execution.ProjectId,
      score,
      null);
  }

  private async Task RecordAmbiguityAsync(
    Guid photoId,
    int score,
    IEnumerable<ProjectExecution> executions,
    IReadOnlyList<Guid> intentIds,
    CancellationToken ct)
  {
    // At most 10 intent ids go into the message, although the log line below lists them all.
    var message = JsonSerializer.Serialize(new
    {
      SchemaVersion = 1,
      Severity = "Warning",
      Code = "CaptureAttributionAmbiguous",
      PhotoId = photoId,
      Score = score,
      IntentIds = intentIds.Take(10).ToArray(),
      ObservedAt = _timeProvider.GetUtcNow(),
    });
    foreach (var execution in executions)
    {
      // Each execution's ErrorMessage is overwritten with the message, cut to 2000 characters.
      execution.ErrorMessage = message.Length <= 2000 ? message : message[..2000];
    }

    await _db.SaveChangesAsync(ct);
    _logger.LogWarning(
      "Project capture attribution is ambiguous for photo {PhotoId}: {IntentIds}",
      photoId,
      string.Join(",", intentIds));
  }
}
