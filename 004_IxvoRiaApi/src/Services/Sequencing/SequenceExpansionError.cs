namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Why one <c>RunSequence</c> call could not be spliced into the caller's graph.
/// </summary>
/// <param name="Code">A stable code, such as <c>nested-sequence-cycle</c>.</param>
/// <param name="Message">The explanation shown to the user.</param>
public sealed record SequenceExpansionError(string Code, string Message);
