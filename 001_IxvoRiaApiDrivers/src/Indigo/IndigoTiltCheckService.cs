using System;
using IxvoRia.Api.Drivers.Indigo.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// The INDIGO tilt check, bound to <see cref="TelescopeType.Indigo"/>.
///
/// The measurement is the engine's, shared with every other driver. What is the server's own is the
/// focuser: each run builds its own <see cref="IndigoRigSession"/> and drives the focuser through
/// <see cref="IndigoWorkshopFocuser"/>, which hands out an <see cref="IndigoFocuserOps"/>.
/// </summary>
public sealed class IndigoTiltCheckService : ITiltCheckService, ITelescopeCapability
{
    private readonly IndigoFrameCaptureService _capture;
    private readonly ILogger<IndigoTiltCheckService> _log;
    private readonly Func<Guid, IndigoDeviceSelection>? _selection;
    private readonly TiltCheckEngine _engine;
    public IndigoTiltCheckService(
        IndigoFrameCaptureService capture,
        ILogger<IndigoTiltCheckService> log,
        Func<Guid, IndigoDeviceSelection>? selection = null)
    {
        _capture = capture;
        _log = log;
        _selection = selection;
        // The engine keeps per-telescope run state, so GetState and Cancel only see runs started
        // through this instance.
        _engine = new TiltCheckEngine(_log);
    }

    public TelescopeType Type => TelescopeType.Indigo;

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
        return _engine.Start(
            ctx,
            () => IndigoWorkshopFocuser.For(ctx, _log, _selection),
            _capture,
            onUpdate,
            captureDir);
    }
}

/// <summary>The worker's focuser: an INDIGO focuser on the worker's own rig session.</summary>
internal static class IndigoWorkshopFocuser
{
    public static IFocuserOps For(
        WorkshopRunContext ctx,
        ILogger log,
        Func<Guid, IndigoDeviceSelection>? selection)
    {
        // Without a selection function the session gets no provider; with one, it is bound to this
        // run's controller id.
        var rig = new IndigoRigSession(ctx, log) { SelectionProvider = selection == null ? null : () => selection(ctx.ControllerId) };
        return new IndigoFocuserOps(rig, log);
    }
}
