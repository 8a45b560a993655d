/*
 * Declares the cancellable mount operations a sequence runs: slewing with centering, parking,
 * unparking, going home, switching tracking on or off, and stopping.
 */
namespace IxvoRia.Api.Drivers.Sequencing;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IMountOps : IAsyncDisposable
{
    Task SlewAsync(ObjectCoordinates target, CenteringSettings centering, CancellationToken ct);
    Task ParkAsync(CancellationToken ct);
    Task UnparkAsync(CancellationToken ct);
    Task GoHomeAsync(CancellationToken ct);
    Task SetTrackingAsync(bool enabled, CancellationToken ct);
    Task StopAsync(CancellationToken ct);

    /// <summary>
    /// The default body throws NotSupportedException, as the polar alignment one does, so
    /// implementers override these only when able and callers must expect that exception.
    /// </summary>
    Task<MountState> ReadStateAsync(CancellationToken ct)
        => throw new NotSupportedException("This controller cannot report live mount state to a sequence.");

    Task<PolarAlignmentMeasurement> MeasurePolarAlignmentAsync(IProgress<string>? progress, CancellationToken ct)
        => throw new NotSupportedException("This controller cannot measure polar alignment for IxvoRia.");
}
