namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>
/// A scope at a statement and its bindings, sent to the UI.
/// </summary>
public sealed record DebugScope(string Kind, IReadOnlyList<DebugBinding> Bindings);

/// <summary>
/// Line is the statement the frame is stopped at; Function is null where the frame has no name.
/// </summary>
public sealed record DebugFrame(string? Function, int Line, IReadOnlyList<DebugScope> Scopes);

/// <summary>
/// The answer to an evaluate request: a value or a failure.
/// </summary>
public sealed record DebugEvaluation(string Id, string? Value, string? Error);
