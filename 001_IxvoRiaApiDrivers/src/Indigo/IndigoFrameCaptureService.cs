using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Indigo.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Workshop-shoot frame capture for an INDIGO camera.
///
/// <para>
/// CCD_UPLOAD_MODE is borrowed <i>CLIENT</i> for the duration of a frame and
/// restored afterwards, so the frame is handed over as a blob.
/// </para>
/// </summary>
public sealed class IndigoFrameCaptureService : IFrameCaptureService, ITelescopeCapability
{
    // Past the exposure itself, leave time for the frame to be read back and
    // transferred.
    private static readonly TimeSpan CaptureOverhead = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SettingTimeout = TimeSpan.FromSeconds(20);

    private readonly ILogger _log;

    private readonly FrameDownloadThrottle _throttle;

    /// <summary>
    /// Supplies the controller's current device selection — null where no
    /// controller supplies one.
    /// </summary>
    private readonly Func<Guid, IndigoDeviceSelection?>? _selection;

    /// <summary>
    /// Tracks ingest-task cancellations the capture itself causes, so they are
    /// not taken for an operator cancelling the controller.
    /// </summary>
    private readonly IndigoIngestSuppression? _suppression;

    public IndigoFrameCaptureService(
        ILogger log,
        Func<Guid, IndigoDeviceSelection?>? selection = null,
        IndigoIngestSuppression? suppression = null,
        FrameDownloadThrottle? throttle = null)
    {
        _log = log;
        _selection = selection;
        _suppression = suppression;
        _throttle = throttle ?? FrameDownloadThrottle.Shared;
    }

    public TelescopeType Type => TelescopeType.Indigo;

    /// <summary>
    /// Opens an INDIGO rig session for the telescope and takes one frame from
    /// its camera.
    /// </summary>
    public async Task<(ushort[] Rgb16Pixels, int Width, int Height)> SnapAsync(
        Guid controllerId, Guid telescopeId, string telescopeName,
        string host, int apiPort, int exposureMs, CancellationToken ct)
    {
        var session = new IndigoRigSession(
            new WorkshopRunContext(controllerId, telescopeId, telescopeName, host, apiPort), _log)
        {
            // Reads the controller's current selection each time it is asked.
            SelectionProvider = _selection is null ? null : () => _selection(controllerId),
        };

        await using (session)
            return await CaptureAsync(session, exposureMs, ct);
    }

