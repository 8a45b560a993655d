using System.Text.Json.Serialization;

namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>
/// How a debug release answers a run waiting in a script-rider pause (SPEC-SEQUENCER.md pause
/// addendum — the caught-question boundary makes forward SEMANTIC releases safe): <see cref="Step"/>
/// re-arms the item onto its NEXT rider statement (the existing caretaker-safe step — legal at every
/// probe position, in loops too); <see cref="Continue"/> RESOLVES the question with the captured
/// default (the pre-question behavior) and runs the item to completion — the "I know this answer, keep
/// waiting" affordance. Stepping resolves a pending question too, but with "waiting still": the
/// caretaker re-arms the probe, and the next unanswered question waits again.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DebugResume
{
    /// <summary>
    /// The member names are sent as JSON strings, so renaming them breaks clients; Continue
    /// resolves a pending question with its captured default, while Step leaves the next unanswered
    /// question waiting.
    /// </summary>
    Continue,
    Step,
}
