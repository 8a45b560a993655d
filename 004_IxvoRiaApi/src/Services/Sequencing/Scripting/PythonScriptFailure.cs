namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>Why a Python script failed — the Abort text's speaker attribution (syntax/exception are
/// the user's bugs, surfacing the interpreter's own message; the host's limits are the host's
/// words). <c>BadOutput</c> means the process RAN but its reply didn't fit the contract — the
/// interpreter changed, or the script itself scribbled stdout (stdout IS the reply channel; use
/// stderr for messages).</summary>
public enum PythonScriptFailure
{
    /// <summary>
    /// PythonMissing means the interpreter was not found, which is a host problem, so it is
    /// reported apart from the script's own Failed.
    /// </summary>
    None,
    PythonMissing,
    Timeout,
    Failed,
    /// <summary>
    /// Anything the script prints to stdout corrupts the reply and ends up here.
    /// </summary>
    BadOutput,
    Canceled,
}
