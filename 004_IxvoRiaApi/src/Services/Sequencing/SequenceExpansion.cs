using System.Security.Cryptography;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing.Actions;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Turns "run this sequence" into something the engine can actually run.
///
/// A sequence that contains a <c>RunSequence</c> item is still a single document at rest. Expanding the
/// graph here, once, when a run starts keeps the subtree visible in the editor and leaves every run to
/// reason about one shape.
///
/// The shape of the result: every item of every nested sequence is copied into the caller's graph with
/// derived ids and a prefixed display name; the <c>Start</c> and <c>End</c> boundaries do not come across;
/// whatever was wired out of the nested <c>Start</c> now comes out of the caller's <c>RunSequence</c>, and
/// whatever was wired into the nested <c>End</c> now goes into an exit item that takes over what followed
/// the call.
/// </summary>
public static class SequenceExpansion
{
    /// <summary>How deep sequences may nest.</summary>
    public const int MaxDepth = 10;

    /// <summary>
    /// Fixed seeds give the exit item, entry link and seam bindings ids that are stable across runs
    /// and distinct from each other and from any copied item's id under the same caller.
    /// </summary>
    private static readonly Guid ExitSeed = new("9f2b3c41-0000-4000-8000-000000000001");
    private static readonly Guid EnterLinkSeed = new("9f2b3c41-0000-4000-8000-000000000002");
    private static readonly Guid SeamInSeed = new("9f2b3c41-0000-4000-8000-000000000003");
    private static readonly Guid SeamOutSeed = new("9f2b3c41-0000-4000-8000-000000000004");

    /// <summary>How far a nested sequence is dropped below the caller, on the canvas, so nested work
    /// appears in one place and the rest of the story carries on below it.</summary>
    private const double NestedCanvasDrop = 140d;

    /// <summary>The result of expanding. <see cref="Definition"/> is the expanded graph, or null when
    /// anything could not be expanded; <see cref="Errors"/> then says why.</summary>
    public sealed record Result(
        SequenceDefinitionDto? Definition,
        IReadOnlyList<SequenceExpansionError> Errors,
        int NestedCount);

    public static async Task<Result> ExpandAsync(
        SequenceDefinitionDto root,
        Func<Guid, CancellationToken, Task<SequenceDefinitionDto?>> load,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(load);

        var errors = new List<SequenceExpansionError>();
        var state = new ExpansionState(load, errors);

        // Root variable names are reserved first. On a clash, the nested variable is the one
        // renamed, never the root's.
        foreach (var variable in root.Variables ?? Array.Empty<SequenceVariableDto>())
            state.Names[variable.Name] = root.Name;

        var items = new List<SequenceItemDto>(root.Items ?? Array.Empty<SequenceItemDto>());
        var links = new List<SequenceLinkDto>(root.Links ?? Array.Empty<SequenceLinkDto>());
        var variables = new List<SequenceVariableDto>(root.Variables ?? Array.Empty<SequenceVariableDto>());
        var bindings = new List<SequenceItemBindingDto>(root.Bindings ?? Array.Empty<SequenceItemBindingDto>());

        // The root's own id starts the ancestor list, so a call to the root sequence is reported
        // as a cycle. Calls directly in the root are at depth 1.
        await ExpandIntoAsync(state, items, links, variables, bindings, new[] { root.Id }, depth: 1, ct);

        // Errors are gathered across every call before returning, so one run reports all unusable
        // nestings together.
        if (errors.Count > 0)
        {
            // When anything is wrong the caller is told why instead of being run confused. The definition
            // comes back null so nothing downstream mistakes it for a good graph.
            return new Result(null, errors, state.NestedCount);
        }

        return new Result(root with
        {
            Items = items,
            Links = links,
            Variables = variables,
            Bindings = bindings,
        }, Array.Empty<SequenceExpansionError>(), state.NestedCount);
    }

