/*
 * Checks a sequence definition and collects every problem into an error list and a warning list
 * instead of stopping at the first. Duplicate item ids collapse to the first item, and only links
 * whose ends both exist take part in the wiring rules. Reachability from Start and from each
 * watcher root splits the items into lanes, which drive the watcher, unreachable-item and
 * cross-lane rules. After the port, loop and cycle checks, a pass over each item checks its error
 * policy, bindings and telescope capability, then runs the action's own ValidateAsync. Run-time
 * rules go into whichever list the mode selects.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Checks a sequence graph before it is saved (<see cref="SequenceValidationMode.Design"/>) or
/// started (<see cref="SequenceValidationMode.Start"/>): its Start and End, its wiring, loops and
/// watchers, its bindings and whether the telescope can do what it asks. Problems are reported,
/// never repaired.
/// </summary>
/// <remarks>
/// Rules that only matter once a run begins (a required input left unbound, an action the
/// telescope lacks) are errors in Start mode and warnings in Design mode, so work in progress
/// can still be saved.
/// </remarks>
public sealed class SequenceGraphValidator
{
    /// <summary>
    /// Each action is looked up twice: once to build the descriptor map and again in the per-item
    /// pass.
    /// </summary>
    private readonly SequenceActionRegistry _actions;
    private readonly SequenceValueTypeRegistry _types;
    private readonly SequencerCapabilities _capabilities;

    public SequenceGraphValidator(
        SequenceActionRegistry actions,
        SequenceValueTypeRegistry types,
        SequencerCapabilities capabilities)
    {
        _actions = actions;
        _types = types;
        _capabilities = capabilities;
    }

    /// <summary>
    /// The only await is each action's own ValidateAsync, called one item at a time.
    /// </summary>
    public async Task<SequenceValidationResult> ValidateAsync(
        SequenceDefinitionDto definition,
        TelescopeType? telescopeType,
        SequenceValidationMode mode)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var errors = new List<SequenceValidationIssue>();
        var warnings = new List<SequenceValidationIssue>();
        // Run-time rules block a start but only advise while designing.
        var runRules = mode == SequenceValidationMode.Start ? errors : warnings;

        // Missing collections count as empty, so a bare definition yields the missing Start and
        // End errors rather than failing.
        var items = definition.Items ?? [];
        var links = definition.Links ?? [];
        var variables = definition.Variables ?? [];
        var bindings = definition.Bindings ?? [];
        // If several items share an id, the first one wins here. CheckBoundaries still gets the
        // raw list, so two entries with one id that are both of type Start count as two Starts.
        var byId = items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        // Start and End are found by their literal type ids, so these checks do not depend on the
        // action registry.
        CheckBoundaries(items, "Start", SequenceValidationCodes.MissingStart, SequenceValidationCodes.DuplicateStart, errors);
        CheckBoundaries(items, "End", SequenceValidationCodes.MissingEnd, SequenceValidationCodes.DuplicateEnd, errors);

        // Items with unknown action types get no descriptor. IsLoop and HasRole then return false
        // for them, and the per-item pass skips them.
        var descriptors = new Dictionary<Guid, SequenceActionDescriptor>();
        foreach (var item in byId.Values)
        {
            if (_actions.TryGet(item.ActionTypeId, out var action))
                descriptors[item.Id] = action.Descriptor;
            else
                errors.Add(new(SequenceValidationCodes.UnknownActionType,
                    $"'{Label(item)}' uses the action type '{item.ActionTypeId}', which this version of IxvoRia does not have.",
                    ItemId: item.Id));
        }

        // Only links between existing items take part in the wiring rules.
        var wired = links.Where(l => byId.ContainsKey(l.FromItemId) && byId.ContainsKey(l.ToItemId)).ToList();
        // A loop is any action whose descriptor declares a Body out-port, whatever its type id.
        bool IsLoop(Guid id) => descriptors.TryGetValue(id, out var d) && d.OutPorts.Contains(SequencePorts.Body);
        bool HasRole(Guid id, SequenceActionRole role) => descriptors.TryGetValue(id, out var d) && d.Role == role;

        // Only wired links are seen, so a port whose single link points at a missing item is
        // reported as unconnected.
        CheckPorts(byId, descriptors, wired, errors);

        // Lanes: the main lane is what Start reaches, a watcher lane what its root's handler reaches.
        var main = Reach(wired, byId.Values.Where(i => i.ActionTypeId == "Start").Select(i => i.Id));
        var watcherRoots = byId.Values.Where(i => HasRole(i.Id, SequenceActionRole.WatcherRoot)).ToList();
        var watcherLane = new HashSet<Guid>();
        foreach (var root in watcherRoots)
        {
            // The lane includes the root itself, so a root with nothing wired after it has no
            // terminal and is reported.
            var lane = Reach(wired, [root.Id]);
            watcherLane.UnionWith(lane);
            // A handler passes only if some reachable item has the WatcherTerminal role and none
            // is End. For example, root → wait → Resume passes, and root → wait → End fails.
            if (!lane.Any(id => HasRole(id, SequenceActionRole.WatcherTerminal)) || lane.Any(id => byId[id].ActionTypeId == "End"))
                errors.Add(new(SequenceValidationCodes.WatcherHandlerInvalid,
                    $"The handler of watcher '{Label(root)}' must end in a Resume Sequence step and never reach End.",
                    ItemId: root.Id));
        }
        foreach (var link in wired)
        {
            // Links into a watcher root are tested first, so a single link raises at most one of
            // these two errors.
            if (HasRole(link.ToItemId, SequenceActionRole.WatcherRoot))
                errors.Add(new(SequenceValidationCodes.WatcherIncomingLink,
                    $"Nothing may lead into watcher '{Label(byId[link.ToItemId])}': it starts on its own when it triggers.",
                    ItemId: link.ToItemId, LinkId: link.Id));
            else if ((main.Contains(link.FromItemId) && watcherLane.Contains(link.ToItemId))
                     || (watcherLane.Contains(link.FromItemId) && main.Contains(link.ToItemId)))
                errors.Add(new(SequenceValidationCodes.WatcherCrossLane,
                    $"'{Label(byId[link.FromItemId])}' links the main sequence and a watcher handler together; keep them apart.",
                    ItemId: link.FromItemId, LinkId: link.Id));
        }
        // Counted by type id over the de-duplicated items.
        if (byId.Values.Count(i => i.ActionTypeId == "MeridianFlipWatcher") > 1)
            errors.Add(new(SequenceValidationCodes.DuplicateMeridianWatcher,
                "A sequence can have only one Meridian Flip watcher."));

        foreach (var item in byId.Values)
        {
            // Items in a watcher lane count as reached even though Start never leads to them.
            if (!main.Contains(item.Id) && !watcherLane.Contains(item.Id))
                warnings.Add(new(SequenceValidationCodes.UnreachableItem,
                    $"'{Label(item)}' cannot be reached from Start, so it will never run.", ItemId: item.Id));
        }

        CheckLoops(byId, wired, IsLoop, errors);

        var hasScript = byId.Values.Any(i => i.ActionTypeId == "Script");
        // CheckBindings fills this with the ids of variables bound as outputs; the
        // output-never-written check below reads it.
        var written = new HashSet<Guid>();
        foreach (var item in byId.Values)
        {
            // Unknown action types were already reported when the descriptor map was built.
            if (!_actions.TryGet(item.ActionTypeId, out var action)) continue;
            var descriptor = action.Descriptor;

            // For example, a step with two out-ports set to Continue on error is rejected whatever
            // its ports are called.
            if (item.OnError == SequenceItemErrorPolicy.Continue && descriptor.OutPorts.Count > 1)
                errors.Add(new(SequenceValidationCodes.MultiPortErrorPolicy,
                    $"'{Label(item)}' chooses between several ways on, so 'continue on error' cannot pick one. Choose stop or retry.",
                    ItemId: item.Id));

            var itemBindings = bindings.Where(b => b.SequenceItemId == item.Id).ToList();
            // Parameters are resolved from the item's own config, with a null config passed as an
            // empty string, so the set checked can vary per item.
            CheckBindings(item, action.ResolveParameters(item.ConfigJson ?? string.Empty), itemBindings, variables, runRules, errors, written);

            // The capability check is skipped when the item's enablement input is bound to the
            // literal false.
            if (descriptor.RequiredOperation is { } operation && !IsSwitchedOff(descriptor, itemBindings))
            {
                // With a telescope type given, a missing capability goes to the run-rule list.
                // Without one, only Start mode with a rig-requiring action raises an error, and
                // Design mode reports nothing.
                if (telescopeType is { } type)
                {
                    if (!_capabilities.Supports(type, operation))
                        runRules.Add(new(SequenceValidationCodes.ActionUnavailable,
                            $"'{Label(item)}' needs '{operation}', which a {type} telescope cannot do.",
                            ItemId: item.Id, OperationId: operation));
                }
                else if (mode == SequenceValidationMode.Start && descriptor.RequiresRig)
                {
                    errors.Add(new(SequenceValidationCodes.NoRigSelected,
                        $"'{Label(item)}' drives a telescope, so choose one before starting.", ItemId: item.Id));
                }
            }

            // The action's own checks run even when earlier rules already flagged this item.
            var own = await action.ValidateAsync(new SequenceActionDesignContext
            {
                ItemId = item.Id,
                DisplayName = item.DisplayName,
                ConfigJson = item.ConfigJson,
                Types = _types,
                TelescopeType = telescopeType,
            });
            // Issues from the action keep their code and message and are tagged with the item id.
            errors.AddRange(own.Errors.Select(e => new SequenceValidationIssue(e.Code, e.Message, ItemId: item.Id)));
            warnings.AddRange(own.Warnings.Select(w => new SequenceValidationIssue(w.Code, w.Message, ItemId: item.Id)));
        }

        // A script writes its variables by name, so an output may be written without a binding.
        if (!hasScript)
        {
            // Only outputs bound on items with known actions are in written, so an output written
            // only by an unknown action is still warned.
            foreach (var variable in variables.Where(v => v.Scope == SequenceVariableScope.Output && !written.Contains(v.Id)))
                warnings.Add(new(SequenceValidationCodes.OutputVariableNeverWritten,
                    $"The output '{variable.Name}' is never written, so the sequence will always return it empty.",
                    VariableId: variable.Id));
        }

        // When nothing was found, the shared Empty result is returned rather than a new instance.
        return errors.Count == 0 && warnings.Count == 0
            ? SequenceValidationResult.Empty
            : new SequenceValidationResult(errors, warnings);
    }

    /// <summary>
    /// The first match is accepted and each further one is flagged by its own id. For example,
    /// three Start items give two duplicate errors and no missing error.
    /// </summary>
    private static void CheckBoundaries(IReadOnlyList<SequenceItemDto> items, string typeId, string missing, string duplicate,
        List<SequenceValidationIssue> errors)
    {
        var found = items.Where(i => i.ActionTypeId == typeId).ToList();
        if (found.Count == 0)
            errors.Add(new(missing, $"The sequence has no {typeId}."));
        foreach (var extra in found.Skip(1))
            errors.Add(new(duplicate, $"The sequence has more than one {typeId}.", ItemId: extra.Id));
    }

    /// <summary>Every declared out-port is wired exactly once.</summary>
    private static void CheckPorts(Dictionary<Guid, SequenceItemDto> byId, Dictionary<Guid, SequenceActionDescriptor> descriptors,
        List<SequenceLinkDto> wired, List<SequenceValidationIssue> errors)
    {
        // Links are grouped by source item and port, with a blank port read as Out. Each group
        // with more than one link gives one FanOut error pointing at its second link, however many
        // links it has.
        foreach (var group in wired.GroupBy(l => (l.FromItemId, Port: Port(l.FromPort, SequencePorts.Out))).Where(g => g.Count() > 1))
            errors.Add(new(SequenceValidationCodes.FanOut,
                $"'{Label(byId[group.Key.FromItemId])}' leads to more than one step from its '{group.Key.Port}' port; a step goes on one way only.",
                ItemId: group.Key.FromItemId, LinkId: group.Skip(1).First().Id));

        // Each declared out-port of every item with a known action needs at least one wired link.
        // Items with the WatcherTerminal role are exempt.
        foreach (var (id, descriptor) in descriptors)
        {
            if (descriptor.Role == SequenceActionRole.WatcherTerminal) continue;
            foreach (var port in descriptor.OutPorts)
            {
                if (!wired.Any(l => l.FromItemId == id && Port(l.FromPort, SequencePorts.Out) == port))
                    errors.Add(new(SequenceValidationCodes.UnconnectedOutPort,
                        $"The '{port}' port of '{Label(byId[id])}' leads nowhere.", ItemId: id));
            }
        }
    }

    /// <summary>
    /// The only way back to an earlier step is a loop's Continue port; a loop's Body must come
    /// back to it rather than run on to End.
    /// </summary>
    private static void CheckLoops(Dictionary<Guid, SequenceItemDto> byId, List<SequenceLinkDto> wired, Func<Guid, bool> isLoop,
        List<SequenceValidationIssue> errors)
    {
        // A blank target port is read as In, so only links explicitly aimed at Continue are tested
        // here.
        foreach (var link in wired.Where(l => Port(l.ToPort, SequencePorts.In) == SequencePorts.Continue && !isLoop(l.ToItemId)))
            errors.Add(new(SequenceValidationCodes.ContinueIntoNonLoop,
                $"'{Label(byId[link.ToItemId])}' is not a loop, so nothing can continue into it.",
                ItemId: link.ToItemId, LinkId: link.Id));

        // Links into Continue are dropped before the cycle search, so a loop's way back is not a
        // cycle while any other way back is.
        var forward = wired.Where(l => Port(l.ToPort, SequencePorts.In) != SequencePorts.Continue).ToList();
        // Only the first cycle found is reported, with one item on it.
        if (FindCycle(byId.Keys, forward) is { } onCycle)
            errors.Add(new(SequenceValidationCodes.Cycle,
                $"'{Label(byId[onCycle])}' leads back to itself. Repeat work with a Loop instead.", ItemId: onCycle));

        foreach (var loop in byId.Keys.Where(isLoop))
        {
            // A loop with a Body link checks each of those links separately.
            foreach (var body in wired.Where(l => l.FromItemId == loop && Port(l.FromPort, SequencePorts.Out) == SequencePorts.Body))
            {
                // The search starts at the body's first step and never enters the loop itself. A
                // body that returns through Continue is therefore not blamed for the loop's own
                // exit path reaching End.
                var reached = Reach(wired, [body.ToItemId], exclude: loop);
                if (reached.Any(id => byId[id].ActionTypeId == "End"))
                    errors.Add(new(SequenceValidationCodes.LoopBodyEscape,
                        $"The body of loop '{Label(byId[loop])}' runs on to End instead of coming back to the loop's Continue port.",
                        ItemId: loop, LinkId: body.Id));
            }
        }
    }

    /// <summary>
    /// For each parameter, at most one binding is checked: the first with a matching direction and
    /// name.
    /// </summary>
    private void CheckBindings(SequenceItemDto item, IReadOnlyList<SequenceParameterDescriptor> parameters,
        List<SequenceItemBindingDto> bindings, IReadOnlyList<SequenceVariableDto> variables,
        List<SequenceValidationIssue> runRules, List<SequenceValidationIssue> errors, HashSet<Guid> written)
    {
        foreach (var parameter in parameters)
        {
            // Any parameter direction other than In is treated as an output binding.
            var direction = parameter.Direction == ParameterDirection.In ? SequenceBindingDirection.In : SequenceBindingDirection.Out;
            var binding = bindings.FirstOrDefault(b => b.Direction == direction && b.ParameterName == parameter.Name);
            if (binding is null)
            {
                // A missing binding is a problem only for a required input with no default, and
                // even then only as a run rule.
                if (parameter.Direction == ParameterDirection.In && parameter.Required && parameter.DefaultValueJson is null)
                    runRules.Add(new(SequenceValidationCodes.UnboundRequiredInput,
                        $"'{Label(item)}' needs a value for '{parameter.Name}'.", ItemId: item.Id, ParameterName: parameter.Name));
                continue;
            }

            // Without a variable, an input may carry a literal, which is type-checked, or nothing,
            // which falls back to the required-and-no-default rule.
            if (binding.VariableId is not { } variableId)
            {
                if (parameter.Direction == ParameterDirection.Out)
                    errors.Add(new(SequenceValidationCodes.OutputBindingMissingVariable,
                        $"The output '{parameter.Name}' of '{Label(item)}' must be written to a variable.",
                        ItemId: item.Id, BindingId: binding.Id, ParameterName: parameter.Name));
                else if (binding.LiteralJson is { } literal
                         && BindingCompatibility.CheckLiteral(parameter.Type, literal, _types) is { Ok: false } bad)
                    errors.Add(new(SequenceValidationCodes.BadLiteral,
                        $"'{Label(item)}' has an unusable value for '{parameter.Name}': {bad.Error}",
                        ItemId: item.Id, BindingId: binding.Id, ParameterName: parameter.Name));
                else if (binding.LiteralJson is null && parameter.Required && parameter.DefaultValueJson is null)
                    runRules.Add(new(SequenceValidationCodes.UnboundRequiredInput,
                        $"'{Label(item)}' needs a value for '{parameter.Name}'.", ItemId: item.Id, ParameterName: parameter.Name));
                continue;
            }

            // A binding to a variable id absent from the list, such as a deleted one, is reported
            // with the TypeMismatch code.
            var variable = variables.FirstOrDefault(v => v.Id == variableId);
            if (variable is null)
            {
                errors.Add(new(SequenceValidationCodes.TypeMismatch,
                    $"'{parameter.Name}' of '{Label(item)}' is wired to a variable that no longer exists.",
                    ItemId: item.Id, BindingId: binding.Id, VariableId: variableId, ParameterName: parameter.Name));
                continue;
            }

            if (parameter.Direction == ParameterDirection.Out)
            {
                // Writing to an Input-scope variable is an error. The variable is not recorded as
                // written, and the type check is skipped.
                if (variable.Scope == SequenceVariableScope.Input)
                {
                    errors.Add(new(SequenceValidationCodes.ScopeViolation,
                        $"'{Label(item)}' writes to the input '{variable.Name}', which is read-only while the sequence runs.",
                        ItemId: item.Id, BindingId: binding.Id, VariableId: variable.Id, ParameterName: parameter.Name));
                    continue;
                }
                // Recorded so that the output-never-written warning does not fire for this
                // variable.
                written.Add(variable.Id);
            }

            // Compatibility is checked with the parameter's direction, so inputs and outputs can
            // be judged differently.
            if (BindingCompatibility.Check(parameter.Type, parameter.Direction, variable.Type) is { Ok: false } mismatch)
                errors.Add(new(SequenceValidationCodes.TypeMismatch, mismatch.Error!,
                    ItemId: item.Id, BindingId: binding.Id, VariableId: variable.Id, ParameterName: parameter.Name));
        }
    }

    /// <summary>An item whose enablement input is the literal <c>false</c> does no rig work.</summary>
    private static bool IsSwitchedOff(SequenceActionDescriptor descriptor, List<SequenceItemBindingDto> bindings) =>
        descriptor.CapabilityEnabledParameter is { } enabled
        && bindings.Any(b => b.Direction == SequenceBindingDirection.In && b.ParameterName == enabled
                             && b.VariableId is null && b.LiteralJson?.Trim() == "false");

    /// <summary>
    /// Breadth-first reach over the links, regardless of port. The start ids are included, and
    /// exclude is never entered or expanded. For example, from A with A→B, B→L and L→C, excluding L
    /// gives {A, B}.
    /// </summary>
    private static HashSet<Guid> Reach(List<SequenceLinkDto> links, IEnumerable<Guid> from, Guid? exclude = null)
    {
        var seen = new HashSet<Guid>();
        var pending = new Queue<Guid>(from);
        while (pending.TryDequeue(out var id))
        {
            // A failed seen.Add marks a revisit, so cycles in the graph still end the search.
            if (id == exclude || !seen.Add(id)) continue;
            foreach (var link in links.Where(l => l.FromItemId == id))
                pending.Enqueue(link.ToItemId);
        }
        return seen;
    }

    /// <summary>An item on a directed cycle, or null when the links form none.</summary>
    private static Guid? FindCycle(IEnumerable<Guid> ids, List<SequenceLinkDto> links)
    {
        // Adjacency lists with duplicate targets removed, so parallel links are walked once.
        var next = links.GroupBy(l => l.FromItemId).ToDictionary(g => g.Key, g => g.Select(l => l.ToItemId).Distinct().ToList());
        var state = new Dictionary<Guid, int>(); // 1 = on the current path, 2 = finished
        foreach (var root in ids)
        {
            if (state.ContainsKey(root)) continue;
            // Iterative depth-first search. Each frame holds the index of the next successor to
            // try, so deep graphs do not recurse.
            var stack = new Stack<(Guid Id, int Index)>();
            stack.Push((root, 0));
            state[root] = 1;
            while (stack.TryPop(out var frame))
            {
                var successors = next.GetValueOrDefault(frame.Id) ?? [];
                // Once all successors are done, the item leaves the current path and is marked
                // finished.
                if (frame.Index >= successors.Count)
                {
                    state[frame.Id] = 2;
                    continue;
                }
                // The frame is pushed back with the next index before descending, so the walk
                // resumes there after the child finishes.
                stack.Push((frame.Id, frame.Index + 1));
                var child = successors[frame.Index];
                if (state.TryGetValue(child, out var s))
                {
                    // A child still on the current path closes a back edge, and it lies on the
                    // cycle. For example, with A→B→A, A is returned.
                    if (s == 1) return child;
                    continue;
                }
                state[child] = 1;
                stack.Push((child, 0));
            }
        }
        return null;
    }

    /// <summary>
    /// A null or empty port name stands for the given default port.
    /// </summary>
    private static string Port(string? port, string fallback) => string.IsNullOrEmpty(port) ? fallback : port;

    /// <summary>
    /// Messages name an item by its display name, or by its action type id when the name is blank.
    /// </summary>
    private static string Label(SequenceItemDto item) =>
        string.IsNullOrWhiteSpace(item.DisplayName) ? item.ActionTypeId : item.DisplayName;
}
