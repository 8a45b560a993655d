/*
 * Takes one preview-exposure frame from an AsiAir, with the connection details supplied on each
 * call. SnapAsync leases the imager connection and a preview client for that call only. It makes
 * sure capture is idle, sets exposure and binning, starts a preview exposure, waits for the
 * capture state to go busy and then idle, and fetches the decoded JPEG preview. A stop_exposure is
 * attempted afterwards whether the snap succeeded or threw.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation.AsiAir;

/// <summary>
/// Frame snap for the workshop panel's autofocus tool, over an AsiAir's
/// port 4700 imager connection — the same shape <see cref="AsiAirCollimationSession"/>
/// uses for its own capture (<c>EnsureCaptureIdleAsync</c>&rarr;
/// <c>set_camera_exp_and_bin</c>&rarr;<c>start_exposure</c>&rarr;poll
/// <c>get_app_state</c> until capture goes idle &rarr; the JPEG preview via
/// <see cref="AsiAirPreviewClient"/>).
/// </summary>
public sealed class AsiAirFrameSnapService : IFrameCaptureService, ITelescopeCapability
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly ILogger<AsiAirFrameSnapService> _log;

    public AsiAirFrameSnapService(IAsiAirConnectionRegistry connections, ILogger<AsiAirFrameSnapService> log)
    {
        _connections = connections;
        _log = log;
    }

    public TelescopeType Type => TelescopeType.AsiAir;

    public async Task<(ushort[] Rgb16Pixels, int Width, int Height)> SnapAsync(
        Guid controllerId, Guid telescopeId, string telescopeName, string host,
        int apiPort, int exposureMs, CancellationToken ct)
    {
        // Both await using declarations release the lease and the preview client when SnapAsync
        // returns or throws.
        await using var lease = _connections.Acquire(controllerId,
            AsiAirPorts.Imager, telescopeId, telescopeName, host);
        var imager = lease.Connection;

        await using var preview = new AsiAirPreviewClient(host, _log);
        await EnsureCaptureIdleAsync(imager, ct);
        // exposureMs is scaled by 1000 before sending, so 2000 ms goes out as exp 2000000.
        await imager.CallVoidAsync("set_camera_exp_and_bin",
            new[] { new { exp = exposureMs * 1000, bin = 1 } }, ct);
        await imager.CallVoidAsync("start_exposure", new { preview = true }, ct);

        try
        {
            await WaitForExposureAsync(imager, exposureMs, ct);
            // 60s wall for the preview fetch.
            var frame = await preview.FetchPreviewAsync(ct, 60000);
            _log.LogInformation("Workshop snap: preview {W}x{H} ({Exp}ms)", frame.Width, frame.Height, exposureMs);
            return (frame.Pixels, frame.Width, frame.Height);
        }
        finally
        {
            try
            {
                // Sent with CancellationToken.None so it still goes out after a cancelled wait.
                // Any failure is swallowed, so it can't replace the snap's own result or
                // exception.
                await imager.CallAsync("stop_exposure", null, CancellationToken.None, 5000, 1);
            }
            catch { }
        }
    }

    private static async Task EnsureCaptureIdleAsync(AsiAirJsonRpcConnection imager, CancellationToken ct)
    {
        var stopIssued = false;
        for (var i = 0; i < 10; i++)
        {
            JsonElement appState;
            try { appState = await imager.CallAsync("get_app_state", null, ct, 20000, 4); }
            catch (OperationCanceledException) { throw; }
            catch { return; }

            // A non-object reply, a missing capture.state, or an idle state all count as ready. A
            // failed peek above also returns, leaving the capture itself to decide.
            if (appState.ValueKind != JsonValueKind.Object ||
                !appState.TryGetProperty("capture", out var cap) ||
                !cap.TryGetProperty("state", out var st) ||
                st.GetString() == "idle")
                return;

            // Only one stop is sent. Later rounds just wait 500 ms and peek again, so about 10
            // rounds pass before the busy error below.
            if (!stopIssued)
            {
                stopIssued = true;
                try
                {
                    await imager.CallAsync("stop_exposure", null, ct, 5000, 1);
                }
                catch { }
            }

            await Task.Delay(500, ct);
        }

        throw new InvalidOperationException(
            "The AsiAir is busy capturing and would not go idle — if the AsiAir app is " +
            "running a preview or focus loop, stop it, then retry.");
    }

    private static async Task WaitForExposureAsync(AsiAirJsonRpcConnection imager, int exposureMs, CancellationToken ct)
    {
        var t0 = DateTime.UtcNow;
        // The wait window grows with the exposure: a 2000 ms exposure gives 2 + 25 = 27 s.
        var window = exposureMs / 1000.0 + 25;
        var sawBusy = false;
        while ((DateTime.UtcNow - t0).TotalSeconds < window)
        {
            ct.ThrowIfCancellationRequested();
            var appState = await imager.CallAsync("get_app_state", null, ct, 20000, 4);
            if (appState.ValueKind == JsonValueKind.Object &&
                appState.TryGetProperty("capture", out var cap) &&
                cap.TryGetProperty("state", out var st))
            {
                // A busy sighting marks the exposure as started. Idle only counts after that and
                // more than 3 s in, so an idle state read before the camera picks up the start
                // isn't taken as finished.
                if (st.GetString() != "idle") sawBusy = true;
                else if (sawBusy && (DateTime.UtcNow - t0).TotalSeconds > 3) return;
            }
            await Task.Delay(500, ct);
        }

        // Reached whether or not a busy state was ever seen.
        throw new TimeoutException("The AsiAir's exposure did not finish in time — if the AsiAir app is " +
            "capturing simultaneously, stop it, then retry.");
    }
}
