using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Runs Workshop's field tilt check on a NINA rig.
/// </summary>
/// <remarks>
/// <para>
/// Capability routing hands this the telescope's Type and nothing else — no Model — so the
/// type alone selects it.
/// </para>
/// <para>
/// Each run gets its own <see cref="NinaFocuserOps"/>, built from the run's context when
/// the engine asks for it; frames are taken through the shared capture service.
/// </para>
/// </remarks>
public sealed class NinaTiltCheckService : ITiltCheckService
{
    private readonly TiltCheckEngine _engine;
    private readonly NinaFrameCaptureService _capture;
    private readonly ILogger<NinaTiltCheckService> _log;

    public NinaTiltCheckService(NinaFrameCaptureService capture, ILogger<NinaTiltCheckService> log)
    {
        _capture = capture;
        _log = log;
        // The engine is built once per service and keyed by telescope id, so state and cancel
        // calls find the run that Start began.
        _engine = new TiltCheckEngine(_log);
    }

    public TelescopeType Type => TelescopeType.Nina;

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
        var context = new WorkshopRunContext(controllerId, telescopeId, telescopeName, host, apiPort);
        return _engine.Start(
            context,
            () => new NinaFocuserOps(context, _log),
            _capture,
            onUpdate,
            captureDir);
    }
}