    private static async Task ExpandIntoAsync(
        ExpansionState state,
        List<SequenceItemDto> items,
        List<SequenceLinkDto> links,
        List<SequenceVariableDto> variables,
        List<SequenceItemBindingDto> bindings,
        IReadOnlyList<Guid> ancestors,
        int depth,
        CancellationToken ct)
    {
        // Take the calls as they stand now: splicing one nested sequence in can add more of them, and
        // those are spliced by the call that added them.
        var calls = items.Where(i => i.ActionTypeId == "RunSequence").ToList();

        // Each splice adds items and links, so the calls are iterated from the list taken above,
        // not from the live one.
        foreach (var caller in calls)
        {
            ct.ThrowIfCancellationRequested();
            await SpliceAsync(state, caller, items, links, variables, bindings, ancestors, depth, ct);
        }
    }

    private static async Task SpliceAsync(
        ExpansionState state,
        SequenceItemDto caller,
        List<SequenceItemDto> items,
        List<SequenceLinkDto> links,
        List<SequenceVariableDto> variables,
        List<SequenceItemBindingDto> bindings,
        IReadOnlyList<Guid> ancestors,
        int depth,
        CancellationToken ct)
    {
        // An unnamed caller is called "Sequence" in error messages.
        var context = string.IsNullOrWhiteSpace(caller.DisplayName) ? "Sequence" : caller.DisplayName;

        var config = RunSequenceAction.Read(caller.ConfigJson);
        // A missing config, a missing id and Guid.Empty all count as no sequence chosen.
        if (config?.SequenceId is not { } targetId || targetId == Guid.Empty)
        {
            state.Errors.Add(new SequenceExpansionError(
                "no-sequence-chosen",
                $"'{context}' has no sequence to run. Open it and choose one."));
            return;
        }

        if (ancestors.Contains(targetId))
        {
            state.Errors.Add(new SequenceExpansionError(
                "nested-sequence-cycle",
                $"'{context}' runs a sequence that leads back to one already running it, so it would never finish. "
                + $"A sequence cannot contain itself, directly or through another."));
            return;
        }

        // Each nested level adds one to depth, so a call at depth 11, ten levels below the root's
        // calls, is refused.
        if (depth > MaxDepth)
        {
            state.Errors.Add(new SequenceExpansionError(
                "nested-sequence-too-deep",
                $"'{context}' nests sequences more than {MaxDepth} deep. Flatten some of them into "
                + $"one sequence."));
            return;
        }

        var target = await state.Load(targetId, ct);
        if (target is null)
        {
            state.Errors.Add(new SequenceExpansionError(
                "nested-sequence-missing",
                $"'{context}' runs a sequence that no longer exists. Open the item and choose another one."));
            return;
        }

        var nestedItems = target.Items ?? Array.Empty<SequenceItemDto>();
        var nestedVariables = target.Variables ?? Array.Empty<SequenceVariableDto>();

        // Variable names share one namespace per run. A clashing name is renamed, unless the nested
        // sequence holds a script, which finds its variables by name.
        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var variable in nestedVariables)
        {
            var name = variable.Name;
            // The owner recorded here is the sequence name shown in the clash message.
            if (state.Names.TryGetValue(name, out var owner))
            {
                // Renaming is refused when any Script item is present in the nested sequence, even
                // if that script never uses the clashing variable.
                if (nestedItems.Any(i => i.ActionTypeId == "Script"))
                {
                    state.Errors.Add(new SequenceExpansionError(
                        "nested-sequence-variable-clash",
                        $"'{context}' runs '{target.Name}', whose variable '{name}' is already used by {owner}. "
                        + $"'{target.Name}' contains a script, and a script finds its variables by name — so this one "
                        + $"cannot be renamed automatically. Rename it in one of the two sequences."));
                    return;
                }

                var renamed = name;
                var suffix = 2;
                while (state.Names.ContainsKey($"{name}_{suffix}")) suffix++;
                renamed = $"{name}_{suffix}";
                renames[variable.Name] = renamed;
                name = renamed;
            }

            state.Names[name] = target.Name;
        }

        var start = nestedItems.FirstOrDefault(i => i.ActionTypeId == "Start");
        var end = nestedItems.FirstOrDefault(i => i.ActionTypeId == "End");
        if (start is null || end is null)
        {
            state.Errors.Add(new SequenceExpansionError(
                "nested-sequence-unusable",
                $"'{context}' runs '{target.Name}', which has no Start or no End, so there is nothing "
                + $"to splice in."));
            return;
        }

