/*
 * Checks SequenceGraphValidator on two small definitions: a linear Start, Wait, End and a loop
 * whose body runs a Wait. Each is bent by a with expression into one broken form per validation
 * code. The validator is run in Design and Start modes. A missing required input is only a warning
 * while designing but an error at start, while unreachable items and output variables that are
 * never written remain warnings.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using static IxvoRia.Tests.Sequencing.Seq;

namespace IxvoRia.Tests.Sequencing;

public class SequenceGraphValidatorTests
{
    /// <summary>
    /// Loop config for a fixed three repetitions.
    /// </summary>
    private const string Loop3 = """{"kind":"RepeatN","count":3}""";

    /// <summary>
    /// An In binding of a parameter to literal JSON text, with no variable, on the item numbered
    /// item.
    /// </summary>
    private static SequenceItemBindingDto Literal(int item, string parameter, string json) =>
        new(Guid.NewGuid(), Id(item), SequenceBindingDirection.In, parameter, null, json);

    /// <summary>Start(1) → Wait(2) → End(3), the wait given five seconds.</summary>
    private static SequenceDefinitionDto Linear(Func<SequenceDefinitionDto, SequenceDefinitionDto>? change = null)
    {
        var definition = Definition(
            [Item(1, "Start"), Item(2, "Wait"), Item(3, "End")],
            [Link(1, 2), Link(2, 3)],
            bindings: [Literal(2, "DurationSeconds", "5")]);
        // change receives the valid base definition and returns the altered copy, so each case
        // states only its difference.
        return change is null ? definition : change(definition);
    }

    /// <summary>Start(1) → Loop(2); Body → Wait(3) → Loop.Continue; Done → End(4).</summary>
    private static SequenceDefinitionDto Looping(params SequenceLinkDto[] bodyExit) => Definition(
        [Item(1, "Start"), Item(2, "Loop", Loop3), Item(3, "Wait"), Item(4, "End")],
        [Link(1, 2), Link(2, 3, "Body"), Link(2, 4, "Done"), .. bodyExit],
        bindings: [Literal(3, "DurationSeconds", "1")]);

    /// <summary>
    /// Each row pairs a code with a small change that should raise it: End dropped; a second Start;
    /// a second link from Start's Out; Wait's link to End removed; two Waits linked in a ring; a
    /// link into End's Continue port; the loop body leaving straight for End; a string where
    /// seconds are expected; an unknown action type; Continue as the error policy of an If with two
    /// out ports; and Iteration written into an Input-scope variable or into a Double variable.
    /// </summary>
    public static TheoryData<string, SequenceDefinitionDto> Broken => new()
    {
        { SequenceValidationCodes.MissingEnd, Linear(d => d with { Items = [.. d.Items.Where(i => i.ActionTypeId != "End")], Links = [d.Links[0]] }) },
        { SequenceValidationCodes.DuplicateStart, Linear(d => d with { Items = [.. d.Items, Item(9, "Start")], Links = [.. d.Links, Link(9, 3)] }) },
        { SequenceValidationCodes.FanOut, Linear(d => d with { Links = [.. d.Links, Link(1, 3)] }) },
        { SequenceValidationCodes.UnconnectedOutPort, Linear(d => d with { Links = [d.Links[0]] }) },
        { SequenceValidationCodes.Cycle, Linear(d => d with { Items = [.. d.Items, Item(4, "Wait")], Links = [d.Links[0], Link(2, 4), Link(4, 2)], Bindings = [.. d.Bindings, Literal(4, "DurationSeconds", "1")] }) },
        { SequenceValidationCodes.ContinueIntoNonLoop, Linear(d => d with { Links = [Link(1, 2), Link(2, 3, toPort: "Continue")] }) },
        { SequenceValidationCodes.LoopBodyEscape, Looping(Link(3, 4)) },
        { SequenceValidationCodes.BadLiteral, Linear(d => d with { Bindings = [Literal(2, "DurationSeconds", "\"soon\"")] }) },
        { SequenceValidationCodes.UnknownActionType, Linear(d => d with { Items = [d.Items[0], Item(2, "Teleport"), d.Items[2]], Bindings = [] }) },
        { SequenceValidationCodes.MultiPortErrorPolicy, Definition(
            [Item(1, "Start"), Item(2, "If") with { OnError = SequenceItemErrorPolicy.Continue }, Item(3, "End")],
            [Link(1, 2), Link(2, 3, "True"), Link(2, 3, "False")], bindings: [Literal(2, "Condition", "true")]) },
        { SequenceValidationCodes.ScopeViolation, Looping(Link(3, 2, toPort: "Continue")) with
            {
                Variables = [new SequenceVariableDto(Id(50), "Pass", SequenceVariableScope.Input, "Int", "0", null)],
                Bindings = [Literal(3, "DurationSeconds", "1"), new(Guid.NewGuid(), Id(2), SequenceBindingDirection.Out, "Iteration", Id(50), null)],
            } },
        { SequenceValidationCodes.TypeMismatch, Looping(Link(3, 2, toPort: "Continue")) with
            {
                Variables = [new SequenceVariableDto(Id(50), "Pass", SequenceVariableScope.Local, "Double", "0", null)],
                Bindings = [Literal(3, "DurationSeconds", "1"), new(Guid.NewGuid(), Id(2), SequenceBindingDirection.Out, "Iteration", Id(50), null)],
            } },
    };

    [Fact]
    public async Task A_well_formed_graph_with_a_loop_passes_both_modes()
    {
        var validator = Validator();
        // In the looping form, the Wait links back into the loop's Continue port, which closes the
        // body properly.
        foreach (var definition in new[] { Linear(), Looping(Link(3, 2, toPort: "Continue")) })
        {
            var design = await validator.ValidateAsync(definition, null, SequenceValidationMode.Design);
            var start = await validator.ValidateAsync(definition, null, SequenceValidationMode.Start);
            Assert.Empty(design.Errors);
            Assert.Empty(start.Errors);
        }
    }

    [Theory]
    [MemberData(nameof(Broken))]
    public async Task Each_broken_rule_is_reported_under_its_code(string code, SequenceDefinitionDto definition)
    {
        var result = await Validator().ValidateAsync(definition, null, SequenceValidationMode.Design);

        // The test uses Contains rather than Single because one change can break several rules.
        // Dropping End, for example, also leaves the Wait's Out unlinked.
        Assert.False(result.IsValid);
        Assert.Contains(result.Errors, e => e.Code == code);
    }

    [Fact]
    public async Task An_unbound_required_input_only_blocks_a_start()
    {
        // With no bindings, the Wait's DurationSeconds input is unbound.
        var definition = Linear(d => d with { Bindings = [] });
        var validator = Validator();

        var design = await validator.ValidateAsync(definition, null, SequenceValidationMode.Design);
        var start = await validator.ValidateAsync(definition, null, SequenceValidationMode.Start);

        // In Design mode the definition stays valid and the warning names Wait 2.
        Assert.True(design.IsValid);
        Assert.Contains(design.Warnings, w => w.Code == SequenceValidationCodes.UnboundRequiredInput && w.ItemId == Id(2));
        Assert.Contains(start.Errors, e => e.Code == SequenceValidationCodes.UnboundRequiredInput);
    }

    [Fact]
    public async Task An_unreachable_item_and_an_unwritten_output_are_warnings()
    {
        // Wait 7 links into End, but nothing links into Wait 7, so Start cannot reach it. Result
        // is an Output variable that no binding writes.
        var definition = Linear(d => d with
        {
            Items = [.. d.Items, Item(7, "Wait")],
            Links = [.. d.Links, Link(7, 3)],
            Variables = [new SequenceVariableDto(Id(60), "Result", SequenceVariableScope.Output, "Int", null, null)],
            Bindings = [.. d.Bindings, Literal(7, "DurationSeconds", "1")],
        });

        var result = await Validator().ValidateAsync(definition, null, SequenceValidationMode.Design);

        // Both problems are warnings only, so the definition still counts as valid.
        Assert.True(result.IsValid);
        Assert.Contains(result.Warnings, w => w.Code == SequenceValidationCodes.UnreachableItem && w.ItemId == Id(7));
        Assert.Contains(result.Warnings, w => w.Code == SequenceValidationCodes.OutputVariableNeverWritten && w.VariableId == Id(60));
    }
}
