/*
 * Shared helpers for the sequencing tests: one value-type registry, an action registry holding
 * only the core flow and variable actions, and a validator built with empty capability registries.
 * Short builders create items, links and definitions, with items addressed by small integers
 * through Id.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Sequencing.Actions;

namespace IxvoRia.Tests.Sequencing;

/// <summary>The sequencing engine's own classes, wired as AddSequencing wires them, with no rig providers.</summary>
internal static class Seq
{
    /// <summary>
    /// One instance is shared by the actions, the validator and the value tests. SetVariableAction
    /// is built with this same registry.
    /// </summary>
    public static readonly SequenceValueTypeRegistry Types = new();

    public static readonly SequenceActionRegistry Actions = new(
        [new StartAction(), new EndAction(), new WaitAction(), new LoopAction(), new IfAction(), new SetVariableAction(Types)]);

    /// <summary>
    /// A new validator per call, built with an empty provider list for each of the six capability
    /// registries.
    /// </summary>
    public static SequenceGraphValidator Validator() => new(Actions, Types, new SequencerCapabilities(
        new TelescopeCapabilityRegistry<IMountOpsProvider>([]), new TelescopeCapabilityRegistry<ICameraOpsProvider>([]),
        new TelescopeCapabilityRegistry<IFilterWheelOpsProvider>([]), new TelescopeCapabilityRegistry<IGuidingOpsProvider>([]),
        new TelescopeCapabilityRegistry<IFocuserOpsProvider>([]), new TelescopeCapabilityRegistry<IFlatPanelOpsProvider>([])));

    /// <summary>
    /// Puts n in the GUID's first field and zeros in the rest, so Id(2) is the same GUID in every
    /// test and can be compared across definitions.
    /// </summary>
    public static Guid Id(int n) => new(n, 0, 0, new byte[8]);

    /// <summary>
    /// The display name is the type followed by the id, as in "Wait 2"; expansion tests look for
    /// that text after the child's name is prefixed. A missing config becomes an empty string.
    /// </summary>
    public static SequenceItemDto Item(int id, string type, string? config = null) =>
        new(Id(id), type, $"{type} {id}", 0, id * 100, config ?? "", SequenceItemErrorPolicy.Fail, 3, 10);

    /// <summary>
    /// Each link gets a random id because tests find links by their ends and ports, never by id.
    /// </summary>
    public static SequenceLinkDto Link(int from, int to, string fromPort = "Out", string toPort = "In") =>
        new(Guid.NewGuid(), Id(from), fromPort, Id(to), toPort);

    /// <summary>
    /// A generated id is used when none is given, and missing variables or bindings become empty
    /// lists.
    /// </summary>
    public static SequenceDefinitionDto Definition(
        IReadOnlyList<SequenceItemDto> items, IReadOnlyList<SequenceLinkDto> links,
        IReadOnlyList<SequenceVariableDto>? variables = null, IReadOnlyList<SequenceItemBindingDto>? bindings = null,
        Guid? id = null, string name = "Test") =>
        new(id ?? Guid.NewGuid(), name, "", 1, "", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch,
            items, links, variables ?? [], bindings ?? []);
}