        state.NestedCount++;

        // Each nested variable gets an id derived from the caller, so the bindings copied below can be
        // pointed at it.
        var variableIds = nestedVariables.ToDictionary(v => v.Id, v => Derive(caller.Id, v.Id));

        // The nested sequence's variables join the run as locals, under their new ids and names.
        variables.AddRange(nestedVariables.Select(v => v with
        {
            Id = variableIds[v.Id],
            Name = renames.GetValueOrDefault(v.Name, v.Name),
            Scope = SequenceVariableScope.Local,
        }));

        // Placed relative to the caller and dropped below it, so the story reads downward instead of
        // crossing itself.
        var dx = caller.CanvasX - start.CanvasX;
        // Example: caller at Y 300 and nested Start at Y 50 give dy = 250 + 140 = 390. Items at
        // the Start's height land 140 below the caller.
        var dy = caller.CanvasY - start.CanvasY + NestedCanvasDrop;

        var nestedCalls = new List<SequenceItemDto>();
        foreach (var item in nestedItems)
        {
            if (item.Id == start.Id || item.Id == end.Id) continue;

            var copy = item with
            {
                Id = Derive(caller.Id, item.Id),
                DisplayName = $"{target.Name} › {item.DisplayName}",
                CanvasX = item.CanvasX + dx,
                CanvasY = item.CanvasY + dy,
            };
            items.Add(copy);

            if (copy.ActionTypeId == "RunSequence") nestedCalls.Add(copy);
        }

        var inputs = nestedVariables
            .Where(v => v.Scope == SequenceVariableScope.Input)
            .Select(v => new RunSequenceAction.Slot(v.Name, v.Type))
            .ToList();
        var outputs = nestedVariables
            .Where(v => v.Scope == SequenceVariableScope.Output)
            .Select(v => new RunSequenceAction.Slot(v.Name, v.Type))
            .ToList();

        // The exit: a copy of the caller placed below the nested subtree. It passes the outputs through
        // and takes over whatever followed the caller.
        var exit = caller with
        {
            Id = Derive(caller.Id, ExitSeed),
            DisplayName = $"{target.Name} › done",
            CanvasY = caller.CanvasY + NestedCanvasDrop * 2,
            ConfigJson = RunSequenceAction.PassThroughConfig(outputs),
            IsBreakpoint = false,
        };
        items.Add(exit);

        // The caller itself now only passes its inputs through.
        var callIndex = items.FindIndex(i => i.Id == caller.Id);
        // The caller is replaced in place and keeps its id, so links and bindings that point at it
        // stay valid.
        items[callIndex] = caller with { ConfigJson = RunSequenceAction.PassThroughConfig(inputs) };

        var start2 = (target.Links ?? Array.Empty<SequenceLinkDto>()).FirstOrDefault(l => l.FromItemId == start.Id);
        if (start2 is null)
        {
            state.Errors.Add(new SequenceExpansionError(
                "nested-sequence-unusable",
                $"'{context}' runs '{target.Name}', whose Start is not connected to anything."));
            return;
        }

        // The caller's existing outgoing link is moved onto the exit before the entry link is
        // added. Both start at the caller's "Out" port, so doing this the other way round could
        // find and move the entry link instead.
        var enterCall = links.FindIndex(l => l.FromItemId == caller.Id && IsPort(l.FromPort, "Out"));
        if (enterCall >= 0)
        {
            var outgoing = links[enterCall];
            links[enterCall] = outgoing with { FromItemId = exit.Id };
        }
        // The first link out of the nested Start becomes a link from the caller's "Out" port to
        // the copy of that link's target.
        links.Add(new SequenceLinkDto(Derive(caller.Id, EnterLinkSeed), caller.Id, "Out", start2.ToItemId == end.Id ? exit.Id : Derive(caller.Id, start2.ToItemId), start2.ToPort));
        foreach (var link in target.Links ?? Array.Empty<SequenceLinkDto>())
        {
            // Links out of Start are dropped because the entry link above stands in for them.
            if (link.FromItemId == start.Id) continue;

            links.Add(new SequenceLinkDto(
                Derive(caller.Id, link.Id),
                Derive(caller.Id, link.FromItemId),
                link.FromPort,
                link.ToItemId == end.Id ? exit.Id : Derive(caller.Id, link.ToItemId),
                link.ToPort));
        }

