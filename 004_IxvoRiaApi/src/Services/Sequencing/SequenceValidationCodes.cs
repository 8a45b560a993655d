/*
 * Each constant is a fixed kebab-case string naming one kind of sequence validation finding.
 * Because these are const fields, their values are copied into every place that uses them. Editing
 * a string therefore changes the code those places produce, while renaming a member leaves the
 * produced code unchanged.
 */
namespace IxvoRia.Api.Services.Sequencing;

public static class SequenceValidationCodes
{
    /// <summary>
    /// Start and end markers each have their own missing and duplicate codes.
    /// </summary>
    public const string MissingStart = "missing-start";
    public const string MissingEnd = "missing-end";
    public const string DuplicateStart = "duplicate-start";
    public const string DuplicateEnd = "duplicate-end";
    public const string UnreachableItem = "unreachable-item";
    public const string UnconnectedOutPort = "unconnected-out-port";
    public const string FanOut = "fan-out";
    public const string Cycle = "cycle";
    public const string LoopBodyEscape = "loop-body-escape";
    public const string ContinueIntoNonLoop = "continue-into-non-loop";
    public const string MultiPortErrorPolicy = "multi-port-error-policy";
    public const string UnboundRequiredInput = "unbound-required-input";
    public const string TypeMismatch = "type-mismatch";
    public const string BadLiteral = "bad-literal";
    public const string ScopeViolation = "scope-violation";
    public const string OutputBindingMissingVariable = "output-binding-missing-variable";
    /// <summary>
    /// From here on, the codes name action-type availability, rig and telescope conditions, and
    /// output and capture gaps.
    /// </summary>
    public const string UnknownActionType = "unknown-action-type";
    public const string ActionUnavailable = "action-unavailable";
    public const string NoRigSelected = "no-rig-selected";
    public const string TelescopeOffline = "telescope-offline";
    public const string OutputVariableNeverWritten = "output-variable-never-written";
    public const string CaptureHasNoTarget = "capture-has-no-target";
    /// <summary>
    /// The watcher codes come last, each prefixed with the word watcher in its value.
    /// </summary>
    public const string WatcherIncomingLink = "watcher-incoming-link";
    public const string WatcherCrossLane = "watcher-cross-lane";
    public const string WatcherHandlerInvalid = "watcher-handler-invalid";
    public const string DuplicateMeridianWatcher = "duplicate-meridian-watcher";
}
