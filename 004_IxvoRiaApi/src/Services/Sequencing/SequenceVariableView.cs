using System.Text.Json;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>One variable a script sees: its name, declared type and current value.</summary>
/// <param name="Value">The current value; <see cref="JsonValueKind.Undefined"/> while it has none.</param>
public sealed record SequenceVariableEntry(string Name, string Type, JsonElement Value);

/// <summary>
/// The run's variables grouped by scope, as a script reads and writes them by name.
/// </summary>
public sealed record SequenceVariableView(
    IReadOnlyList<SequenceVariableEntry> Inputs,
    IReadOnlyList<SequenceVariableEntry> Outputs,
    IReadOnlyList<SequenceVariableEntry> Locals)
{
    /// <summary>A view with no variables at all.</summary>
    public static SequenceVariableView Empty { get; } = new([], [], []);

    /// <summary>
    /// Pairs each declared variable with its current value (by name); hidden action state is
    /// never shown.
    /// </summary>
    public static SequenceVariableView Build(
        IReadOnlyList<SequenceVariableDto> declared,
        IReadOnlyDictionary<string, JsonElement> values)
    {
        ArgumentNullException.ThrowIfNull(declared);
        ArgumentNullException.ThrowIfNull(values);

        List<SequenceVariableEntry> Of(SequenceVariableScope scope) => declared
            .Where(v => v.Scope == scope && !SequenceHiddenState.IsHidden(v.Name))
            .Select(v => new SequenceVariableEntry(v.Name, v.Type,
                values.TryGetValue(v.Name, out var value) ? value : default))
            .ToList();

        return new SequenceVariableView(
            Of(SequenceVariableScope.Input),
            Of(SequenceVariableScope.Output),
            Of(SequenceVariableScope.Local));
    }
}