    internal async Task<(ushort[] Pixels, int Width, int Height)> CaptureAsync(
        IndigoRigSession session, int exposureMs, CancellationToken ct)
    {
        // Every await here is bounded by the exposure plus the capture overhead.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels with the caller too, and reassigning ct means every later
        // await, including the throttle wait and the download, shares this one budget; with
        // exposureMs 30000 the whole capture gets 2.5 minutes.
        deadline.CancelAfter(TimeSpan.FromMilliseconds(exposureMs) + CaptureOverhead);
        ct = deadline.Token;

        var controllerId = session.Context.ControllerId;
        var telescopeName = session.Context.TelescopeName;
        var client = await session.ClientAsync(ct);
        var camera = await session.RequireAsync(IndigoRole.Camera, ct);

        var vector = client.Get(camera, "CCD_EXPOSURE");
        if (vector is null)
            throw new InvalidOperationException(
                $"'{camera}' does not publish CCD_EXPOSURE, so IxvoRia cannot take a frame from it. " +
                "Check that the camera is connected in your INDIGO client.");
        if (vector.State == IndigoState.Busy)
            throw new InvalidOperationException(
                $"'{camera}' is already exposing. Wait for the running exposure or sequence " +
                "to finish before shooting a workshop frame.");

        // CLIENT mode for the frame, restored before this returns.
        await using var restore = await BorrowUploadModeAsync(client, camera, ct);

        // Arm the ingest-task suppression before the first wait. The lease
        // expires after exposure + overhead and is disposed on every exit path
        // from here on.
        using var ingestLease = _suppression?.Suppress(controllerId,
            TimeSpan.FromMilliseconds(exposureMs) + CaptureOverhead);

        // Watch for the frame BEFORE starting the exposure, so a fast exposure
        // cannot deliver CCD_IMAGE before anyone is listening for it.
        using var announced = client.Watch(v =>
            string.Equals(v.Device, camera, StringComparison.Ordinal) &&
            string.Equals(v.Name, "CCD_IMAGE", StringComparison.Ordinal) &&
            v.BlobPath is not null);

        await client.EnableBlobsAsync(camera, "CCD_IMAGE", ct);

        // Clamps to 1 ms so a zero or negative exposure still sends a positive duration, 0.001 s;
        // 1500 ms becomes 1.5 s.
        var seconds = Math.Max(exposureMs, 1) / 1000.0;
        await client.SetAsync(camera, "CCD_EXPOSURE",
            new Dictionary<string, object?>(StringComparer.Ordinal) { ["EXPOSURE"] = seconds },
            TimeSpan.FromSeconds(seconds) + CaptureOverhead, ct);

        IndigoPropertyVector image;
        try
        {
            // Exposure completion and frame arrival are separate events, so this wait gets its own
            // overhead budget after the SetAsync returns.
            image = await announced.WaitAsync(CaptureOverhead, ct);
        }
        catch (TimeoutException)
        {
            // Only the timeout is translated; a cancellation from the deadline or caller still
            // propagates as OperationCanceledException.
            throw new InvalidOperationException(
                $"'{camera}' reported the exposure finished but never handed over a frame. " +
                "Check that its image format is one IxvoRia can read and that the server is " +
                "reachable over HTTP as well as on the property port.");
        }

        using var buffer = new MemoryStream();
        // Cap concurrent workshop downloads. The gate is tight around the
        // transfer alone — the exposure above is never held, so up to the cap
        // can expose at once and only their (brief) downloads serialize.
        using (await _throttle.EnterAsync(ct))
        {
            // BlobPath is non-null here because the watch predicate only accepts vectors that
            // carry one.
            await client.DownloadBlobAsync(image.BlobPath!, buffer, ct);
        }

        // Rewinds the stream the download just wrote to, so the reader starts at the first byte.
        buffer.Position = 0;
        (ushort[] Pixels, int Width, int Height) frame = FitsUShortReader.Read(buffer, "frame");
        _log.LogDebug("INDIGO [{Telescope}] workshop frame {W}x{H}",
            telescopeName, frame.Width, frame.Height);
        return frame;
    }

    /// <summary>
    /// Borrows CCD_UPLOAD_MODE=CLIENT for the capture and hands back a handle
    /// that restores the previous mode.
    ///
    /// <para>
    /// Restoration is best-effort: an exception mid-capture must surface as the
    /// capture's own error, not be masked by a failed cleanup.
    /// </para>
    /// </summary>
    private static async Task<IAsyncDisposable> BorrowUploadModeAsync(
        IndigoClient client, string camera, CancellationToken ct)
    {
        var current = client.Get(camera, "CCD_UPLOAD_MODE");
        // The selected mode is the first item whose switch is on; null when none is on.
        var previous = current?.Items.FirstOrDefault(i => i.Value.AsSwitch()).Key;
        // Nothing to borrow or undo when the camera has no upload mode property or is already in
        // CLIENT.
        if (current is null || previous == "CLIENT")
            return new Restore(null);

        // If this set fails, no Restore is returned and the exception leaves the capture before
        // any mode was changed by it.
        await client.SetAsync(camera, "CCD_UPLOAD_MODE",
            new Dictionary<string, object?>(StringComparer.Ordinal) { ["CLIENT"] = true },
            SettingTimeout, ct);
        // With no previously selected mode there is nothing to put back, so the camera stays in
        // CLIENT.
        return previous is null ? new Restore(null) : new Restore(() => client.SetAsync(
            camera, "CCD_UPLOAD_MODE",
            new Dictionary<string, object?>(StringComparer.Ordinal) { [previous] = true },
            SettingTimeout, CancellationToken.None));
    }

    private sealed class Restore : IAsyncDisposable
    {
        private readonly Func<Task>? _undo;
        public Restore(Func<Task>? undo) => _undo = undo;

        public async ValueTask DisposeAsync()
        {
            if (_undo is null) return;
            try { await _undo(); }
            catch (Exception) { }
        }
    }
}
