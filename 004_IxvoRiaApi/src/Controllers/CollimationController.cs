using IxvoRia.Api.Drivers.Collimation;
using IxvoRia.Api.Services.Collimation;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Live star collimation: start a run, fetch preview images and raw frames, recheck after
/// an adjustment, and cancel. Session state lives in <see cref="CollimationSessionManager"/>.
/// </summary>
[ApiController]
[Route("api/telescopes/{telescopeId:guid}/collimation")]
public class CollimationController : ControllerBase
{
    private readonly CollimationSessionManager _manager;

    public CollimationController(CollimationSessionManager manager)
    {
        _manager = manager;
    }

    /// <summary>Whether the server currently holds a live session for this telescope.</summary>
    [HttpGet]
    public IActionResult GetState(Guid telescopeId)
    {
        var state = _manager.GetState(telescopeId);
        // 204 rather than 404 when no session is held, so clients can poll for a session without
        // treating its absence as an error.
        return state == null ? NoContent() : Ok(state);
    }

    /// <summary>The processed preview image (PNG) from the latest captured frame.</summary>
    [HttpGet("preview")]
    public IActionResult Preview(Guid telescopeId)
    {
        var png = _manager.GetPreview(telescopeId);
        return png == null ? NotFound() : File(png, "image/png");
    }

    /// <summary>The star preview image (PNG).</summary>
    [HttpGet("preview/star")]
    public IActionResult StarPreview(Guid telescopeId)
    {
        var png = _manager.GetStarPreview(telescopeId);
        return png == null ? NotFound() : File(png, "image/png");
    }

    /// <summary>The star-break preview image (PNG).</summary>
    [HttpGet("preview/star-break")]
    public IActionResult StarBreakPreview(Guid telescopeId)
    {
        var png = _manager.GetStarBreakPreview(telescopeId);
        return png == null ? NotFound() : File(png, "image/png");
    }

    /// <summary>Raw 16-bit frame bytes (little-endian), with the frame size in headers.</summary>
    [HttpGet("frame.raw")]
    public IActionResult RawFrame(Guid telescopeId)
    {
        var frame = _manager.GetRawFrame(telescopeId);
        if (frame == null) return NotFound();
        var (pixels, width, height) = frame.Value;
        // Two bytes per 16-bit pixel. Buffer.BlockCopy counts bytes, not elements, so a 1920x1080
        // frame copies 2,073,600 pixels as 4,147,200 bytes.
        var bytes = new byte[pixels.Length * 2];
        Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
        // Headers must be set before the file result is returned. The raw stream has no header of
        // its own, so these values and the file name are the only record of the frame shape.
        Response.Headers["X-Frame-Width"] = width.ToString();
        Response.Headers["X-Frame-Height"] = height.ToString();
        return File(bytes, "application/octet-stream", $"collim_{width}x{height}.raw16");
    }

    /// <summary>
    /// Starts a run for the telescope, or returns the state of the run already in progress.
    /// </summary>
    [HttpPost("start")]
    public async Task<IActionResult> Start(Guid telescopeId,
        [FromQuery] int? defocusSteps, [FromQuery] DefocusDirection? defocusDirection,
        [FromQuery] int? exposureMs, [FromQuery] bool measureOnly,
        [FromQuery] string? method, [FromQuery] double? focalLengthMm,
        [FromQuery] double? apertureMm, [FromQuery] double? secondaryDistMm,
        [FromQuery] bool autoCenter, CancellationToken ct)
    {
        // The arguments follow StartAsync's parameter order, not this action's, with ct in the
        // middle. An omitted defocusDirection becomes the enum's default value.
        var outcome = await _manager.StartAsync(
            telescopeId, defocusSteps, exposureMs, measureOnly, ct, method,
            focalLengthMm, apertureMm, secondaryDistMm, autoCenter,
            defocusDirection.GetValueOrDefault());
        // AlreadyRunning returns 200 with the current run's state, so repeated start calls don't
        // fail. Any status not listed here maps to 500.
        return outcome.Status switch
        {
            CollimationStartStatus.Started or CollimationStartStatus.AlreadyRunning =>
                Ok(outcome.State),
            CollimationStartStatus.TelescopeNotFound =>
                NotFound(new { message = "Telescope not found." }),
            CollimationStartStatus.Offline =>
                BadRequest(new
                {
                    message =
                        "This telescope is offline: its controller is currently capturing with another telescope."
                }),
            CollimationStartStatus.Unavailable =>
                BadRequest(new
                {
                    message =
                        "This telescope's controller does not support collimation."
                }),
            _ => StatusCode(500)
        };
    }

    /// <summary>
    /// Continues a run that is awaiting adjustment. 409 if nothing is awaiting adjustment.
    /// </summary>
    [HttpPost("recheck")]
    public IActionResult Recheck(Guid telescopeId)
    {
        // State is read only after Recheck returns true, so the response shows the run as it is
        // once continued.
        return _manager.Recheck(telescopeId)
            ? Ok(_manager.GetState(telescopeId))
            : Conflict(new { message = "No collimation run is awaiting adjustment." });
    }

    /// <summary>Cancels the active run (if any).</summary>
    [HttpPost("cancel")]
    public async Task<IActionResult> Cancel(Guid telescopeId)
    {
        var removed = await _manager.CancelAsync(telescopeId);
        // 204 when there was no run to remove. Otherwise the state is re-read after cancellation.
        return removed ? Ok(_manager.GetState(telescopeId)) : NoContent();
    }
}
