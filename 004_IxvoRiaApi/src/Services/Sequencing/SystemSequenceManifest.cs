using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// One sequence IxvoRia ships, as read from an embedded <c>SystemSequences/*.json</c> file.
/// </summary>
/// <param name="SystemKey">The stable key every derived id is scoped under.</param>
/// <param name="Version">Raised whenever the shipped graph changes.</param>
/// <param name="Title">The sequence's name in the Marketplace.</param>
/// <param name="Summary">The sequence's description.</param>
/// <param name="Role">The role key this sequence is the default for, if any.</param>
/// <param name="Definition">The authored graph, with authored ids.</param>
/// <param name="Category">The Marketplace group the sequence is listed under; null when it has none.</param>
public sealed record SystemSequenceManifest(
    string SystemKey,
    int Version,
    string Title,
    string Summary,
    string? Role,
    SequenceDefinitionDto Definition,
    string? Category = null);
