using System.Collections.Generic;
using System.Linq;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// One INDIGO property vector as the client holds it: which device and property it is, the permission
/// the client may write it with, and its current items.
/// </summary>
public sealed record IndigoPropertyVector(
    string Device,
    string Name,
    IndigoPropertyType Type,
    IndigoState State,
    string Permission,                 // "ro", "rw" or "wo"
    string? Message,
    IReadOnlyDictionary<string, IndigoItem> Items)
{
    /// <summary>The item with the given name, or null when the property has none by that name.</summary>
    public IndigoItem? this[string item] =>
        Items.TryGetValue(item, out var i) ? i : null;

    /// <summary>True once the server has finished with a command on this property.</summary>
    public bool IsTerminal => State is IndigoState.Ok or IndigoState.Alert;

    /// <summary>
    /// The first non-empty text value among the items once the property is <see cref="IndigoState.Ok"/>,
    /// or null otherwise — the path a finished frame BLOB arrived at.
    /// </summary>
    public string? BlobPath =>
        State != IndigoState.Ok
            ? null
            : Items.Values.Select(i => i.AsText()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
}
