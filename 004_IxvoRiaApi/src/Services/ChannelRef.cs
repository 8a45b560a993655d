namespace IxvoRia.Api.Services;

/// <summary>
/// Resolved channel tag — single source of truth for the Code/Name pair.
/// The Code is the immutable identifier written on every new Shot;
/// the Name is for display only.
/// </summary>
public sealed record ChannelRef(string Code, string Name);

/// <summary>
/// Shared channel constants; Osc is the channel for captures that have no filter wheel.
/// </summary>
public static class ChannelRefs
{
    /// <summary>Baseline channel for OSC / DSLR captures (no filter wheel).</summary>
    public static readonly ChannelRef Osc = new("OSC_RGB", "OSC · RGB");
}
