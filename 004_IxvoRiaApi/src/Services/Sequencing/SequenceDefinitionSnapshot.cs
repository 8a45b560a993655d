using System.Text.Json;
using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The immutable, run-time view of a sequence definition — the algorithm and its
/// artifacts minus editor-only fields.
/// A run stores this JSON instead of a live sequence id, so a later edit or delete
/// can't rewrite the algorithm a partly-executed run is reading.
/// </summary>
/// <param name="SchemaVersion">The schema version the captured sequence used when it was compiled.</param>
/// <param name="SequenceId">The captured sequence's id, kept so a debug log can still name the sequence the run came from.</param>
/// <param name="Name">The captured sequence's name.</param>
/// <param name="Items">The captured sequence's items – the nodes the run walks.</param>
/// <param name="Links">The captured sequence's typed edges between items.</param>
/// <param name="Variables">The captured sequence's variables, unresolved.</param>
/// <param name="Bindings">The captured sequence's parameter bindings.</param>
/// <remarks>
/// Construct one with <see cref="Compile"/>; <see cref="Parse"/> rehydrates it from a run's stored JSON.
/// </remarks>
public sealed record SequenceDefinitionSnapshot(
    int SchemaVersion,
    Guid SequenceId,
    string Name,
    IReadOnlyList<SequenceItemDto> Items,
    IReadOnlyList<SequenceLinkDto> Links,
    IReadOnlyList<SequenceVariableDto> Variables,
    IReadOnlyList<SequenceItemBindingDto> Bindings)
{
    /// <summary>
    /// Captures a definition as the JSON a run stores. Only the algorithm's fields
    /// are copied; missing collections are stored as empty.
    /// </summary>
    /// <param name="definition">The definition to capture; must be non-null.</param>
    /// <returns>The snapshot as JSON.</returns>
    public static string Compile(SequenceDefinitionDto definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Null collections become empty lists, so a snapshot compiled here always rehydrates with
        // non-null lists.
        var snapshot = new SequenceDefinitionSnapshot(
            definition.SchemaVersion,
            definition.Id,
            definition.Name,
            definition.Items ?? [],
            definition.Links ?? [],
            definition.Variables ?? [],
            definition.Bindings ?? []);
        // Parse must use the same options, or the value types registered there will not
        // round-trip.
        return JsonSerializer.Serialize(snapshot, SequenceValueTypeRegistry.JsonOptions);
    }

    /// <summary>
    /// Rehydrates the JSON a run stored into a graph for the executor to walk.
    /// </summary>
    /// <param name="json">A compiled snapshot – blank for a run that stored none and so has nothing to walk.</param>
    /// <returns>The snapshot to build the run's <see cref="SequenceGraph"/> from.</returns>
    /// <exception cref="InvalidOperationException"><paramref name="json"/> is blank, unreadable, or empty.</exception>
    public static SequenceDefinitionSnapshot Parse(string json)
    {
        // Checked before deserializing, so a run with no stored copy gets its own message rather
        // than a JSON parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidOperationException(
                "This run has no stored copy of its sequence, so there is nothing to execute.");
        }
        try
        {
            // The literal JSON "null" deserializes to null rather than throwing, hence the
            // separate "empty" error.
            return JsonSerializer.Deserialize<SequenceDefinitionSnapshot>(
                json, SequenceValueTypeRegistry.JsonOptions)
                ?? throw new InvalidOperationException(
                    "This run's stored copy of its sequence is empty, so there is nothing to execute.");
        }
        catch (JsonException ex)
        {
            // All read failures surface as InvalidOperationException, the same type as the blank
            // and empty cases. Only the message of the JsonException is carried over, not the
            // exception itself.
            throw new InvalidOperationException(
                $"This run's stored copy of its sequence could not be read: {ex.Message}");
        }
    }

    /// <summary>
    /// The captured algorithm as a <see cref="SequenceDefinitionDto"/>, so code that
    /// reads a definition keeps one shape.
    /// </summary>
    /// <returns>The definition DTO the snapshot's fields map onto, with editor-only fields left out (those are not in the snapshot).</returns>
    public SequenceDefinitionDto ToDefinitionDto() =>
        new(SequenceId, Name, null, SchemaVersion, null,
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch,
            Items, Links, Variables, Bindings);
}
