namespace IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Read-only autofocus inspection. Returns the controller's most recent
/// autofocus record. IxvoRia does not own an autofocus runner — the
/// controller's native runner is the source of truth — so this capability
/// only inspects.
/// </summary>
public interface IAutofocusInspectionService : ITelescopeCapability
{
    /// <summary>
    /// Null when the controller has no autofocus record yet.
    /// </summary>
    Task<AutofocusRun?> GetLastRunAsync(WorkshopRunContext ctx, CancellationToken ct);
}

/// <summary>
/// Filter-wheel only back-focus evidence: selects a filter and captures
/// before/after exposures so a solver can report the trend.
/// </summary>
public interface IBackfocusCheckService : ITelescopeCapability
{
    /// <summary>
    /// Returns the run state for one telescope; at most one check per telescope is implied.
    /// </summary>
    BackfocusCheckState GetState(Guid telescopeId);
    /// <summary>
    /// False when no check was running to cancel.
    /// </summary>
    bool Cancel(Guid telescopeId);
    /// <summary>
    /// onUpdate fires on each state change; a null captureDir leaves the choice of location to the
    /// implementation.
    /// </summary>
    BackfocusCheckState Start(
        Guid controllerId,
        Guid telescopeId,
        string telescopeName,
        string host,
        int apiPort,
        Action<BackfocusCheckState> onUpdate,
        string? captureDir = null);
}

/// <summary>
/// Captures a single frame and returns its pixels and dimensions.
/// </summary>
public interface IFrameCaptureService : ITelescopeCapability
{
    /// <summary>
    /// The pixel array is 16-bit RGB, so expect Width times Height times 3 values, for example
    /// 4,000 by 3,000 giving 36,000,000.
    /// </summary>
    Task<(ushort[] Rgb16Pixels, int Width, int Height)> SnapAsync(
        Guid controllerId,
        Guid telescopeId,
        string telescopeName,
        string host,
        int apiPort,
        int exposureMs,
        CancellationToken ct);
}

/// <summary>
/// Captures and solves a six-position telescope tilt check.
/// </summary>
public interface ITiltCheckService : ITelescopeCapability
{
    /// <summary>
    /// Same state, cancel and start shape as the back-focus check, with one run per telescope.
    /// </summary>
    TiltCheckState GetState(Guid telescopeId);
    bool Cancel(Guid telescopeId);
    /// <summary>
    /// Captures six positions in sequence and reports progress through onUpdate.
    /// </summary>
    TiltCheckState Start(
        Guid controllerId,
        Guid telescopeId,
        string telescopeName,
        string host,
        int apiPort,
        Action<TiltCheckState> onUpdate,
        string? captureDir = null);
}

/// <summary>
/// Focuser operations of an already-connected telescope.
/// </summary>
public interface IFocuserOps : IAsyncDisposable
{
    /// <summary>
    /// Positions are absolute focuser steps.
    /// </summary>
    Task<int> GetPositionAsync(CancellationToken ct);
    /// <summary>
    /// Takes an absolute target step, not a relative offset.
    /// </summary>
    Task MoveAsync(int absolutePosition, CancellationToken ct);

    /// <summary>Runs the controller's own autofocus routine and returns the winning absolute position once it has finished.</summary>
    Task<int> AutofocusAsync(CancellationToken ct);
}
