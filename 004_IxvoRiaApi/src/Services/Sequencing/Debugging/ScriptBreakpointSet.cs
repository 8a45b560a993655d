namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>
/// The breakpoint lines one script asks for in a debug session, together with the lines that
/// actually took effect where those differ.
/// </summary>
public sealed record ScriptBreakpointSet(
    IReadOnlyList<int> Requested,
    IReadOnlyList<int>? Effective = null);
