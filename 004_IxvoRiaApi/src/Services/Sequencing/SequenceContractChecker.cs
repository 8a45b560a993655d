/*
 * Compares the inputs and outputs a candidate sequence declares with the slots a role's contract
 * requires. It records one readable problem for each required slot that is missing, each slot
 * whose type differs, and each declared slot whose type the value-type registry does not know.
 * Slots are matched by name. A declared slot that the contract does not ask for is not reported.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>Whether a candidate sequence declares the inputs and outputs a role's contract names.</summary>
public static class SequenceContractChecker
{
    public static SequenceContractResult Check(
        SequenceContract contract, SequenceDefinitionDto candidate, SequenceValueTypeRegistry valueTypes)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(valueTypes);
        var declared = SequenceContract.From(candidate);
        var problems = new List<string>();
        Compare("input", contract.Inputs, declared.Inputs, problems);
        Compare("output", contract.Outputs, declared.Outputs, problems);
        // The unknown-type check covers every declared slot, including ones the contract never
        // names.
        foreach (var slot in declared.Inputs.Concat(declared.Outputs).Where(s => !valueTypes.IsKnownType(s.Type)))
            problems.Add($"Its variable '{slot.Name}' has the unknown type '{slot.Type}'.");
        return problems.Count == 0 ? SequenceContractResult.Satisfied : new SequenceContractResult(problems);
    }

    private static void Compare(string kind, IReadOnlyList<SequenceContractSlot> wanted,
        IReadOnlyList<SequenceContractSlot> declared, List<string> problems)
    {
        foreach (var slot in wanted)
        {
            // Only the first declared slot with the wanted name is compared, so a later slot with
            // the same name is ignored.
            var match = declared.FirstOrDefault(d => d.Name == slot.Name);
            if (match is null)
                problems.Add($"It has no {kind} '{slot.Name}' of type {slot.Type}.");
            else if (match.Type != slot.Type)
                problems.Add($"Its {kind} '{slot.Name}' is {match.Type}, but the role needs {slot.Type}.");
        }
    }
}
