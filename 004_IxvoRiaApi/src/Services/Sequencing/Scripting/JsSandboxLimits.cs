namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>
/// The ceilings a sequence script is allowed to consume, so a script that loops forever does one
/// item's worth of work and nothing more.
/// </summary>
/// <param name="Timeout">How long the script may run before it is cancelled.</param>
/// <param name="MaxStatements">Max statements Jint may execute before giving a script-catchable error.</param>
/// <param name="MemoryLimitBytes">The ceiling on how many bytes of memory the script may allocate.</param>
/// <param name="RecursionLimit">Maximum JS call-stack depth Jint allows.</param>
public sealed record JsSandboxLimits(
    TimeSpan Timeout,
    int MaxStatements,
    long MemoryLimitBytes,
    int RecursionLimit)
{
    /// <summary>
    /// The default for a run started without an explicit limit.
    /// </summary>
    public static JsSandboxLimits Default { get; } = new(TimeSpan.FromSeconds(30), 100_000, 32L << 20, 64);
}
