using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Indexed, read-only view of a sequence's wiring – the lookups the executor needs, built
/// once over the run's captured <see cref="SequenceDefinitionSnapshot"/>.
/// Duplicate ids or links keep their first occurrence.
/// </summary>
/// <remarks>
/// Initialise with a non-null <see cref="SequenceDefinitionSnapshot"/>; the executor builds
/// the run's graph once and walks it read-only.
/// </remarks>
public sealed class SequenceGraph
{
    /// <summary>
    /// Every index is filled with TryAdd or by appending, so for a duplicate id the first
    /// occurrence in snapshot order wins.
    /// </summary>
    private readonly Dictionary<Guid, SequenceItemDto> _items = new();
    private readonly Dictionary<(Guid FromId, string FromPort), (Guid ToId, string ToPort)> _successors = new();
    private readonly Dictionary<Guid, List<SequenceItemBindingDto>> _bindings = new();
    private readonly Dictionary<Guid, SequenceVariableDto> _variablesById = new();

    /// <summary>
    /// Indexes a captured sequence's wiring for the executor.
    /// </summary>
    /// <param name="snapshot">The sequence the run stored (from <see cref="SequenceDefinitionSnapshot.Parse"/>), not a live database row; must be non-null.</param>
    public SequenceGraph(SequenceDefinitionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Snapshot = snapshot;
        foreach (var item in snapshot.Items)
        {
            _items.TryAdd(item.Id, item);
        }
        foreach (var link in snapshot.Links)
        {
            // Blank ports are normalised here the same way as in SuccessorLink. A link with
            // FromPort "" and one with FromPort "Out" from the same item therefore share a key,
            // and only the first is kept.
            var fromPort = string.IsNullOrEmpty(link.FromPort) ? SequencePorts.Out : link.FromPort;
            var toPort = string.IsNullOrEmpty(link.ToPort) ? SequencePorts.In : link.ToPort;
            // Each (item, output port) pair has at most one successor, so any later link from the
            // same port is silently ignored.
            _successors.TryAdd((link.FromItemId, fromPort), (link.ToItemId, toPort));
        }
        foreach (var binding in snapshot.Bindings)
        {
            // Bindings are not deduplicated. Every binding is kept, grouped per item, in the order
            // it appears in the snapshot.
            if (!_bindings.TryGetValue(binding.SequenceItemId, out var list))
            {
                _bindings[binding.SequenceItemId] = list = [];
            }
            list.Add(binding);
        }
        foreach (var variable in snapshot.Variables)
        {
            _variablesById.TryAdd(variable.Id, variable);
        }
    }

    /// <summary>
    /// The definition the graph indexes – the run's own captured copy, not a live database row.
    /// </summary>
    public SequenceDefinitionSnapshot Snapshot { get; }

    /// <summary>
    /// The sequence's variables, straight from the captured snapshot.
    /// </summary>
    public IReadOnlyList<SequenceVariableDto> Variables => Snapshot.Variables;

    /// <summary>
    /// The root item the run starts at (its <c>Start</c> structural), or <see langword="null"/> when none is present.
    /// </summary>
    public SequenceItemDto? StartItem =>
        Snapshot.Items.FirstOrDefault(i => i.ActionTypeId == "Start");

    /// <summary>
    /// Reports whether an item is the structural <c>End</c>, which the executor terminates on.
    /// </summary>
    public bool IsEnd(SequenceItemDto item) => item.ActionTypeId == "End";

    /// <summary>
    /// Looks up an item by id.
    /// </summary>
    /// <returns>The matching item, or <see langword="null"/> for an unknown id.</returns>
    public SequenceItemDto? Item(Guid id) => _items.GetValueOrDefault(id);

    /// <summary>
    /// Returns the item id the given output port routes to, or <see langword="null"/> when
    /// that port has no link out of this item.
    /// </summary>
    public Guid? Successor(Guid itemId, string port) =>
        SuccessorLink(itemId, port)?.ItemId;

    /// <summary>
    /// Returns the item and input port the given output port routes to, or
    /// <see langword="null"/> when that output is unwired.
    /// </summary>
    public (Guid ItemId, string Port)? SuccessorLink(Guid itemId, string port)
    {
        // Matches the constructor's normalisation, so a caller passing null or "" looks up the
        // default "Out" port.
        var p = string.IsNullOrEmpty(port) ? SequencePorts.Out : port;
        return _successors.TryGetValue((itemId, p), out var next) ? next : null;
    }

    /// <summary>
    /// Returns an item's parameter bindings in source order, or an empty list when it has none.
    /// </summary>
    public IReadOnlyList<SequenceItemBindingDto> BindingsFor(Guid itemId) =>
        _bindings.TryGetValue(itemId, out var list) ? list : [];

    /// <summary>
    /// Looks up a variable by id.
    /// </summary>
    /// <returns>The matching variable, or <see langword="null"/> for an unknown id.</returns>
    public SequenceVariableDto? Variable(Guid id) => _variablesById.GetValueOrDefault(id);
}
