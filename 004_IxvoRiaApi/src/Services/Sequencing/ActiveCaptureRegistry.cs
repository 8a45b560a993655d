using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// What a telescope's camera is exposing, right now.
/// </summary>
/// <param name="InstanceId">The <c>ActionInstance</c> the frames belong to; for a rotation-validation task, the task's
/// own id.</param>
/// <param name="StepRunId">The step this capture is inside, so the frames can be tied back to the step that produced them.
/// <see cref="Guid.Empty"/> for a rotation-validation task.</param>
/// <param name="TelescopeId">The telescope whose camera is exposing, and so whose frames these are.</param>
/// <param name="ControllerId">The controller scoping that camera's telescopes, so the answer also holds for frames that
/// carry no telescope binding. <c>null</c> when unknown; a capture with no controller never answers a controller
/// lookup.</param>
/// <param name="ProjectExecutionId">The project execution this capture is inside, for a project-driven run; <c>null</c>
/// otherwise.</param>
/// <param name="ProjectGoalId">The goal the execution is satisfying, for a project-driven run; <c>null</c> otherwise.</param>
/// <param name="ProjectIntentId">The intent being acquired, for a project-driven run; <c>null</c> otherwise.</param>
/// <param name="CameraRotationValidationTaskId">The device-test capture task this exposure belongs to, for a
/// rotation-validation run; <c>null</c> otherwise.</param>
public sealed record ActiveCapture(
    Guid InstanceId,
    Guid StepRunId,
    Guid TelescopeId,
    Guid? ControllerId,
    Guid? ProjectExecutionId = null,
    Guid? ProjectGoalId = null,
    Guid? ProjectIntentId = null,
    Guid? CameraRotationValidationTaskId = null);

/// <summary>
/// Which capture is exposing, telescope by telescope.
///
/// A telescope has one camera, so "the capture currently waiting on an exposure" is a fact about a telescope, and this
/// is where it lives. Frames arriving from a camera are attributed to the step or task recorded here.
///
/// A capture that has ended stays answerable for a short linger, so frames landing shortly after their step ended are
/// still attributed to it rather than to nothing.
/// </summary>
public sealed class ActiveCaptureRegistry
{
    /// <summary>
    /// How long an ended capture stays answerable when no linger is given.
    /// </summary>
    public static readonly TimeSpan DefaultLinger = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One per telescope that has ever begun a capture; slots are never removed, so Ended survives
    /// until overwritten by the next retirement.
    /// </summary>
    private sealed class Slot
    {
        /// <summary>
        /// The capture whose scope is still open; at most one per telescope.
        /// </summary>
        public ActiveCapture? Live;
        /// <summary>
        /// The most recently retired capture, answerable only while now - EndedAt is under the
        /// linger; a second retirement overwrites it, so only one ended capture is kept per
        /// telescope.
        /// </summary>
        public ActiveCapture? Ended;
        public DateTimeOffset EndedAt;
    }

    private ILogger<ActiveCaptureRegistry> logger;

    /// <summary>
    /// With the default of two minutes, a capture retired at 22:00:00 still answers at 22:01:59 but
    /// not at 22:02:00, since the comparison is strict.
    /// </summary>
    private readonly TimeSpan _linger;
    /// <summary>
    /// Every read and write of the slots, including Retire, happens under this lock; the dictionary
    /// and slots are not safe to touch without it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Slot> _byTelescope = new();

    public ActiveCaptureRegistry(ILogger<ActiveCaptureRegistry> logger, TimeSpan? linger = null)
    {
        this.logger = logger;
        _linger = linger ?? DefaultLinger;
    }

