/*
 * Builds the action catalogue once from the injected actions. Each action is checked by Validate
 * and indexed by its type id, and the whole set is sorted into a fixed palette order exposed as
 * All and Descriptors. A malformed descriptor or a duplicate type id throws from the constructor,
 * so a bad registration fails at construction rather than when a sequence runs. TryGet and Get
 * resolve a type id read from a saved sequence back to its action.
 */
using System.Diagnostics.CodeAnalysis;
using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Looks actions up by their stable <see cref="SequenceActionDescriptor.TypeId"/> and exposes the catalogue
/// the visual editor's palette is filled from.
/// </summary>
public sealed class SequenceActionRegistry
{
    /// <summary>
    /// The ordinal comparer makes type ids case-sensitive, so 'Slew' and 'slew' would be two
    /// different actions.
    /// </summary>
    private readonly Dictionary<string, ISequenceAction> _actions = new(StringComparer.Ordinal);

    public SequenceActionRegistry(IEnumerable<ISequenceAction> actions)
    {
        foreach (var action in actions)
        {
            var descriptor = action.Descriptor ?? throw new InvalidOperationException(
                $"{action.GetType().Name} has no action descriptor.");
            // Validation runs before TryAdd, which guarantees that a blank or null type id never
            // reaches the dictionary.
            Validate(action, descriptor);
            // The first registration keeps the id. A second one makes construction throw, naming
            // both implementations.
            if (!_actions.TryAdd(descriptor.TypeId, action))
            {
                throw new InvalidOperationException(
                    $"Two sequence actions claim the type id '{descriptor.TypeId}': " +
                    $"{_actions[descriptor.TypeId].GetType().Name} and {action.GetType().Name}. " +
                    $"Type ids are stored in saved sequences, so they must be unique.");
            }
        }

        // Stable order: the palette should not reshuffle between launches.
        All = [.. _actions.Values
            .OrderBy(a => a.Descriptor.Category, StringComparer.Ordinal)
            .ThenBy(a => a.Descriptor.DisplayName, StringComparer.Ordinal)
            .ThenBy(a => a.Descriptor.TypeId, StringComparer.Ordinal)];
        // Descriptors follow the same order as All, index for index.
        Descriptors = [.. All.Select(a => a.Descriptor)];
    }

    /// <summary>Every registered action, in the palette's stable order.</summary>
    public IReadOnlyList<ISequenceAction> All { get; }

    /// <summary>Every registered action's catalogue entry, in the palette's stable order.</summary>
    public IReadOnlyList<SequenceActionDescriptor> Descriptors { get; }

    public bool TryGet(string typeId, [NotNullWhen(true)] out ISequenceAction action)
    {
        // A null type id yields false instead of reaching the dictionary, which would throw on a
        // null key.
        action = null;
        return typeId is not null && _actions.TryGetValue(typeId, out action);
    }

    /// <summary>The named action, or a loud error for an unknown one.</summary>
    public ISequenceAction Get(string typeId) => TryGet(typeId, out var action)
        ? action
        : throw new InvalidOperationException(
            $"This sequence uses an action type ('{typeId}') that this version of IxvoRia does not have. " +
            $"It may have been created by a newer version.");

    /// <summary>
    /// Throws on the first problem found. It checks the identity fields first, then ports,
    /// parameters and the device operation.
    /// </summary>
    private static void Validate(ISequenceAction action, SequenceActionDescriptor descriptor)
    {
        var implementation = action.GetType().Name;
        if (string.IsNullOrWhiteSpace(descriptor.TypeId))
        {
            throw new InvalidOperationException($"{implementation} declares no action type id.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.Category))
        {
            throw new InvalidOperationException($"{implementation} declares no category, so the palette cannot place it.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.DisplayName))
        {
            throw new InvalidOperationException($"{implementation} declares no display name.");
        }

        // Out-port names must be non-blank and unique, compared case-sensitively.
        var names = new HashSet<string>(StringComparer.Ordinal);

        foreach (var port in descriptor.OutPorts)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                throw new InvalidOperationException($"{implementation} declares an unnamed out-port.");
            }

            if (!names.Add(port))
            {
                throw new InvalidOperationException($"{implementation} declares its '{port}' out-port twice.");
            }
        }

        // Parameters are keyed by direction and name together. An In parameter and an Out
        // parameter may share a name, but two In parameters may not.
        var parameterNames = new HashSet<(ParameterDirection Direction, string Name)>();
        foreach (var parameter in descriptor.Parameters)
        {
            if (string.IsNullOrWhiteSpace(parameter.Name))
            {
                throw new InvalidOperationException($"{implementation} declares an unnamed parameter.");
            }

            if (!parameterNames.Add((parameter.Direction, parameter.Name)))
            {
                throw new InvalidOperationException(
                    $"{implementation} declares its {parameter.Direction} parameter '{parameter.Name}' twice.");
            }
        }

        // When set, the enablement parameter must match an In parameter by exact name with type
        // "Bool". An Out parameter of that name does not satisfy it.
        var enabled = descriptor.CapabilityEnabledParameter;
        if (enabled is not null && !descriptor.Parameters.Any(parameter =>
                parameter.Direction == ParameterDirection.In
                && parameter.Name == enabled
                && parameter.Type == "Bool"))
        {
            throw new InvalidOperationException(
                $"{implementation} names '{enabled}' as its capability enablement parameter, but does not " +
                $"declare a Bool input with that name.");
        }

        // Actions that name no device operation are finished here. The rig checks below apply only
        // to actions that do name one.
        var operation = descriptor.RequiredOperation;
        if (operation is null)
        {
            return;
        }

        // A device operation without RequiresRig is rejected before the operation id itself is
        // looked up.
        if (!descriptor.RequiresRig)
        {
            throw new InvalidOperationException(
                $"{implementation} names the device operation '{operation}' but does not set RequiresRig.");
        }

        if (!SequencerOperations.All.Contains(operation))
        {
            throw new InvalidOperationException(
                $"{implementation} requires the device operation '{operation}', which is not one of the " +
                $"ids in {nameof(SequencerOperations)}. Add the constant there first — providers advertise " +
                $"the same strings, and a mismatch would only surface on a telescope.");
        }
    }
}
