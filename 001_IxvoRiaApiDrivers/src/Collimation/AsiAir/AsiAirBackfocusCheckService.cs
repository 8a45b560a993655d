/*
 * Adapts the shared backfocus check engine to ASIAIR rigs. Start packs the run's identifiers and
 * address into a WorkshopRunContext, then hands the engine that context, a focuser factory over
 * the connection registry, the frame snap service, the update callback and an optional capture
 * directory. GetState and Cancel pass straight through to the same engine, keyed by telescope id.
 */
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation.AsiAir;

/// <summary>
/// Starts and tracks a backfocus check on an ASIAIR rig: frames come from the ASIAIR's camera, and the
/// focuser is driven through <see cref="AsiAirFocuserOps"/>.
/// </summary>
public sealed class AsiAirBackfocusCheckService : IBackfocusCheckService
{
    private IAsiAirConnectionRegistry _connections;
    private AsiAirFrameSnapService _capture;
    private ILogger<AsiAirBackfocusCheckService> _log;
    private readonly BackfocusCheckEngine _engine;

    public AsiAirBackfocusCheckService(
        IAsiAirConnectionRegistry connections,
        AsiAirFrameSnapService capture,
        ILogger<AsiAirBackfocusCheckService> log)
    {
        _connections = connections;
        _capture = capture;
        _log = log;
        _engine = new BackfocusCheckEngine(log);
    }

    public TelescopeType Type => TelescopeType.AsiAir;

    public BackfocusCheckState GetState(Guid telescopeId) => _engine.GetState(telescopeId);

    public bool Cancel(Guid telescopeId) => _engine.Cancel(telescopeId);

    public BackfocusCheckState Start(
        Guid controllerId,
        Guid telescopeId,
        string telescopeName,
        string host,
        int apiPort,
        Action<BackfocusCheckState> onUpdate,
        string? captureDir = null)
    {
        var ctx = new WorkshopRunContext(controllerId, telescopeId, telescopeName, host, apiPort);
        // The engine gets a factory rather than an instance, so each call builds a fresh
        // AsiAirFocuserOps over this run's context and the shared registry.
        IFocuserOps Focuser() => new AsiAirFocuserOps(_connections, ctx, _log);
        return _engine.Start(ctx, Focuser, _capture, onUpdate, captureDir);
    }
}
