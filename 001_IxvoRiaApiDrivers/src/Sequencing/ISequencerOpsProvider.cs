namespace IxvoRia.Api.Drivers.Sequencing;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Workshop;

/// <summary>
/// The sequencer's connection to a rig subsystem for one telescope type. The same
/// instance also answers, device-free, which catalog operations it can perform
/// (<see cref="SupportedOperations"/>), which is what makes a sequence checkable
/// before it runs (<see cref="SequencerCapabilities"/>).
/// </summary>
public interface ISequencerOpsProvider : ITelescopeCapability
{
    /// <summary>
    /// Every catalog operation this provider can perform for a rig.
    /// </summary>
    IReadOnlySet<string> SupportedOperations { get; }

    /// <summary>
    /// Why this provider can't perform <paramref name="operationId"/>, in words fit
    /// to put in front of the rig's owner; <c>null</c> when there is nothing to say.
    /// </summary>
    string? UnsupportedReason(string operationId) => null;

    /// <summary>
    /// Checks an operation against the given rig. The default affirms: the
    /// provider's declaration is taken at its word unless it checks better.
    /// </summary>
    ValueTask<RigOperationVerdict> ProbeAsync(string operationId, SequencerRunContext rig, CancellationToken ct)
        => ValueTask.FromResult(RigOperationVerdict.Yes);
}

/// <summary>Creates one kind of rig operations for a sequencer run.</summary>
public interface ISequencerOpsProvider<out TOps> : ISequencerOpsProvider, ITelescopeCapability
    where TOps : class
{
    /// <summary>
    /// Creates fresh operations for each run context; the caller owns and disposes them.
    /// </summary>
    TOps Create(SequencerRunContext context);
}