    /// <summary>
    /// Record that a step is now exposing on a telescope's camera, and stop recording it when the returned scope is
    /// disposed. Scopes on one telescope are expected not to nest in time: a step ends — disposing its scope — before
    /// the next one begins. When one arrives anyway it supersedes, and the older scope's dispose is a no-op.
    ///
    /// Returns a scope that does nothing when the step has no telescope: its frames could not be told apart from
    /// another rig's, so claiming them for it would be the same mistake made in reverse.
    /// </summary>
    public IDisposable Begin(
        Guid? telescopeId,
        Guid? controllerId,
        Guid instanceId,
        Guid stepRunId,
        Guid? projectExecutionId = null,
        Guid? projectGoalId = null,
        Guid? projectIntentId = null)
    {
        // The nil guid is treated the same as no telescope at all.
        if (telescopeId is not { } telescope || telescope == Guid.Empty)
        {
            logger.LogDebug(
                "Capture step {StepRunId} of run {InstanceId} is not bound to a telescope; its frames will not be linked to it",
                stepRunId,
                instanceId);
            // The shared no-op scope; disposing it never touches the registry, so callers can
            // dispose unconditionally.
            return NullScope.Instance;
        }

        var capture = new ActiveCapture(instanceId, stepRunId, telescope, controllerId, projectExecutionId,
            projectGoalId, projectIntentId);
        // Slot lookup, retirement of a leftover live capture and the new assignment form one step,
        // so a concurrent lookup never sees the slot empty in between.
        lock (_gate)
        {
            if (!_byTelescope.TryGetValue(telescope, out var slot))
            {
                _byTelescope[telescope] = slot = new Slot();
            }

            // A slot whose scope was lost without being disposed — an exception unwinding past the frame that began it —
            // still holds its capture. Retire it rather than overwrite it, so its frames keep their window instead of
            // losing their live resolution outright.
            if (slot.Live is not null)
            {
                // Retiring here replaces any earlier ended capture on the same telescope, so only
                // the newest leftover keeps its linger window.
                Retire(slot, DateTimeOffset.UtcNow);
            }

            slot.Live = capture;
        }

        logger.LogDebug(
            "Capture step {StepRunId} of run {InstanceId} is now exposing on telescope {Telescope}",
            stepRunId,
            instanceId,
            telescope);
        // The scope holds this exact capture instance, so its dispose can tell whether it is still
        // the live one.
        return new Scope(this, telescope, capture);
    }

    /// <summary>
    /// Marks a rotation-validation capture task as exposing on a telescope for the duration of its scope, so the
    /// frames it produces resolve to that task rather than to whatever the controller happens to have active.
    /// </summary>
    public IDisposable BeginRotationValidation(Guid telescopeId, Guid controllerId, Guid taskId)
    {
        // StepRunId is Guid.Empty and InstanceId is the task id, so consumers can tell a
        // validation frame from a step frame by either field.
        var capture = new ActiveCapture(
            InstanceId: taskId,
            StepRunId: Guid.Empty,
            TelescopeId: telescopeId,
            ControllerId: controllerId,
            CameraRotationValidationTaskId: taskId);

        lock (_gate)
        {
            if (!_byTelescope.TryGetValue(telescopeId, out var slot))
            {
                _byTelescope[telescopeId] = slot = new Slot();
            }

            // Same supersede rule as Begin: a leftover live capture is retired, not discarded.
            if (slot.Live is not null)
            {
                Retire(slot, DateTimeOffset.UtcNow);
            }

            slot.Live = capture;
        }

        logger.LogDebug(
            "Rotation validation task {TaskId} is exposing on telescope {Telescope}",
            taskId,
            telescopeId);
        return new Scope(this, telescopeId, capture);
    }

    /// <summary>
    /// The capture exposing on a telescope's camera, or <c>null</c>.
    ///
    /// A capture that has just ended stays answerable for the linger period, so a frame that lands shortly after its
    /// step ended is still attributed to that step.
    /// </summary>
    public ActiveCapture? ForTelescope(Guid telescopeId)
    {
        lock (_gate)
        {
            // Read under the lock so the linger check and the slot state agree.
            var now = DateTimeOffset.UtcNow;
            if (!_byTelescope.TryGetValue(telescopeId, out var slot))
            {
                return null;
            }

            // Live always wins over a lingering one, even if the ended capture is more recent than
            // expected.
            return slot.Live ?? Lingering(slot, now);
        }
    }

