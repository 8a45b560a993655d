using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina
{
    /// <summary>
    /// Captures a workshop frame through NINA's own REST API — a capture with <c>Save</c>
    /// set, so the frame lands in NINA's image history — then downloads that frame's FITS
    /// file into memory and reads its pixels.
    /// </summary>
    public sealed class NinaFrameCaptureService : IFrameCaptureService, ITelescopeCapability
    {
        /// <summary>
        /// How long to wait, on top of the exposure's own length, for NINA to capture and
        /// hand over the frame.
        /// </summary>
        static readonly TimeSpan CaptureOverhead = TimeSpan.FromMinutes(2);
        static readonly TimeSpan IndexPollInterval = TimeSpan.FromMilliseconds(250);
        static readonly TimeSpan IndexWait = TimeSpan.FromSeconds(15);

        readonly ILogger _log;
        readonly FrameDownloadThrottle _throttle;
        readonly HttpClient _http;
        public TelescopeType Type => TelescopeType.Nina;

        public NinaFrameCaptureService(Microsoft.Extensions.Logging.ILogger log, FrameDownloadThrottle? throttle = null)
        {
            _log = log;
            _throttle = throttle ?? FrameDownloadThrottle.Shared;
            // No client-level timeout, so the linked deadline above is the only time limit on a
            // capture and its download.
            _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        }

        public async Task<(ushort[] Rgb16Pixels, int Width, int Height)> SnapAsync(
            Guid controllerId, Guid telescopeId, string telescopeName, string host, int apiPort,
            int exposureMs, CancellationToken ct)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Example: a 30 000 ms exposure gives a 32-minute limit covering the status check,
            // capture, index wait and download together.
            deadline.CancelAfter(TimeSpan.FromMilliseconds(exposureMs) + CaptureOverhead);
            ct = deadline.Token;

            // Pinned to the v2 API surface.
            var api = new NinaApiClient(_http, host, apiPort, _log, "v2");
            NinaCameraInfo info = await api.GetCameraInfoAsync(ct);
            // Checked first so a workshop frame never interrupts an exposure NINA is already
            // taking.
            if (info.IsExposing)
                throw new InvalidOperationException("NINA is currently exposing. Stop the running sequence, or wait for it to finish, before shooting a workshop frame.");
            if (!info.Connected)
                throw new InvalidOperationException("NINA has no camera connected.");

            // Save is required: the frame is fetched back from NINA's image history, which only
            // lists saved images.
            await api.CaptureAsync(new NinaCaptureRequest
            {
                Duration = exposureMs / 1000.0,
                ImageType = "snapshot",
                Save = true,
                // A workshop frame is analysed once and discarded, so no preview image is built.
                OmitImage = true,
                WaitForResult = true
            }, ct);

            using var stream = new MemoryStream();
            await DownloadNewestSnapshotAsync(api, stream, ct);
            // Rewound because the download left the position at the end.
            stream.Position = 0;

            var (pixels, width, height) = FitsUShortReader.Read(stream, "frame");
            _log.LogDebug("NINA [{Telescope}] workshop frame {W}x{H}", telescopeName, width, height);
            return (pixels, width, height);
        }

        /// <summary>
        /// The capture returns once the exposure completes, but the frame may not be listed
        /// in NINA's image history yet. Polls the snapshot count and downloads the newest
        /// one, retrying until <see cref="IndexWait"/> has passed.
        /// </summary>
        async Task DownloadNewestSnapshotAsync(NinaApiClient api, Stream destination, CancellationToken ct)
        {
            DateTime deadline = DateTime.UtcNow + IndexWait;
            bool downloadFailed = false;
            while (true)
            {
                // The newest snapshot is taken as count - 1; a snapshot saved by something else in
                // between would be downloaded instead.
                int count = await api.GetImageCountAsync("SNAPSHOT", ct);
                if (count > 0)
                {
                    try
                    {
                        using var _ = await _throttle.EnterAsync(ct);
                        // Downloads go through the shared throttle so several frames are not
                        // pulled at once.
                        await api.DownloadImageFitsAsync(count - 1, destination, "SNAPSHOT", ct);
                        break;
                    }
                    catch (NinaApiException) when (DateTime.UtcNow < deadline)
                    {
                        // The frame was listed but its file could not be returned yet. Keep waiting.
                        destination.SetLength(0);
                        downloadFailed = true;
                    }
                }

                if (DateTime.UtcNow >= deadline)
                    throw new InvalidOperationException(downloadFailed
                        ? "NINA listed the frame but could not return it. If this persists, check the NINA log for image-save errors."
                        : "NINA reported the capture finished but did not produce a frame to download. Check that image saving is enabled, and that NINA's image file path is an absolute path — a relative one makes NINA's own save event fail.");

                await Task.Delay(IndexPollInterval, ct);
            }
        }
    }
}
