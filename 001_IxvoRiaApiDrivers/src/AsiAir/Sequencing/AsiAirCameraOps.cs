using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// The camera verbs of an AsiAir sequence. Every method except the exposure
/// abort lands in the refusal below, because no verb that makes the AsiAir
/// expose and file a frame under external control is known. The exposure verb
/// IxvoRia knows is used for previews, and a sequence must never present a
/// preview as a capture.
/// </summary>
public sealed class AsiAirCameraOps : ICameraOps
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly SequencerRunContext _ctx;
    private readonly AsiAirSequencerTuning _tuning;
    private readonly ILogger _log;
    private AsiAirConnectionLease? _lease;

    public AsiAirCameraOps(
        IAsiAirConnectionRegistry connections,
        SequencerRunContext ctx,
        ILogger log,
        AsiAirSequencerTuning? tuning = null)
    {
        _connections = connections;
        _ctx = ctx;
        _log = log;
        _tuning = tuning ?? AsiAirSequencerTuning.Default;
    }

    /// <summary>
    /// The lease is taken on first use, not in the constructor, so an instance whose only calls are
    /// refused verbs never opens the imager socket on port 4700. Once taken, the same lease serves
    /// every later call until disposal.
    /// </summary>
    private AsiAirJsonRpcConnection Imager =>
        (_lease ??= _connections.Acquire(_ctx.ControllerId, AsiAirPorts.Imager, _ctx.TelescopeId, _ctx.TelescopeName, _ctx.Host)).Connection;

    public Task CaptureAndSaveAsync(CaptureSpec spec, CancellationToken ct) =>
        throw AsiAirCameraOpsProvider.Refuse("Camera.CaptureAndSave");

    public Task SetTargetTemperatureAsync(double targetC, CancellationToken ct) =>
        throw AsiAirCameraOpsProvider.Refuse("Camera.SetTemperature");

    public Task<double> ReadTemperatureAsync(CancellationToken ct) =>
        throw AsiAirCameraOpsProvider.Refuse("Camera.ReadTemperature");

    public Task CoolToAsync(double targetC, double toleranceC, TimeSpan timeout, CancellationToken ct) =>
        throw AsiAirCameraOpsProvider.Refuse("Camera.CoolTo");

    public Task WarmAsync(CancellationToken ct) =>
        throw AsiAirCameraOpsProvider.Refuse("Camera.Warm");

    /// <summary>
    /// Stop the exposure on the imager socket — the one camera verb the
    /// provider declares as supported.
    /// </summary>
    public async Task AbortExposureAsync(CancellationToken ct)
    {
        // Only one attempt is made. Failures other than the caller's cancellation are rewrapped so
        // the run reports a refused stop rather than a raw transport error.
        try
        {
            await Imager.CallAsync(
                    AsiAirSequencerVerbs.StopExposure,
                    null,
                    ct,
                    timeoutMs: _tuning.CallTimeoutMs,
                    maxAttempts: 1)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation passes through unchanged. A timeout-driven
            // cancellation with the token still live falls to the general catch instead.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"The AsiAir refused to stop the exposure: {ex.Message}", ex);
        }

        // Logged only after the call returned, so this line never appears for a stop that failed.
        _log.LogInformation(
            "AsiAir [{Telescope}] exposure stopped",
            _ctx.TelescopeName);
    }

    /// <summary>
    /// Disposes the lease only if a call ever acquired one. An instance that only refused verbs has
    /// nothing to release.
    /// </summary>
    public ValueTask DisposeAsync() => _lease?.DisposeAsync() ?? ValueTask.CompletedTask;
}
