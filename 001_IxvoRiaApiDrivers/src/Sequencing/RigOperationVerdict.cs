namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>
/// A provider's answer about one operation on one rig. Tri-state on purpose:
/// <see cref="RigOperationSupport.Unknown"/> must never be read back as a
/// confident refusal.
/// </summary>
/// <param name="Support">The verdict.</param>
/// <param name="Reason">Prose for an <b>unsupported</b> verdict, in words fit to put in
/// front of its owner ("no focuser connected").</param>
public readonly record struct RigOperationVerdict(RigOperationSupport Support, string? Reason)
{
    /// <summary>A device can perform the operation.</summary>
    public static RigOperationVerdict Yes { get; } = new(RigOperationSupport.Supported, null);

    /// <summary>
    /// The rig can't perform the operation; a blank reason is dropped, any other
    /// is trimmed.
    /// </summary>
    public static RigOperationVerdict No(string? reason)
        => new(RigOperationSupport.Unsupported, string.IsNullOrWhiteSpace(reason) ? null : reason.Trim());

    /// <summary>
    /// The answer can't be told for this rig; <paramref name="why"/> explains why.
    /// </summary>
    public static RigOperationVerdict Undecided(string why) => new(RigOperationSupport.Unknown, why);

    /// <summary>True when the run must be refused.</summary>
    public bool Refuses => Support == RigOperationSupport.Unsupported;
}