        foreach (var binding in target.Bindings ?? Array.Empty<SequenceItemBindingDto>())
        {
            // Bindings on Start or End are dropped because neither item is copied.
            if (binding.SequenceItemId == start.Id || binding.SequenceItemId == end.Id) continue;

            bindings.Add(binding with
            {
                Id = Derive(caller.Id, binding.Id),
                SequenceItemId = Derive(caller.Id, binding.SequenceItemId),
                VariableId = binding.VariableId is { } oldVar && variableIds.TryGetValue(oldVar, out var newVar)
                    ? newVar
                    : binding.VariableId,
            });
        }

        // Whatever bound itself to the call's output port now reads from the exit, which is the one
        // thing holding a fully computed value.
        for (var i = bindings.Count - 1; i >= 0; i--)
        {
            var b = bindings[i];
            if (b.SequenceItemId == caller.Id && b.Direction == SequenceBindingDirection.Out)
                bindings[i] = b with { SequenceItemId = exit.Id };
        }

        // Into the nested sequence: each input the call was handed, bound to the variable the nested
        // sequence declared.
        foreach (var slot in inputs)
        {
            // The slot came from this same list, so First always finds a match.
            var v = nestedVariables.First(v => v.Scope == SequenceVariableScope.Input && v.Name == slot.Name);
            bindings.Add(new SequenceItemBindingDto(
                Derive(caller.Id, Derive(SeamInSeed, v.Id)),
                caller.Id,
                SequenceBindingDirection.Out,
                slot.Name,
                variableIds[v.Id],
                null));
        }

        // Out of it: the exit reads each output from the nested sequence's output variable.
        foreach (var slot in outputs)
        {
            var v = nestedVariables.First(v => v.Scope == SequenceVariableScope.Output && v.Name == slot.Name);
            bindings.Add(new SequenceItemBindingDto(
                Derive(caller.Id, Derive(SeamOutSeed, v.Id)),
                exit.Id,
                SequenceBindingDirection.In,
                slot.Name,
                variableIds[v.Id],
                null));
        }

        // Calls inside the nested sequence are spliced in turn, one level deeper.
        foreach (var call in nestedCalls)
            await SpliceAsync(state, call, items, links, variables, bindings, [.. ancestors, targetId], depth + 1, ct);
    }

    /// <summary>An unset port reads as the default, the same way everywhere else ports are compared.</summary>
    private static bool IsPort(string? port, string expected) =>
        string.IsNullOrEmpty(port) ? expected == "Out" : string.Equals(port, expected, StringComparison.Ordinal);

    /// <summary>
    /// A deterministic id derived from two ids: the id a flattened item, link or binding gets, so
    /// everything that pointed at the original still points at its copy, and expanding the same graph
    /// again gives the same ids.
    /// </summary>
    internal static Guid Derive(Guid scope, Guid original)
    {
        // The caller's id fills the first 16 bytes and the original id the last 16, so Derive(a,
        // b) and Derive(b, a) hash different input.
        Span<byte> bytes = stackalloc byte[32];
        scope.TryWriteBytes(bytes[..16]);
        original.TryWriteBytes(bytes[16..]);

        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(bytes, hash);

        // The id is the first 16 bytes of the SHA-256 hash. The same pair always gives the same
        // id, and one nested item called from two callers gets two different ids.
        return new Guid(hash[..16]);
    }

    private sealed class ExpansionState
    {
        /// <summary>Every variable name that is already taken, and the sequence that owns it.</summary>
        public Dictionary<string, string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int NestedCount { get; set; }

        public ExpansionState(Func<Guid, CancellationToken, Task<SequenceDefinitionDto?>> load, List<SequenceExpansionError> errors)
        {
            Load = load;
            Errors = errors;
        }

        public Func<Guid, CancellationToken, Task<SequenceDefinitionDto?>> Load { get; }
        public List<SequenceExpansionError> Errors { get; }
    }
}
