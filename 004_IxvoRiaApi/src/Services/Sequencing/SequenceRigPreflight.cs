using System.Text.Json;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Asks the rig, before a run, whether it can do each device operation the sequence's steps
/// need. Each operation is asked once; an operation the rig cannot answer for is not held
/// against it.
/// </summary>
public sealed class SequenceRigPreflight
{
    private readonly SequenceActionRegistry _actions;
    private readonly SequencerCapabilities _capabilities;

    public SequenceRigPreflight(SequenceActionRegistry actions, SequencerCapabilities capabilities)
    {
        _actions = actions;
        _capabilities = capabilities;
    }

    /// <summary>One issue per step whose operation the rig refuses.</summary>
    public async Task<IReadOnlyList<SequenceValidationIssue>> InspectAsync(
        SequenceDefinitionDto definition,
        SequencerRunContext rig,
        IReadOnlyDictionary<string, JsonElement> inputs,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(rig);
        var verdicts = new Dictionary<string, RigOperationVerdict>(StringComparer.Ordinal);
        var issues = new List<SequenceValidationIssue>();
        foreach (var item in definition.Items ?? [])
        {
            if (!_actions.TryGet(item.ActionTypeId, out var action)
                || action.Descriptor.RequiredOperation is not { } operation)
                continue;
            if (!verdicts.TryGetValue(operation, out var verdict))
                verdicts[operation] = verdict = await _capabilities.ProbeAsync(rig, operation, ct);
            if (verdict.Refuses)
                issues.Add(new SequenceValidationIssue(
                    SequenceValidationCodes.ActionUnavailable,
                    $"'{(string.IsNullOrWhiteSpace(item.DisplayName) ? item.ActionTypeId : item.DisplayName)}' cannot run on "
                    + $"'{rig.TelescopeName}': {verdict.Reason ?? $"it cannot do '{operation}'."}",
                    ItemId: item.Id, OperationId: operation));
        }
        return issues;
    }
}
