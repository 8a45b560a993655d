using IxvoRia.Api.Models.Procedures;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Why a procedure cannot replace the one stored for a telescope, so that the inspector can bar the save
/// at the point of the mistake rather than by discarding everything. <see cref="Code"/> is a stable
/// identifier naming the cause; <see cref="Problems"/> is every cause found, since a step that depends on
/// two operations already removed is still a mistake once the first is repaired.
/// </summary>
public sealed record TelescopeProcedureRefusal(
    string Code,
    string Message,
    TelescopeProcedureRefusalKind Kind,
    IReadOnlyList<string> Problems);

/// <summary>
/// The outcome of replacing a telescope's procedure: the refusal that stopped it, or none when it was stored.
/// </summary>
public sealed record TelescopeProcedureSaveResult(TelescopeProcedureRefusal? Refusal, bool GraceMinutesChanged)
{
    /// <summary>
    /// Derived from Refusal so the two can never disagree; GraceMinutesChanged is reported
    /// independently of whether the save happened.
    /// </summary>
    public bool Saved => Refusal is null;
}
