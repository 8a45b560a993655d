namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Each member is a separate reason for refusal; InvalidInputs is the caller's fault, while the
/// busy and preflight members describe the current state of the definition or rig.
/// </summary>
public enum SequenceLaunchRefusalKind
{
    /// <summary>
    /// NotFound is about the definition being missing, not about whether the supplied inputs fit
    /// it.
    /// </summary>
    NotFound,
    /// <summary>
    /// InvalidDefinition concerns the definition itself and is kept separate from InvalidInputs,
    /// which concerns the request's shape.
    /// </summary>
    InvalidDefinition,
    /// <summary>The supplied inputs don't match the definition's declared inputs — a required
    /// one missing, an unknown key, or a type mismatch. A caller bug (not a rig fact like a
    /// busy definition or rig, which are about its own state, not the request's shape), so it
    /// surfaces as 400 — SPEC-SEQUENCER.md § 6.</summary>
    InvalidInputs,
    /// <summary>Another run of this definition is already in flight (Running/Paused) — the
    /// one-run-per-definition rule, checked inside the definition's exclusive gate so the
    /// check-and-start is atomic. The caller should confirm "abort and replace?" and retry
    /// with <c>abortExisting</c>, naming the in-flight run (see
    /// <see cref="SequenceLaunchRefusal.ExistingInstanceId"/>).</summary>
    DefinitionBusy,
    /// <summary>A different run holds the rig (the assigned session's uniqueness key, per SPEC-SEQUENCER.md
    /// parallel-category line) — NEVER auto-aborted, even with <c>abortExisting</c>: two rigs don't
    /// collide with each other the way one rig in two sessions does.</summary>
    RigBusy,
    /// <summary>The rig couldn't get past "is it ready to drive" right now (driver disconnected /
    /// offline / degraded, dome closed, etc.) — the same ready preflight a single slew/center uses
    /// (<see cref="Scripting.Preflight.IRigActionPreflight"/>), promoted to refuse the launch itself
    /// instead of letting the script hit it once per setting, because gear rarely drops offline
    /// mid-run.</summary>
    RigPreflightFailed,
}
