/*
 * Tests SequenceExpansion, which splices the definition called by a RunSequence item into its
 * caller. Definitions are served from memory by a lookup function and built with the Seq helpers,
 * so items are addressed by small numbers through Id. Each expanded result is compiled and parsed
 * into a SequenceGraph so successors can be followed across the spliced part. A failed expansion
 * must return no definition and exactly one error code.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using static IxvoRia.Tests.Sequencing.Seq;

namespace IxvoRia.Tests.Sequencing;

public class SequenceExpansionTests
{
    private static readonly Guid ChildId = Guid.Parse("0c0c0c0c-0000-0000-0000-000000000001");
    private static readonly Guid ParentId = Guid.Parse("0c0c0c0c-0000-0000-0000-000000000002");

    /// <summary>
    /// RunSequence config that names the called definition. With $$, only {{id}} is interpolated
    /// and the single braces stay literal JSON.
    /// </summary>
    private static string Calls(Guid id) => $$"""{"sequenceId":"{{id}}"}""";

    /// <summary>Start(1) → RunSequence(2) → End(3), with a variable named <paramref name="variable"/>.</summary>
    private static SequenceDefinitionDto Caller(Guid id, Guid calls, string variable = "Count") => Definition(
        [Item(1, "Start"), Item(2, "RunSequence", Calls(calls)), Item(3, "End")],
        [Link(1, 2), Link(2, 3)],
        [new SequenceVariableDto(Id(40), variable, SequenceVariableScope.Local, "Int", "0", null)],
        id: id, name: id == ParentId ? "Parent" : "Other");

    /// <summary>Start(1) → Wait(2) → End(3), with its own "Count" variable.</summary>
    private static SequenceDefinitionDto Child(params SequenceItemDto[] extra) => Definition(
        [Item(1, "Start"), Item(2, "Wait"), Item(3, "End"), .. extra],
        [Link(1, 2), Link(2, 3)],
        [new SequenceVariableDto(Id(41), "Count", SequenceVariableScope.Local, "Int", "1", null)],
        [new SequenceItemBindingDto(Id(42), Id(2), SequenceBindingDirection.In, "DurationSeconds", null, "5")],
        id: ChildId, name: "Child");

    /// <summary>
    /// Looks a definition up by id among the given ones and returns null when none matches, which
    /// is how the missing case is produced.
    /// </summary>
    private static Func<Guid, CancellationToken, Task<SequenceDefinitionDto?>> Store(params SequenceDefinitionDto[] all) =>
        (id, _) => Task.FromResult(all.FirstOrDefault(d => d.Id == id));

    [Fact]
    public async Task A_nested_sequence_is_spliced_between_the_call_and_what_followed_it()
    {
        var parent = Caller(ParentId, ChildId);

        var result = await SequenceExpansion.ExpandAsync(parent, Store(Child()));

        Assert.Empty(result.Errors);
        Assert.Equal(1, result.NestedCount);
        var expanded = result.Definition!;
        // The child's Wait is copied under a new id, and its display name "Wait 2" gets the
        // child's name as a prefix.
        var wait = Assert.Single(expanded.Items, i => i.ActionTypeId == "Wait");
        Assert.Equal("Child › Wait 2", wait.DisplayName);
        // Only one Start remains, so the child's Start is not copied into the caller.
        Assert.Single(expanded.Items, i => i.ActionTypeId == "Start");
        // An exit item named after the child marks where the nested part ends.
        var exit = Assert.Single(expanded.Items, i => i.DisplayName == "Child › done");

        // Call → copied Wait → exit → the caller's End.
        var graph = new SequenceGraph(SequenceDefinitionSnapshot.Parse(SequenceDefinitionSnapshot.Compile(expanded)));
        // Id(2) is the caller's RunSequence item. The chain runs from it to the copied Wait, then
        // to the exit, then to the caller's End, Id(3).
        Assert.Equal(wait.Id, graph.Successor(Id(2), "Out"));
        Assert.Equal(exit.Id, graph.Successor(wait.Id, "Out"));
        Assert.Equal(Id(3), graph.Successor(exit.Id, "Out"));
        // The copied Wait keeps its literal duration binding of 5.
        Assert.Contains(graph.BindingsFor(wait.Id), b => b.LiteralJson == "5");

        // The nested variable clashes with the caller's and is renamed; the caller's keeps its name.
        Assert.Equal(["Count", "Count_2"], expanded.Variables.Select(v => v.Name).Order());

        // Expanding again derives the same ids.
        var again = await SequenceExpansion.ExpandAsync(parent, Store(Child()));
        Assert.Equal(expanded.Items.Select(i => i.Id), again.Definition!.Items.Select(i => i.Id));
    }

    [Fact]
    public async Task An_empty_nested_sequence_leads_the_call_straight_to_its_exit()
    {
        // The child's Start links straight to its End, so there are no items to copy.
        var empty = Definition([Item(1, "Start"), Item(3, "End")], [Link(1, 3)], id: ChildId, name: "Child");

        var result = await SequenceExpansion.ExpandAsync(Caller(ParentId, ChildId), Store(empty));

        Assert.Empty(result.Errors);
        var expanded = result.Definition!;
        var exit = Assert.Single(expanded.Items, i => i.DisplayName == "Child › done");
        var graph = new SequenceGraph(SequenceDefinitionSnapshot.Parse(SequenceDefinitionSnapshot.Compile(expanded)));
        // With nothing to copy, the call's Out leads directly to the exit item, which then leads
        // to the caller's End.
        Assert.Equal(exit.Id, graph.Successor(Id(2), "Out"));
        Assert.Equal(Id(3), graph.Successor(exit.Id, "Out"));
    }

    [Theory]
    [InlineData("cycle", "nested-sequence-cycle")]
    [InlineData("missing", "nested-sequence-missing")]
    [InlineData("unchosen", "no-sequence-chosen")]
    [InlineData("script-clash", "nested-sequence-variable-clash")]
    public async Task Unusable_nesting_yields_no_graph_and_says_why(string kind, string code)
    {
        // For the cycle case, the parent calls itself.
        var parent = Caller(ParentId, kind == "cycle" ? ParentId : ChildId);
        if (kind == "unchosen")
            parent = parent with { Items = [parent.Items[0], Item(2, "RunSequence", "{}"), parent.Items[2]] };
        var store = kind switch
        {
            "missing" => Store(),
            "script-clash" => Store(Child(Item(9, "Script"))),
            _ => Store(Child()),
        };

        var result = await SequenceExpansion.ExpandAsync(parent, store);

        // No partial definition is returned when expansion fails.
        Assert.Null(result.Definition);
        Assert.Equal(code, Assert.Single(result.Errors).Code);
    }
}
