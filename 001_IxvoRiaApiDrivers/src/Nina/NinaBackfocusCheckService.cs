/*
 * Runs NINA's backfocus check by handing the shared check engine NINA-specific focuser moves and
 * frame capture. Start packs the run details into a context, while state queries and cancellation
 * are passed to the engine by telescope id.
 */
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// NINA's slice of the backfocus check: the focuser moves go through
/// <see cref="NinaFocuserOps"/>, the frames through <see cref="NinaFrameCaptureService"/>,
/// and the shared engine runs the check itself.
/// </summary>
public sealed class NinaBackfocusCheckService : IBackfocusCheckService, ITelescopeCapability
{
    private readonly NinaFrameCaptureService _capture;
    private readonly ILogger<NinaBackfocusCheckService> _log;
    private readonly BackfocusCheckEngine _engine;

    public NinaBackfocusCheckService(NinaFrameCaptureService capture,
        ILogger<NinaBackfocusCheckService> log)
    {
        _capture = capture;
        _log = log;
        // The engine is built here rather than injected, so it shares this service's logger.
        _engine = new BackfocusCheckEngine(_log);
    }

    public TelescopeType Type => TelescopeType.Nina;

    public BackfocusCheckState GetState(Guid telescopeId) => _engine.GetState(telescopeId);

    public bool Cancel(Guid telescopeId) => _engine.Cancel(telescopeId);

    public BackfocusCheckState Start(
        Guid controllerId, Guid telescopeId, string telescopeName, string host, int apiPort,
        Action<BackfocusCheckState> onUpdate, string? captureDir = null)
    {
        var ctx = new WorkshopRunContext(controllerId, telescopeId, telescopeName, host, apiPort);
        // The focuser is supplied as a factory, so the engine gets fresh focuser operations bound
        // to this run's context.
        return _engine.Start(
            ctx,
            createFocuser: () => new NinaFocuserOps(ctx, _log),
            capture: _capture,
            onUpdate,
            captureDir);
    }
}
