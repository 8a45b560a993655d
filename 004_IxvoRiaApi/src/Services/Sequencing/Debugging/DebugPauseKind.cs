using System.Text.Json.Serialization;

namespace IxvoRia.Api.Services.Sequencing.Debugging;

/// <summary>
/// Serialized by name, so renaming a member changes the JSON that clients receive.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DebugPauseKind
{
    /// <summary>A pause BETWEEN actions (the ordinary step-through boundary).</summary>
    Item,
    /// <summary>A pause DURING a script item's rider run (statement-level) — the item's id, the cursor
    /// line, its scope frames, and which data it read/wrote "as of this line" ride along on the state.</summary>
    Script,
}
