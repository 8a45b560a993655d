namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// What the automatic Get ready before Project work did.
/// </summary>
public enum AutomaticGetReadyOutcome
{
    /// <summary>Nothing to run: the telescope is readied, or has no Get ready procedure.</summary>
    NotNeeded,
    /// <summary>The Get ready run was started; Project work waits for it.</summary>
    Started,
    /// <summary>The rig or definition was busy; a later pass tries again.</summary>
    Busy,
    /// <summary>The launch failed, and the failure policy keeps the telescope authorized.</summary>
    AuthorizedAnyway,
    /// <summary>The launch failed, and the telescope's authorization was withdrawn.</summary>
    Failed
}
