namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>Design-time syntax check result (SPEC-SEQUENCER.md: Check uses the real sandboxed host,
/// not a fake Jint instance, so sandbox behavior and diagnostics behavior cannot drift).</summary>
public enum ScriptSyntaxStatus
{
    /// <summary>Parsed clean — nothing runs.</summary>
    Ok,
    /// <summary>The source wouldn't parse; <see cref="JsSyntaxDiagnostics.Errors"/> points at each
    /// problem (line and column) for the inspector's line-mapped readout.</summary>
    Errors,
    /// <summary>The parser couldn't run at all (backend/environment trouble) — say so, never a false
    /// syntax error.</summary>
    Unavailable,
}
