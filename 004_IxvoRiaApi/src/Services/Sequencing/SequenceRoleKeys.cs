namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// A procedure-role BINDING key — stable, not user-renameable: it's referenced by name in Projects,
/// code, and APIs, so it can never change even if the DESCRIPTIVE name does. "meridian-flip" was such
/// a descriptive name (retired — "Slew, Center & Track" is, on paper, also valid for non-German gear),
/// but it survived as its binding key, which kept persisting forever and confusing everyone reading
/// the DB. "telescope-get-ready" fixes it correctly for once: key = binding identity (stable, what
/// everything references), name = human description (freely renameable via the bracket).
/// </summary>
public static class SequenceRoleKeys
{
    /// <summary>Project role: what the rig does while camera-class lights are being captured.</summary>
    public const string ProjectAcquisition = "project-acquisition";

    /// <summary>Project role: what the rig does between actions (idle, sample targets, park, cool down —
    /// i.e. not acquiring).</summary>
    public const string ProjectSafeIdle = "project-safe-idle";

    /// <summary>Procedure role: get the telescope ready — cool down, cover off, slew to target, center,
    /// optics on, re-focus on a trigger. This binding key is now also the DESCRIPTIVE name, which is
    /// correct for a role (a role IS its purpose).</summary>
    public const string TelescopeGetReady = "telescope-get-ready";
}