    /// <summary>
    /// The one active capture on a controller's cameras, or <c>null</c> when there is none or more than one.
    ///
    /// One camera serves one frame at a time, and a telescope has one camera, so a controller whose cameras expose two
    /// captures at once makes a frame ambiguous: attributing it to either would claim frames that may belong to the
    /// other. Live captures are asked first; only when no single one is live are recently ended ones consulted.
    /// </summary>
    public ActiveCapture? ForController(Guid controllerId)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // A single live match wins; lingering ones are only consulted when live gives none or
            // is ambiguous, and two lingering matches also yield null.
            return Sole(controllerId, now, live: true) ?? Sole(controllerId, now, live: false);
        }
    }

    /// <summary>
    /// The capture a frame belongs to. The telescope is asked first, because that is the strongest attribution a frame
    /// can be given; the controller is only consulted when the telescope gave no answer.
    /// </summary>
    public ActiveCapture? Resolve(Guid? telescopeId, Guid? controllerId)
    {
        // A telescope with no live or lingering capture falls through to the controller lookup
        // instead of answering null.
        if (telescopeId is { } telescope && ForTelescope(telescope) is { } byTelescope)
        {
            return byTelescope;
        }

        return controllerId is { } controller ? ForController(controller) : null;
    }

    private ActiveCapture? Lingering(Slot slot, DateTimeOffset now)
    {
        // Strict less-than: at exactly the linger age the ended capture no longer answers.
        return slot.Ended is not null && now - slot.EndedAt < _linger
            ? slot.Ended
            : null;
    }

    // The sole match is required, not the first: dictionary order would otherwise decide which of two capturing
    // cameras a frame belongs to.
    private ActiveCapture? Sole(Guid controllerId, DateTimeOffset now, bool live)
    {
        ActiveCapture? found = null;
        // Scans every telescope, so cost grows with the number of telescopes ever seen.
        foreach (var slot in _byTelescope.Values)
        {
            // A capture with a null ControllerId never equals controllerId, so it never answers
            // here.
            var capture = live ? slot.Live : Lingering(slot, now);
            if (capture is null || capture.ControllerId != controllerId)
            {
                continue;
            }

            if (found is not null)
            {
                // A second match makes the frame ambiguous, so the search stops with no answer
                // rather than picking one.
                return null;
            }

            found = capture;
        }

        return found;
    }

    private static void Retire(Slot slot, DateTimeOffset now)
    {
        slot.Ended = slot.Live;
        slot.EndedAt = now;
        slot.Live = null;
    }

    /// <summary>
    /// Retires the capture on a telescope, if it is still the live one.
    /// </summary>
    private void End(Guid telescopeId, ActiveCapture? capture)
    {
        lock (_gate)
        {
            // Only the capture that is still live: a scope superseded by a later one must not retire its successor.
            if (_byTelescope.TryGetValue(telescopeId, out var slot) && slot.Live == capture)
            {
                Retire(slot, DateTimeOffset.UtcNow);
            }
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly ActiveCaptureRegistry _owner;
        private readonly Guid _telescopeId;
        private readonly ActiveCapture _capture;
        private int _disposed;

        public Scope(ActiveCaptureRegistry owner, Guid telescopeId, ActiveCapture capture)
        {
            _owner = owner;
            _telescopeId = telescopeId;
            _capture = capture;
        }

        public void Dispose()
        {
            // Only the first Dispose reaches the registry, even when called concurrently from
            // several threads.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _owner.End(_telescopeId, _capture);
        }
    }

    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();

        public void Dispose()
        {
        }
    }
}
