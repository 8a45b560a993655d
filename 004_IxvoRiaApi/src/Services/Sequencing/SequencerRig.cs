using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>Builds the rig context a run drives from a telescope's controller row.</summary>
public static class SequencerRig
{
    /// <summary>
    /// The rig for <paramref name="telescopeId"/> on <paramref name="controller"/>, or
    /// <see langword="null"/> when there is no controller or it has no address to reach.
    /// </summary>
    public static SequencerRunContext? For(TelescopeController? controller, Guid telescopeId, string? telescopeName)
    {
        var host = controller?.IpAddress ?? controller?.Hostname;
        if (controller is null || string.IsNullOrWhiteSpace(host))
            return null;
        return new SequencerRunContext(controller.Id, telescopeId, telescopeName ?? string.Empty,
            host, controller.JsonRpcPort, controller.Type);
    }
}
