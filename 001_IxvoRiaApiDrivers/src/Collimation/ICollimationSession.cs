using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// An open collimation session; disposing it ends the session.
/// </summary>
public interface ICollimationSession : IAsyncDisposable
{
    /// <summary>Autofocus; each focus sample is reported as it is taken.</summary>
    Task<AutofocusResult> AutofocusAsync(Action<FocusSample> onSample, CancellationToken ct);

    /// <summary>Defocus by the given number of focuser steps.</summary>
    Task DefocusAsync(int steps, CancellationToken ct);

    /// <summary>Find the star; the default implementation finds nothing.</summary>
    Task<StarShot?> LocateStarAsync(Action<CollimationFramePreview> onPreview, CancellationToken ct)
        => Task.FromResult<StarShot?>(null);

    /// <summary>
    /// Make sure the mount keeps the star in view; does nothing by default.
    /// </summary>
    Task EnsureTrackingAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>One measurement round; frame previews are reported as they arrive.</summary>
    Task<CollimationMeasurement> MeasureAsync(int round, Action<CollimationFramePreview> onPreview, CancellationToken ct);

    /// <summary>Nudge the mount in a direction for the given time; false when not supported.</summary>
    Task<bool> NudgeMountAsync(MoveDirection direction, int durationMs, CancellationToken ct)
        => Task.FromResult(false);
}
