namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>Why a script failed — the Abort text's speaker attribution (a syntax error is the
/// USER's bug; an exception mid-run is theirs too, surfacing the engine's own message; any other
/// non-None value means the HOST ended the run). Shared by both script items' result types — the
/// failure jam family caught <c>Canceled</c> (the family's one always-expected member: physical
/// abort ends scripts), then <c>UnconvertibleOutput</c> after the caretaker relief: the script
/// RAN, the labels it wrote don't fit the wire (NaN / Infinity — no wire form; never the
/// heap), so the SETTING row fails, the instance fails with the script-originated TYPED failure
/// (no abort ask — the values came out of the script), and earlier rows already sent stay sent.</summary>
public enum JsScriptFailure
{
    /// <summary>
    /// None means no failure; every other value is used to attribute the Abort text, so new members
    /// need their own wording.
    /// </summary>
    None,
    Syntax,
    Threw,
    Timeout,
    StatementLimit,
    MemoryLimit,
    RecursionLimit,
    Canceled,
    /// <summary>
    /// The script ran but produced NaN or Infinity; rows already sent stay sent.
    /// </summary>
    UnconvertibleOutput,
}
