using IxvoRia.Api.Drivers.Workshop;

using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// <see cref="ITelescopeCapability"/> entry for the backfocus check on an
/// INDIGO telescope.
///
/// The per-telescope check state is held by the shared
/// <see cref="BackfocusCheckEngine"/>, keyed by telescope.
///
/// Frames are taken through the shared <see cref="IndigoFrameCaptureService"/>;
/// focus moves go through <see cref="IndigoWorkshopFocuser"/>.
/// </summary>
public sealed class IndigoBackfocusCheckService : IBackfocusCheckService
{
    private readonly IndigoFrameCaptureService _capture;
    private readonly ILogger<IndigoBackfocusCheckService> _log;
    private readonly Func<Guid, IndigoDeviceSelection>? _selection;
    private readonly BackfocusCheckEngine _engine;

    public IndigoBackfocusCheckService(
        IndigoFrameCaptureService capture,
        ILogger<IndigoBackfocusCheckService> log,
        Func<Guid, IndigoDeviceSelection>? selection = null)
    {
        _capture = capture;
        _log = log;
        _selection = selection;
        // One engine per service instance, so check state lives only as long as this service is
        // kept alive by its container.
        _engine = new BackfocusCheckEngine(_log);
    }

    public TelescopeType Type => TelescopeType.Indigo;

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
        // The focuser is created through a factory, so each check builds its own focuser for this
        // telescope instead of sharing one.
        return _engine.Start(
            ctx,
            () => IndigoWorkshopFocuser.For(ctx, _log, _selection),
            _capture,
            onUpdate,
            captureDir);
    }
}
