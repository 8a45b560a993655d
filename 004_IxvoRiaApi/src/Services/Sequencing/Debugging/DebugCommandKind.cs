namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>What a debugger's command asks the paused run to do.</summary>
public enum DebugCommandKind
{
    /// <summary>
    /// The explicit numbers fix the wire and storage values, so never renumber these members;
    /// append new ones at the end.
    /// </summary>
    Continue = 0,
    StepOver = 1,
    StepInto = 2,
    StepOut = 3,
    SetBreakpoints = 4,
    Evaluate = 5,
}
