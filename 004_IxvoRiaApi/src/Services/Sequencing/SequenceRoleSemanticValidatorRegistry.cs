/*
 * Decides whether a candidate sequence definition may fill a named role. CheckAsync first applies
 * the generic contract check, then expands the candidate through the supplied loader and, for
 * three known role keys, runs role-specific structural rules on the expanded graph. Those rules
 * count required action types, demand specific parameter-to-variable bindings, and use
 * breadth-first reachability over the links to enforce the order Start, Validate Project
 * Execution, rotation check, allocation loop, with capture confined to the loop's Body. Each rule
 * appends a readable message to one shared problem list instead of stopping, so a caller sees all
 * failures together, except where a missing prerequisite makes later rules meaningless.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

public sealed class SequenceRoleSemanticValidatorRegistry
{
    /// <summary>
    /// Used only to reject action type ids in the expanded graph that this registry cannot resolve.
    /// </summary>
    private readonly SequenceActionRegistry _actions;

    public SequenceRoleSemanticValidatorRegistry(SequenceActionRegistry actions)
    {
        _actions = actions;
    }

    public async Task<SequenceContractResult> CheckAsync(
        string roleKey,
        SequenceContract contract,
        SequenceDefinitionDto candidate,
        SequenceValueTypeRegistry valueTypes,
        Func<Guid, CancellationToken, Task<SequenceDefinitionDto>> load,
        CancellationToken ct = default)
    {
        // Copied into a mutable list so that expansion errors and role rules can append to the
        // contract problems.
        var problems = SequenceContractChecker.Check(contract, candidate, valueTypes).Problems.ToList();
        var expanded = await SequenceExpansion.ExpandAsync(candidate, load, ct);
        // When expansion fails the role rules are skipped, since they must inspect the expanded
        // graph; contract problems and expansion errors are returned together.
        if (expanded.Errors.Count > 0)
        {
            problems.AddRange(expanded.Errors.Select(x => $"It cannot be expanded: {x.Message}"));
            return new SequenceContractResult(problems);
        }
        // Falls back to the candidate as given when expansion succeeds without producing a new
        // definition.
        var definition = expanded.Definition ?? candidate;

        // A role key outside these three cases gets only the contract and expansion checks.
        switch (roleKey)
        {
            case "project-acquisition":
                ValidateProjectAcquisition(definition, problems);
                break;
            case "project-safe-idle":
                ValidateProjectSafeIdle(definition, problems);
                break;
            case "telescope-get-ready":
                ValidateTelescopeGetReady(definition, problems);
                break;
        }
        // Any problem from any stage, contract, expansion or role rule, makes the result
        // unsatisfied.
        return problems.Count == 0 ? SequenceContractResult.Satisfied : new SequenceContractResult(problems);
    }

    private void ValidateProjectAcquisition(SequenceDefinitionDto definition, List<string> problems)
    {
        var validationNodes = definition.Items.Where(x => x.ActionTypeId == "ValidateProjectExecution").ToList();
        var loopNodes = definition.Items.Where(x => x.ActionTypeId == "ProjectAllocationLoop").ToList();
        var captureNodes = definition.Items.Where(x => x.ActionTypeId == "CaptureAllocatedProjectFrame").ToList();
        var rotationNodes = definition.Items.Where(x => x.ActionTypeId == "CheckProjectCameraRotation").ToList();
        var meridianWatcherNodes = definition.Items.Where(x => x.ActionTypeId == "MeridianFlipWatcher").ToList();
        var meridianWaitNodes = definition.Items.Where(x => x.ActionTypeId == "WaitToPassMeridian").ToList();
        // Each of the six action types must occur exactly once, because the workflow rules below
        // compare single item ids; zero or duplicate occurrences produce one combined message and
        // skip those rules.
        if (validationNodes.Count != 1 || loopNodes.Count != 1 || captureNodes.Count != 1 ||
            rotationNodes.Count != 1 || meridianWatcherNodes.Count != 1 || meridianWaitNodes.Count != 1)
        {
            problems.Add("Its expanded graph must contain exactly one Validate Project Execution, Check Camera Rotation, Project Allocation Loop, Capture Allocated Project Frame, Meridian Flip watcher, and Wait to Pass Meridian action.");
            return;
        }

        ValidateProjectAllocationWorkflow(
            definition,
            validationNodes[0],
            rotationNodes[0],
            loopNodes[0],
            captureNodes[0],
            meridianWatcherNodes[0],
            meridianWaitNodes[0],
            problems);
    }

    private void ValidateProjectAllocationWorkflow(
        SequenceDefinitionDto definition,
        SequenceItemDto validation,
        SequenceItemDto rotationCheck,
        SequenceItemDto loop,
        SequenceItemDto capture,
        SequenceItemDto meridianWatcher,
        SequenceItemDto meridianWait,
        List<string> problems)
    {
        // Reported per occurrence, so an unknown id used by two items gives two identical
        // messages.
        foreach (var item in definition.Items)
        {
            if (!_actions.TryGet(item.ActionTypeId, out _))
                problems.Add($"Its expanded graph uses unknown action type '{item.ActionTypeId}'.");
        }
        // Every project input parameter must be wired, under its own name and as an In binding, to
        // the same-named Input variable on both the validation action and the loop.
        foreach (var parameter in ProjectSequenceInputs.Parameters)
        {
            RequireVariableBinding(
                definition, validation, parameter.Name, SequenceBindingDirection.In,
                parameter.Name, SequenceVariableScope.Input, problems);
            RequireVariableBinding(
                definition, loop, parameter.Name, SequenceBindingDirection.In,
                parameter.Name, SequenceVariableScope.Input, problems);
        }
        // AllocatedFrame is a Local variable written by the loop and read by Capture, which is how
        // each allocated frame reaches the capture step; CaptureReport instead leaves the sequence
        // as an Output.
        RequireVariableBinding(
            definition, loop, "LastAutofocusAt", SequenceBindingDirection.In,
            "LastAutofocusAt", SequenceVariableScope.Local, problems);
        RequireVariableBinding(
            definition, loop, "AllocatedFrame", SequenceBindingDirection.Out,
            "AllocatedFrame", SequenceVariableScope.Local, problems);
        RequireVariableBinding(
            definition, loop, "CaptureReport", SequenceBindingDirection.Out,
            "CaptureReport", SequenceVariableScope.Output, problems);
        RequireVariableBinding(
            definition, capture, "AllocatedFrame", SequenceBindingDirection.In,
            "AllocatedFrame", SequenceVariableScope.Local, problems);
        RequireVariableBinding(
            definition, capture, "TargetName", SequenceBindingDirection.In,
            "TargetName", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, capture, "DitherEnabled", SequenceBindingDirection.In,
            "DitherEnabled", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, capture, "Dither", SequenceBindingDirection.In,
            "Dither", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, capture, "DitherDue", SequenceBindingDirection.Out,
            "DitherDue", SequenceVariableScope.Local, problems);
        RequireVariableBinding(
            definition, rotationCheck, "RequiredCameraRotationDegrees", SequenceBindingDirection.In,
            "RequiredCameraRotationDegrees", SequenceVariableScope.Input, problems);
        // Parameter and variable names may differ: the watcher's Enabled parameter must bind to
        // the MeridianFlipEnabled input.
        RequireVariableBinding(
            definition, meridianWatcher, "Enabled", SequenceBindingDirection.In,
            "MeridianFlipEnabled", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, meridianWatcher, "Target", SequenceBindingDirection.In,
            "Target", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, meridianWatcher, "MinutesBeforeMeridian", SequenceBindingDirection.In,
            "MinutesBeforeMeridian", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, meridianWatcher, "MinutesAfterMeridian", SequenceBindingDirection.In,
            "MinutesAfterMeridian", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, meridianWait, "Target", SequenceBindingDirection.In,
            "Target", SequenceVariableScope.Input, problems);
        RequireVariableBinding(
            definition, meridianWait, "MinutesAfterMeridian", SequenceBindingDirection.In,
            "MinutesAfterMeridian", SequenceVariableScope.Input, problems);

        var starts = definition.Items.Where(x => x.ActionTypeId == "Start").ToList();
        var ends = definition.Items.Where(x => x.ActionTypeId == "End").ToList();
        var start = starts.Count == 1 ? starts[0] : null;
        var end = ends.Count == 1 ? ends[0] : null;
        // Without exactly one Start and one End there is no path to test, so the path rules are
        // skipped, including when either appears twice.
        if (start is null || end is null)
            return;

        // Three searches together express "every path": Start reaches Validate, Validate reaches
        // the loop, and Start cannot reach the loop once Validate is removed. For Start to
        // Validate to Loop plus a direct Start to Loop link, the last search still finds the loop,
        // so the message is added.
        if (!CanReach(definition, start.Id, validation.Id) ||
            !CanReach(definition, validation.Id, loop.Id) ||
            CanReach(definition, start.Id, loop.Id, excludedItemId: validation.Id))
        {
            problems.Add("Every path into Project Allocation Loop must first pass through Validate Project Execution.");
        }
        // Same pattern with the rotation check placed between validation and the loop, measured
        // from validation rather than from Start.
        if (!CanReach(definition, validation.Id, rotationCheck.Id) ||
            !CanReach(definition, rotationCheck.Id, loop.Id) ||
            CanReach(definition, validation.Id, loop.Id, excludedItemId: rotationCheck.Id))
        {
            problems.Add("Every Project acquisition path must check camera rotation before entering Project Allocation Loop.");
        }
        // Removing the loop from the search must disconnect Start from End; otherwise some run
        // could finish without allocating.
        if (CanReach(definition, start.Id, end.Id, excludedItemId: loop.Id))
            problems.Add("Every Start-to-End path must pass through Project Allocation Loop.");
        // Capture must be unreachable from Start once the loop is removed, so the loop is its only
        // way in.
        if (CanReach(definition, start.Id, capture.Id, excludedItemId: loop.Id))
            problems.Add("Capture Allocated Project Frame may be reached only from the allocation loop's Body.");

        var bodyLinks = definition.Links.Where(x => x.FromItemId == loop.Id && x.FromPort == "Body").ToList();
        // The loop needs exactly one Body link whose target leads to capture; only when that holds
        // is the body tested for paths that reach the loop or End while avoiding capture.
        if (bodyLinks.Count != 1 || !CanReach(definition, bodyLinks[0].ToItemId, capture.Id))
            problems.Add("Project Allocation Loop's Body must lead to Capture Allocated Project Frame.");
        else if (CanReach(definition, bodyLinks[0].ToItemId, loop.Id, excludedItemId: capture.Id) ||
                 CanReach(definition, bodyLinks[0].ToItemId, end.Id, excludedItemId: capture.Id))
        {
            problems.Add("No Project allocation Body path may bypass Capture Allocated Project Frame.");
        }

        var captureLinks = definition.Links.Where(x => x.FromItemId == capture.Id).ToList();
        // Capture must have exactly one outgoing link, on its Out port, leading back toward the
        // loop, and some link into the loop's Continue port must start at an item reachable from
        // capture, which includes a direct capture-to-Continue link.
        if (captureLinks.Count != 1 || captureLinks[0].FromPort != "Out" ||
            !CanReach(definition, captureLinks[0].ToItemId, loop.Id) ||
            !definition.Links.Any(link =>
                link.ToItemId == loop.Id && link.ToPort == "Continue" &&
                CanReach(definition, capture.Id, link.FromItemId)))
        {
            problems.Add("Capture Allocated Project Frame must lead back to the allocation loop's Continue port.");
        }

        // With no Done link these two rules pass trivially; otherwise each Done target must reach
        // neither capture nor the loop.
        var done = definition.Links.Where(x => x.FromItemId == loop.Id && x.FromPort == "Done").ToList();
        if (done.Any(x => CanReach(definition, x.ToItemId, capture.Id)))
            problems.Add("The allocation loop's Done path cannot capture another Project frame.");
        if (done.Any(x => CanReach(definition, x.ToItemId, loop.Id)))
            problems.Add("The allocation loop's Done path cannot re-enter the allocation loop.");
        // Skipped when the Body rule above already failed for lack of a single Body link.
        if (bodyLinks.Count == 1 && CanReach(definition, bodyLinks[0].ToItemId, validation.Id))
            problems.Add("Validate Project Execution must remain outside the per-frame allocation Body.");
    }

    /// <summary>
    /// Breadth-first search over the links, with the adjacency map rebuilt on each call and
    /// duplicate link targets collapsed. An excluded item is never entered or expanded, so paths
    /// through it don't count, and if from is the excluded item the result is false. When from
    /// equals target the result is true with zero links, unless requireAtLeastOneLink demands a
    /// path back to it.
    /// </summary>
    private static bool CanReach(
        SequenceDefinitionDto definition,
        Guid from,
        Guid target,
        Guid? excludedItemId = null,
        bool requireAtLeastOneLink = false)
    {
        var outgoing = definition.Links
            .GroupBy(x => x.FromItemId)
            .ToDictionary(x => x.Key, x => x.Select(link => link.ToItemId).Distinct().ToArray());
        var visited = new HashSet<Guid>();
        var pending = new Queue<(Guid ItemId, int Links)>();
        pending.Enqueue((from, 0));
        while (pending.TryDequeue(out var state))
        {
            if (state.ItemId == excludedItemId) continue;
            // Tested before the visited check, so a target that was dequeued once can still match
            // on a later arrival with a nonzero link count, which is how requireAtLeastOneLink
            // finds a path back to from.
            if (state.ItemId == target && (!requireAtLeastOneLink || state.Links > 0)) return true;
            // Marking an item visited only after the target test still stops cycles, because a
            // visited item is never expanded twice.
            if (!visited.Add(state.ItemId)) continue;
            if (!outgoing.TryGetValue(state.ItemId, out var targets)) continue;
            foreach (var next in targets)
                pending.Enqueue((next, state.Links + 1));
        }
        return false;
    }

    private static void ValidateProjectSafeIdle(SequenceDefinitionDto definition, List<string> problems)
    {
        // Both settings roles share one rule: a single instance of their action whose Settings
        // parameter is bound to the Settings input variable.
        RequireOneSettingsAction(definition, "ProjectSafeIdle", "Project Safe Idle", "Settings", problems);
    }

    private static void ValidateTelescopeGetReady(SequenceDefinitionDto definition, List<string> problems)
    {
        RequireOneSettingsAction(definition, "TelescopeGetReady", "Telescope Get Ready", "Settings", problems);
    }

    private static void RequireOneSettingsAction(
        SequenceDefinitionDto definition,
        string actionTypeId,
        string actionName,
        string settingsParameter,
        List<string> problems)
    {
        var matching = definition.Items.Where(x => x.ActionTypeId == actionTypeId).ToList();
        // Unlike the acquisition rule, zero and duplicate matches get different messages.
        if (matching.Count != 1)
        {
            problems.Add(matching.Count == 0
                ? $"Its expanded graph has no {actionName} action."
                : $"Its expanded graph has more than one {actionName} action.");
            return;
        }
        RequireVariableBinding(
            definition, matching[0], settingsParameter, SequenceBindingDirection.In,
            "Settings", SequenceVariableScope.Input, problems);
    }

    /// <summary>
    /// Looks up the first binding for the item, direction and parameter; a missing binding, one
    /// without a variable id, a dangling variable id, a wrong scope, or a name that differs even by
    /// case all yield the same message. For example, a binding to a Local variable named Target
    /// fails where Input scope is required.
    /// </summary>
    private static void RequireVariableBinding(
        SequenceDefinitionDto definition,
        SequenceItemDto item,
        string parameter,
        SequenceBindingDirection direction,
        string variableName,
        SequenceVariableScope scope,
        List<string> problems)
    {
        var binding = definition.Bindings.FirstOrDefault(x =>
            x.SequenceItemId == item.Id && x.Direction == direction && x.ParameterName == parameter);
        // The property pattern also rejects a binding whose VariableId is null.
        if (binding is not { VariableId: { } variableId })
        {
            problems.Add($"Role action parameter '{parameter}' must be bound to its '{variableName}' variable.");
            return;
        }
        var variable = definition.Variables.FirstOrDefault(x => x.Id == variableId);
        if (variable is null || variable.Scope != scope ||
            !string.Equals(variable.Name, variableName, StringComparison.Ordinal))
        {
            problems.Add($"Role action parameter '{parameter}' must be bound to its '{variableName}' variable.");
        }
    }
}
