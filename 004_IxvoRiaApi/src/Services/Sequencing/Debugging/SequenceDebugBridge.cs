namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>
/// What an interpreter run needs from its host to support breakpoints, stepping and inspection.
///
/// The interpreter holds no HTTP or SignalR types: every interaction goes through
/// <see cref="Session" />, and host-side presentation happens through the delegates, which the
/// host implements with its server-owned hub. A run without a bridge is undebuggable and keeps
/// its historical behaviour.
/// </summary>
/// <param name="Session">The host-owned registration the paused run resolves commands through.</param>
/// <param name="RequestedLines">The campaign-selected breakpoints to start the run with. <c>null</c>
/// means no designation was made for this run, which is forbidden for the interactive source and
/// means "use the processes' own designations" for persisted ones; an empty array means "none".</param>
/// <param name="ReportEffectiveLinesAsync">Reports the resolved lines (once, before the first
/// instruction) so the client can mark breakpoints the active process does not have.</param>
/// <param name="ReportPauseAsync">Reports every pause — <c>null</c> when work resumes. The host
/// announces the editing target in a pause itself, because a sequence hands work off mid-run.</param>
public sealed record SequenceDebugBridge(
    SequenceDebugSession Session,
    IReadOnlyList<int>? RequestedLines,
    Func<Guid, IReadOnlyList<int>, CancellationToken, Task> ReportEffectiveLinesAsync,
    Func<Guid, int?, CancellationToken, Task> ReportPauseAsync);

/// <summary>A resume command from the paused client.</summary>
public enum DebugCommandKind
{
    /// <summary>Run to the next eligible breakpoint.</summary>
    Continue,

    /// <summary>Execute the next instruction, descending into calls, scripts and expanded rows.</summary>
    StepInto,

    /// <summary>Execute up to the first instruction of the next same-depth sibling or the campaign.</summary>
    StepOver,

    /// <summary>Run until the current non-campaign parent block returns.</summary>
    StepOut,

    /// <summary>Replace the breakpoint line set used by the run going forward. Does not resume.</summary>
    UpdateBreakpoints,

    /// <summary>Apply an edited plain expression to a scope passed by value. Does not resume.</summary>
    SetVariable,

    /// <summary>Evaluate an expression in the paused frame and answer it. Does not resume.</summary>
    Evaluate,
}

/// <summary>
/// A client resume command. Commands other than Continue carry their data here.
/// </summary>
/// <param name="Lines">For <see cref="DebugCommandKind.UpdateBreakpoints" />.</param>
/// <param name="Expression">For <see cref="DebugCommandKind.SetVariable" />; assigned to the carried name.</param>
/// <param name="Id">For <see cref="DebugCommandKind.SetVariable" />.</param>
public sealed record DebugCommand(
    DebugCommandKind Kind,
    IReadOnlyList<int>? Lines = null,
    string? Expression = null,
    string Id = "");

/// <summary>A serialised name, value, and, where already known, the value's type.</summary>
public sealed record DebugBinding(string Name, string Value, string? Type = null);
