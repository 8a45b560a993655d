namespace IxvoRia.Api.Drivers.Sequencing;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// Application-wide registry of what the sequencer's rig-operation families can do,
/// keyed by <c>TelescopeType</c>. Takes one <see cref="TelescopeCapabilityRegistry{TCapability}"/>
/// per family and answers whether a rig's provider supports an operation, why not,
/// and which provider to connect through.
/// </summary>
public sealed class SequencerCapabilities
{
    /// <summary>
    /// Fixed at construction, one entry per family in a set order; lookups match by name or ops
    /// interface and take the first hit.
    /// </summary>
    private readonly Family[] _families;

    public SequencerCapabilities(
        TelescopeCapabilityRegistry<IMountOpsProvider> mount,
        TelescopeCapabilityRegistry<ICameraOpsProvider> camera,
        TelescopeCapabilityRegistry<IFilterWheelOpsProvider> filterWheel,
        TelescopeCapabilityRegistry<IGuidingOpsProvider> guiding,
        TelescopeCapabilityRegistry<IFocuserOpsProvider> focuser,
        TelescopeCapabilityRegistry<IFlatPanelOpsProvider> flatPanel)
    {
        // Each family looks its provider up in its registry at the time of the call.
        _families = new[]
        {
            new Family(
                "Mount",
                "mount control",
                typeof(IMountOps),
                type => mount.TryGet(type, out var provider) ? provider : null),
            new Family(
                "Camera",
                "camera control",
                typeof(ICameraOps),
                type => camera.TryGet(type, out var provider) ? provider : null),
            new Family(
                "FilterWheel",
                "filter wheel control",
                typeof(IFilterWheelOps),
                type => filterWheel.TryGet(type, out var provider) ? provider : null),
            new Family(
                "Guiding",
                "guiding control",
                typeof(IGuidingOps),
                type => guiding.TryGet(type, out var provider) ? provider : null),
            new Family(
                "Focuser",
                "focuser control",
                typeof(IFocuserOps),
                type => focuser.TryGet(type, out var provider) ? provider : null),
            new Family(
                "FlatPanel",
                "flat panel control",
                typeof(IFlatPanelOps),
                type => flatPanel.TryGet(type, out var provider) ? provider : null),
        };
    }

    /// <summary>
    /// Declaration only: does this rig's provider list this operation?
    /// </summary>
    public bool Supports(TelescopeType type, string operationId)
    {
        // Operation ids the catalog doesn't place in a family are never supported.
        var family = SequencerOperations.FamilyOf(operationId);
        if (family is null)
        {
            return false;
        }

        // Any missing link (no matching family, no provider for the type) yields false rather than
        // throwing.
        return _families.FirstOrDefault(f => f.Name == family)?.Find(type)?.SupportedOperations.Contains(operationId) ?? false;
    }

    /// <summary>
    /// Why this rig can't perform the operation, in prose a person can act on.
    /// When no provider exists for the rig's type, says so; when the provider
    /// declines the operation, returns its own reason. <c>null</c> when the
    /// operation is supported, unknown, or the provider gives no reason.
    /// </summary>
    public string? ExplainUnsupported(TelescopeType type, string operationId)
    {
        var familyName = SequencerOperations.FamilyOf(operationId);
        if (familyName is null)
        {
            return null; // an operation the catalog doesn't know → no claim
        }

        var family = _families.FirstOrDefault(f => f.Name == familyName);
        if (family is null)
        {
            return null; // a family this registry doesn't describe → no claim
        }

        // Resolved now, not cached, so a provider registered later is seen on the next call.
        var provider = family.Find(type);
        if (provider is null)
        {
            // No provider at all gets its own message, distinct from a provider that declines one
            // operation.
            return $"IxvoRia has no {family.Description} for {TelescopeTypeNames.WithArticle(type)} at all.";
        }

        // A supported operation has nothing to explain, even if the provider would give a reason.
        if (provider.SupportedOperations.Contains(operationId))
        {
            return null;
        }

        // A blank or whitespace reason counts as no reason and gives null.
        var reason = provider.UnsupportedReason(operationId);
        if (!string.IsNullOrWhiteSpace(reason))
        {
            return reason.Trim();
        }

        return null;
    }

    /// <summary>
    /// Checks one operation against one rig. When the rig's type has no provider
    /// for the operation's family, or the provider doesn't declare the operation,
    /// the verdict is a refusal with <see cref="ExplainUnsupported"/>'s reason;
    /// otherwise the owning provider's own probe decides.
    /// </summary>
    public ValueTask<RigOperationVerdict> ProbeAsync(SequencerRunContext rig, string operationId, CancellationToken ct)
    {
        // Only the rig is checked; a null or unknown operation id falls through to a refusal.
        ArgumentNullException.ThrowIfNull(rig);

        // Resolves the provider the same way as ExplainUnsupported, so the refusal and its reason
        // agree.
        var provider = SequencerOperations.FamilyOf(operationId) is { } familyName
            ? _families.FirstOrDefault(f => f.Name == familyName)?.Find(rig.TelescopeType)
            : null;

        // Declared-unsupported refuses here without calling the provider's probe; the reason may
        // be null, which No keeps as null.
        if (provider is null || !provider.SupportedOperations.Contains(operationId))
        {
            return ValueTask.FromResult(RigOperationVerdict.No(ExplainUnsupported(rig.TelescopeType, operationId)));
        }

        // Only declared operations reach the provider, whose default probe answers Yes.
        return provider.ProbeAsync(operationId, rig, ct);
    }

    /// <summary>
    /// The provider registered for an operation family's operations interface
    /// type, or <c>null</c> if no provider supports that family.
    /// </summary>
    public bool TryGetProvider<TOps>(
        TelescopeType type,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ISequencerOpsProvider<TOps>? provider)
        where TOps : class
    {
        // Matched by exact ops interface type; an interface no family uses gives false.
        var entry = _families.FirstOrDefault(f => f.OpsInterface == typeof(TOps));
        // A provider whose type doesn't implement the generic interface for TOps is treated as
        // absent.
        provider = entry?.Find(type) as ISequencerOpsProvider<TOps>;
        return provider is not null;
    }

    /// <summary>
    /// Plain name for an ops interface ("mount control"), taken from the same
    /// families the registry resolves by; the interface's name otherwise.
    /// </summary>
    public string DescribeCapability(Type opsInterface)
        => _families.FirstOrDefault(f => f.OpsInterface == opsInterface)?.Description ?? opsInterface.Name;

    /// <summary>
    /// Every sequencer provider registered for a rig, across every family.
    /// </summary>
    public IEnumerable<ISequencerOpsProvider> ProvidersFor(TelescopeType type)
        => _families.Select(f => f.Find(type)).OfType<ISequencerOpsProvider>();

    /// <summary>
    /// Find returns null when the family's registry has nothing for the telescope type.
    /// </summary>
    private sealed record Family(string Name, string Description, Type OpsInterface, Func<TelescopeType, ISequencerOpsProvider?> Find);
}
