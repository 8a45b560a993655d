namespace IxvoRia.Api.Services.Sequencing;

using System.Text.Json;

/// <summary>Static description of one action type.</summary>
public sealed record SequenceActionDescriptor(
    string TypeId,
    string Category,
    string DisplayName,
    string IconHint,
    string Description,
    IReadOnlyList<SequenceParameterDescriptor>? Parameters = null,
    IReadOnlyList<string>? OutPorts = null,
    RestartPolicy RestartPolicy = RestartPolicy.Rerun,
    bool RequiresRig = false,
    bool AllowsDynamicParameters = false,
    string? ConfigSchemaJson = null,
    // The rig operation this action performs; null when the action has none.
    string? RequiredOperation = null,
    // Distinguishes "run once then move on" (Action) from "wait for an ongoing
    // condition" (Watcher).
    SequenceActionRole Role = SequenceActionRole.Action,
    WatcherInterruptionPolicy WatcherInterruption = WatcherInterruptionPolicy.DeferUntilComplete,
    // The boolean config parameter that enables this action's rig operation;
    // null when there is no such toggle.
    string? CapabilityEnabledParameter = null)
{
    /// <summary>No parameters when none are declared.</summary>
    public IReadOnlyList<SequenceParameterDescriptor> Parameters { get; init; } = Parameters ?? [];

    /// <summary>The single <c>Out</c> port when none are declared.</summary>
    public IReadOnlyList<string> OutPorts { get; init; } = OutPorts ?? SequencePorts.Single;

    /// <summary>An action that names a device operation drives the rig.</summary>
    public bool RequiresRig { get; init; } = RequiresRig || RequiredOperation is not null;
}

/// <summary>Output of a successful action step. The runner advances along the child step whose parentPort == OutPort.</summary>
public sealed record SequenceActionResult(
    IReadOnlyDictionary<string, SequenceValue> Outputs,
    string OutPort = "Out",
    // Context writes to record on the run's context when this step
    // completes.
    IReadOnlyDictionary<string, JsonElement>? VariableWrites = null)
{
    /// <summary>
    /// Shared by Done and Port, so every result built through them points at one empty dictionary.
    /// Outputs is read-only, so sharing it is fine. Ordinal comparer makes output names
    /// case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SequenceValue> NoOutputs =
        new Dictionary<string, SequenceValue>(StringComparer.Ordinal);

    /// <summary>
    /// One cached instance; it follows the default "Out" port and writes no context variables.
    /// </summary>
    public static SequenceActionResult Done { get; } = new(NoOutputs);
    /// <summary>
    /// Picks a port other than "Out" for branching. If no child step has that parentPort, the
    /// runner has nowhere to advance.
    /// </summary>
    public static SequenceActionResult Port(string outPort) => new(NoOutputs, outPort);
}

public sealed record ActionValidationIssue(string Code, string Message);

public sealed record ActionValidationResult(
    IReadOnlyList<ActionValidationIssue> Errors,
    IReadOnlyList<ActionValidationIssue> Warnings)
{
    /// <summary>
    /// One shared instance with no errors and no warnings.
    /// </summary>
    public static ActionValidationResult Ok { get; } = new(Array.Empty<ActionValidationIssue>(), Array.Empty<ActionValidationIssue>());
    public static ActionValidationResult Error(string code, string message)
        => new(new[] { new ActionValidationIssue(code, message) }, Array.Empty<ActionValidationIssue>());
    public static ActionValidationResult Warning(string code, string message)
        => new(Array.Empty<ActionValidationIssue>(), new[] { new ActionValidationIssue(code, message) });
}
