using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Whether a sequence can start, given the variable values that would be passed.
/// </summary>
public static class SequenceStartInputs
{
    /// <summary>
    /// The ids of the variables a definition reads as inputs.
    /// </summary>
    /// <remarks>
    /// Only <see cref="SequenceBindingDirection.In"/> bindings that name a
    /// variable are counted.
    /// </remarks>
    public static HashSet<Guid> ReadVariableIds(SequenceDefinitionDto definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Null bindings count as none, giving an empty set; duplicate variable ids collapse into
        // one entry.
        return (definition.Bindings ?? [])
            .Where(binding => binding.Direction == SequenceBindingDirection.In
                              && binding.VariableId is not null)
            .Select(binding => (Guid)binding.VariableId!)
            .ToHashSet();
    }

    /// <summary>The error a start should be refused with, or <c>null</c>.</summary>
    /// <remarks>
    /// Only an inline variable without a default value that is read needs a
    /// value. The variable is named rather than its id.
    /// </remarks>
    public static string? MissingValue(SequenceVariableDto variable,
        IReadOnlySet<Guid> read)
    {
        ArgumentNullException.ThrowIfNull(variable);
        ArgumentNullException.ThrowIfNull(read);

        // Only all three together refuse a start: inline scope, no default, and read by a binding.
        // Variables in any other scope, or with a default, never block it.
        return variable.Scope == SequenceVariableScope.Local
               && variable.DefaultValueJson is null
               && read.Contains(variable.Id)
            ? $"This sequence needs a value for '{variable.Name}' before it can start."
            : null;
    }
}
