using System;
using IxvoRia.Api.Drivers.Indigo;

namespace IxvoRia.Api.Drivers.Collimation.Indigo;

/// <summary>
/// Collimation controller for INDIGO rigs; its sessions capture through the
/// shared INDIGO frame capture service.
/// </summary>
public sealed class IndigoCollimationController : ICollimationController
{
    private readonly IndigoFrameCaptureService _capture;
    private readonly Func<Guid, IndigoDeviceSelection?>? _selection;

    public IndigoCollimationController(
        IndigoFrameCaptureService capture,
        Func<Guid, IndigoDeviceSelection?>? selection = null)
    {
        _capture = capture;
        _selection = selection;
    }

    public TelescopeType Type => TelescopeType.Indigo;
    public bool CollimationAvailable => true;

    /// <summary>
    /// Each session shares this controller's capture service and device selection.
    /// </summary>
    public ICollimationSession CreateSession(CollimationRunContext ctx) => new IndigoCollimationSession(ctx, _capture, _selection);
}
