namespace IxvoRia.Api.Drivers.Sequencing;

using IxvoRia.Api.Drivers.Workshop;

/// <summary>Creates one kind of rig operations for a sequencer run.</summary>
public interface ISequencerOpsProvider<out TOps> : ISequencerOpsProvider, ITelescopeCapability
    where TOps : class
{
    /// <summary>
    /// Creates fresh operations for each run context; the caller owns and disposes them.
    /// </summary>
    TOps Create(SequencerRunContext context);
}
