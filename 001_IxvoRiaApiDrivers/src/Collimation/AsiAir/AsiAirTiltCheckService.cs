using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Collimation.AsiAir;

/// <summary>
/// Runs Workshop's field tilt check on an ASIAIR rig: frames come from the ASIAIR's camera through
/// <see cref="AsiAirFrameSnapService"/>, and the focuser is driven through <see cref="AsiAirFocuserOps"/>.
/// </summary>
public sealed class AsiAirTiltCheckService : ITiltCheckService
{
    private readonly IAsiAirConnectionRegistry _connections;
    private readonly AsiAirFrameSnapService _capture;
    private readonly ILogger<AsiAirTiltCheckService> _log;
    private readonly TiltCheckEngine _engine;

    public AsiAirTiltCheckService(
        IAsiAirConnectionRegistry connections,
        AsiAirFrameSnapService capture,
        ILogger<AsiAirTiltCheckService> log)
    {
        _connections = connections;
        _capture = capture;
        _log = log;
        _engine = new TiltCheckEngine(log);
    }

    public TelescopeType Type => TelescopeType.AsiAir;

    public TiltCheckState GetState(Guid telescopeId) => _engine.GetState(telescopeId);

    public bool Cancel(Guid telescopeId) => _engine.Cancel(telescopeId);

    public TiltCheckState Start(
        Guid controllerId,
        Guid telescopeId,
        string telescopeName,
        string host,
        int apiPort,
        Action<TiltCheckState> onUpdate,
        string? captureDir = null)
    {
        var ctx = new WorkshopRunContext(controllerId, telescopeId, telescopeName, host, apiPort);
        return _engine.Start(ctx, () => new AsiAirFocuserOps(_connections, ctx, _log), _capture, onUpdate, captureDir);
    }
}
