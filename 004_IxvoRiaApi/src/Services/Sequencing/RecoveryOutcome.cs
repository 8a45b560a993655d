namespace IxvoRia.Api.Services.Sequencing;

/// <summary>What a recovery pass found out from the outside world, and hands back to the engine.</summary>
/// <remarks>
/// <para>
/// <b>Completed</b> hands back named outputs and the out-port to route along, as if the step had finished
/// normally. The default (<see cref="RecoveryStatus.Unknown"/>) is the cautious one: an unknown outcome is
/// never trusted as a reason to skip the work.
/// </para>
/// </remarks>
public sealed record RecoveryOutcome
{
    /// <summary>
    /// One shared empty map serves every outcome without outputs, so Outputs is never null and
    /// callers need no null check.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SequenceValue> NoOutputs =
        new Dictionary<string, SequenceValue>(StringComparer.Ordinal);

    /// <summary>
    /// Required with no default, so every outcome names its status; the factory methods below cover
    /// the three cases.
    /// </summary>
    public required RecoveryStatus Status { get; init; }

    /// <summary>The named outputs to write back.</summary>
    public IReadOnlyDictionary<string, SequenceValue> Outputs { get; init; } = NoOutputs;

    /// <summary>The out-port to drive, like <see cref="SequenceActionResult.OutPort"/>.</summary>
    public string OutPort { get; init; } = "Out";

    /// <summary>Why, in words an operator can read.</summary>
    public string Reason { get; init; }

    /// <summary>
    /// A null outputs argument becomes the shared empty map, and the out-port defaults to "Out"
    /// like a normal finish.
    /// </summary>
    public static RecoveryOutcome Completed(
        IReadOnlyDictionary<string, SequenceValue> outputs = null,
        string outPort = "Out",
        string reason = null) => new()
        {
            Status = RecoveryStatus.Completed,
            Outputs = outputs ?? NoOutputs,
            OutPort = outPort,
            Reason = reason,
        };

    /// <summary>
    /// NotStarted carries no outputs and keeps the default "Out" port.
    /// </summary>
    public static RecoveryOutcome NotStarted(string reason = null) => new()
    {
        Status = RecoveryStatus.NotStarted,
        Reason = reason,
    };

    /// <summary>
    /// Also what the default recovery hook returns.
    /// </summary>
    public static RecoveryOutcome Unknown(string reason = null) => new()
    {
        Status = RecoveryStatus.Unknown,
        Reason = reason,
    };
}
