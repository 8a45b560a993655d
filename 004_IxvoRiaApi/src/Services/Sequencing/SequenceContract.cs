/*
 * Turns a sequence definition's variables into its declared interface: variables in Input scope
 * and in Output scope each become name-and-type slots, sorted by name. A separate result record
 * holds problem messages and counts as Ok only when that list is empty.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

///<summary>The interface a sequence file declares: its inputs and outputs.</summary>
public sealed record SequenceContract(
    IReadOnlyList<SequenceContractSlot> Inputs,
    IReadOnlyList<SequenceContractSlot> Outputs)
{
    public static SequenceContract From(SequenceDefinitionDto definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        return new SequenceContract(
            Slots(definition, SequenceVariableScope.Input),
            Slots(definition, SequenceVariableScope.Output));
    }

    /// <summary>
    /// Variables in any other scope are left out. Ordinal sorting gives the same slot order
    /// whatever order the variables were declared in.
    /// </summary>
    private static List<SequenceContractSlot> Slots(
        SequenceDefinitionDto definition, SequenceVariableScope scope) =>
        definition.Variables
            .Where(v => v.Scope == scope)
            .OrderBy(v => v.Name, StringComparer.Ordinal)
            .Select(v => new SequenceContractSlot(v.Name, v.Type))
            .ToList();
}

public sealed record SequenceContractSlot(string Name, string Type);

///<summary>
/// Whether a caller fills a sequence's declared interface.
/// </summary>
public sealed record SequenceContractResult(IReadOnlyList<string> Problems)
{
    /// <summary>
    /// One shared instance with an empty problem list, so Ok is true.
    /// </summary>
    public static SequenceContractResult Satisfied { get; } = new([]);

    public bool Ok => Problems.Count == 0;
}
