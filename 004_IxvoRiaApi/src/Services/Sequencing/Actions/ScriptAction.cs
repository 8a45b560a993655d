using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Services.Sequencing.Scripting;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Runs a piece of JavaScript or Python as a sequence step.
///
/// JavaScript runs in a JavaScript engine (Jint) inside the API process. Python runs in a
/// python3 process. The item's config names the language, the code and the timeout, and
/// declares the inputs the script reads and the outputs it writes.
///
/// A log line has no port to travel on. If the script called <c>log(...)</c> at all, the lines
/// are joined (one per line) and written to a single output variable named <see cref="LogOutputKey"/>,
/// which the user wires to a free variable like any other output. It is omitted entirely when
/// the script logged nothing, so an unused log never becomes a stray variable.
/// </summary>
public sealed class ScriptAction : ISequenceAction
{
    public const string ActionTypeId = "Script";

    /// <summary>The language a script is written in when its config does not name one.</summary>
    public const string JavaScript = "js";

    /// <summary>A script written for CPython 3, run in a <c>python3</c> process IxvoRia drives.</summary>
    public const string Python = "python";

    /// <summary>Reserved name of the output that carries everything the script logged.</summary>
    public const string LogOutputKey = "__log";

    /// <summary>The smallest timeout a script may ask for.</summary>
    public const int MinTimeoutSeconds = 1;

    /// <summary>The largest timeout a script may ask for.</summary>
    public const int MaxTimeoutSeconds = 600;

    /// <summary>What a script with no explicit timeout is allowed to run for.</summary>
    public const int DefaultTimeoutSeconds = 30;

    /// <summary>
    /// One shared empty list serves both the descriptor and ResolveParameters, since this node
    /// never exposes parameters.
    /// </summary>
    private static readonly IReadOnlyList<SequenceParameterDescriptor> NoParameters = Array.Empty<SequenceParameterDescriptor>();

    private readonly SequenceValueTypeRegistry _types;
    private readonly JsScriptRunner _runner;

    /// <summary>
    /// Runs Python. Optional; when none is given, one is built on <see cref="PythonDetector.Shared"/>.
    /// <see cref="ValidateAsync"/> warns with <c>python-unavailable</c> when it finds no Python.
    /// </summary>
    private readonly PythonScriptRunner _python;

    /// <summary>Every value type a declaration may name, listed in the unknown-type message.</summary>
    private readonly IReadOnlyList<string> _knownTypes;

    public ScriptAction(SequenceValueTypeRegistry types, JsScriptRunner runner, PythonScriptRunner? python = null)
    {
        ArgumentNullException.ThrowIfNull(types);
        _types = types;
        _runner = runner;
        // When no Python runner is supplied, one is built on the shared detector, so ValidateAsync
        // and ExecuteAsync always have a runner to ask.
        _python = python ?? new PythonScriptRunner(PythonDetector.Shared);

        // The unknown-type message lists the built-in types first and then every field schema the
        // registry knows, in the order they are added here.
        var knownTypes = new List<string>(SequenceValueTypes.All);
        knownTypes.AddRange(types.GetFieldSchemas().Select(t => t.Name));
        _knownTypes = knownTypes;

        Descriptor = new SequenceActionDescriptor(
            ActionTypeId,
            DisplayName: "Scripting",
            Category: ActionTypeId,
            IconHint: "code",
            Description: "Runs a piece of JavaScript or Python. Declare the inputs it reads and the outputs it writes, then wire those to variables like any other node.",
            Parameters: NoParameters,
            OutPorts: SequencePorts.Single,
            RestartPolicy: RestartPolicy.Rerun,
            ConfigSchemaJson: new SequenceConfigSchema([
                new SequenceFieldSchema(
                    Name: "language",
                    Type: SequenceValueTypes.String,
                    AllowedValues: [JavaScript, Python],
                    Description: "The scripting language. JavaScript runs inside IxvoRia; Python runs in a python3 process, which this machine must already have."),
                new SequenceFieldSchema(
                    Name: "source",
                    Type: SequenceValueTypes.String,
                    Description: "The code. Read the declared inputs, assign the declared outputs, and call log(...) to record a line: 'inputs.name' and 'outputs.name' in JavaScript, inputs['name'] and outputs['name'] in Python."),
                new SequenceFieldSchema(
                    Name: "timeoutSeconds",
                    Type: SequenceValueTypes.Int,
                    Min: MinTimeoutSeconds,
                    Max: MaxTimeoutSeconds,
                    Description: "How long the script may run before it is stopped."),
                new SequenceFieldSchema(
                    Name: "idempotent",
                    Type: SequenceValueTypes.Bool,
                    Description: "Tick only if running this script twice is harmless. IxvoRia then re-runs it after a restart interrupted it, instead of failing the step.")
            ]).ToJson());
    }

    /// <inheritdoc />
    public SequenceActionDescriptor Descriptor { get; }

    /// <inheritdoc />
    public IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string configJson) => NoParameters;

    /// <inheritdoc />
    public RestartPolicy GetEffectiveRestartPolicy(string configJson)
    {
        var config = ReadConfig(configJson);
        // Only an explicit true reruns after a restart; false, a missing field, a blank config, or
        // JSON that does not parse all fall back to Fail.
        return (config?.Idempotent) == true ? RestartPolicy.Rerun : RestartPolicy.Fail;
    }

    /// <summary>
    /// Checks the config at design time: the language must be one this node runs, the code must
    /// not be empty, and the timeout must lie within bounds. A Python script on a machine without
    /// Python only draws a warning.
    /// </summary>
    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        if (!ctx.TryGetConfig<Config>(out var config, out var configError)) {
            return Task.FromResult(ActionValidationResult.Error("invalid-config", configError!));
        }

        var errors = new List<ActionValidationIssue>();
        var warnings = new List<ActionValidationIssue>();

        var language = ResolveLanguage(config);
        if (language is null) {
            errors.Add(new ActionValidationIssue(
                "unknown-language",
                $"'{config?.Language}' is not a language this Script node runs. It runs JavaScript " +
                $"('{JavaScript}') and Python ('{Python}')."));
        } else if (language == Python && !_python.IsAvailable) {
            // A warning, not an error: the language is a perfectly good choice, the machine just
            // cannot honour it today, and installing Python is the operator's call to make.
            warnings.Add(new ActionValidationIssue(
                "python-unavailable",
                "This script is Python, but Python 3 was not found on this system, so the step will " +
                "fail if it runs here. Install python3, or switch this script to JavaScript."));
        }

        // Code made only of whitespace counts as empty, matching IsNullOrWhiteSpace.
        if (string.IsNullOrWhiteSpace(config?.Source)) {
            errors.Add(new ActionValidationIssue("empty-script", "This Script item has no code in it. Write the script or delete the node."));
        }

        CheckDeclarations(config?.DeclaredInputs, "input", errors);
        CheckDeclarations(config?.DeclaredOutputs, "output", errors);

        // Only a timeout that is present is range-checked; leaving it out is valid and means the
        // default.
        if (config?.TimeoutSeconds is { } timeout and (< MinTimeoutSeconds or > MaxTimeoutSeconds)) {
            errors.Add(new ActionValidationIssue(
                "bad-timeout",
                $"A script timeout of {timeout} seconds is not allowed. It must be between " +
                $"{MinTimeoutSeconds} and {MaxTimeoutSeconds} seconds."));
        }

        // Ok is returned only when there are no errors and no warnings; a lone warning such as
        // python-unavailable still produces a full result so it can be shown.
        return Task.FromResult(errors.Count == 0 && warnings.Count == 0
            ? ActionValidationResult.Ok
            : new ActionValidationResult(errors, warnings));
    }

    /// <inheritdoc />
    public async Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Inputs go to the runners as raw JSON keyed by exact, case-sensitive name, so "Exposure"
        // and "exposure" are two different inputs.
        var inputs = ctx.Inputs.ToDictionary(pair => pair.Key, pair => pair.Value.Json, StringComparer.Ordinal);

        var config = ctx.GetConfig<Config>();
        var source = config?.Source ?? string.Empty;
        // The timeout is clamped here as well as checked in validation, so a config that never
        // went through validation still runs between 1 and 600 seconds; for example 0 becomes 1,
        // 9000 becomes 600, and a missing value becomes 30.
        var timeout = TimeSpan.FromSeconds(TimeoutSeconds(config));
        // The live variables the script may read from and write to, or an empty view when the
        // context carries none.
        var variables = ctx.Variables ?? SequenceVariableView.Empty;

        var language = ResolveLanguage(config);
        if (language is null) {
            // Validation rejects this at design time, but an execution driven without it must
            // still fail loudly rather than silently run a script the operator did not ask for.
            throw new InvalidOperationException(
                $"This Script item is set to language '{config?.Language}', which IxvoRia cannot run. " +
                $"Choose JavaScript ('{JavaScript}') or Python ('{Python}').");
        }

        // Both runners are passed an empty list for the declared outputs, so neither one sees the
        // names this item declares; the step's outputs come only from the joined log, and the
        // script's effect reaches the sequence through VariableWrites.
        Outcome result = language == Python
            ? Normalize(await _python.RunAsync(source, inputs, Array.Empty<string>(), timeout, ct, ctx.Debug, ctx.ItemId, variables))
            : Normalize(await Task.Run(() => _runner.Run(
                source,
                inputs,
                Array.Empty<string>(),
                JsSandboxLimits.Default with { Timeout = timeout },
                ct,
                ctx.Debug,
                ctx.ItemId,
                variables), ct));

        // Every logged line goes to the server log before the success check, so a failing script
        // still leaves its lines behind.
        foreach (var line in result.Log) {
            ctx.Log.LogInformation("Sequence script {ItemId}: {Line}", ctx.ItemId, line);
        }

        // Cancellation is checked before any other failure so it comes out as an
        // OperationCanceledException, which lets the sequence tell a stop from a script error, and
        // the same token travels with it.
        if (!result.Succeeded) {
            if (result.Canceled) {
                throw new OperationCanceledException(result.ErrorMessage, ct);
            }

            throw new InvalidOperationException(Describe(result, ctx));
        }

        var outputs = new Dictionary<string, SequenceValue>(StringComparer.Ordinal);

        // The log output exists only when something was logged; an empty log adds no key, so no
        // stray variable appears. For example, lines "a" and "b" become the single value "a\nb".
        if (result.Log.Count > 0) {
            outputs[LogOutputKey] = SequenceValue.FromString(string.Join('\n', result.Log));
        }

        // Every successful run leaves through the one port "Out", and the variable writes are
        // passed on unchanged.
        return new SequenceActionResult(outputs, "Out", result.VariableWrites);
    }

    /// <summary>
    /// What the script's config declares as its outputs, name to value type.
    /// </summary>
    private Dictionary<string, string> DeclaredOutputs(Config? config)
    {
        var declared = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in config?.DeclaredOutputs ?? []) {
            var name = entry.Name?.Trim();
            // An entry with a blank name or an unknown type is skipped without a word here;
            // CheckDeclarations is the place that reports those.
            if (string.IsNullOrEmpty(name) || !_types.IsKnownType(entry.Type)) {
                continue;
            }

            // First declaration of a name wins.
            declared.TryAdd(name, entry.Type);
        }

        return declared;
    }

    /// <summary>The declared timeout in seconds, defaulted and clamped.</summary>
    private static int TimeoutSeconds(Config? config) =>
        Math.Clamp(config?.TimeoutSeconds ?? DefaultTimeoutSeconds, MinTimeoutSeconds, MaxTimeoutSeconds);

    /// <summary>
    /// Which runner a config's <c>language</c> picks, or <see langword="null"/> when it names one
    /// this build does not know. Blank is JavaScript: a script saved before there was a language to
    /// choose is still the script it always was.
    ///
    /// Matched case-insensitively, so a hand-written config that wrote <c>"Python"</c> still runs
    /// rather than being refused over a capital letter.
    /// </summary>
    private static string? ResolveLanguage(Config? config)
    {
        // Leading and trailing whitespace is trimmed first, so " python " still picks Python.
        var name = config?.Language?.Trim();
        if (string.IsNullOrEmpty(name)) {
            return JavaScript;
        }

        if (string.Equals(name, JavaScript, StringComparison.OrdinalIgnoreCase)) {
            return JavaScript;
        }

        // Any other non-blank name gives null, and callers treat null as an unknown language.
        return string.Equals(name, Python, StringComparison.OrdinalIgnoreCase) ? Python : null;
    }

    /// <summary>
    /// Adds an error for each declaration that has no name, repeats an earlier name, or names a
    /// value type the registry does not know.
    /// </summary>
    private void CheckDeclarations(IReadOnlyList<Declaration>? declarations, string noun, List<ActionValidationIssue> errors)
    {
        // Names are trimmed before this check and compared case-sensitively, so " x" repeats "x"
        // but "X" does not.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in declarations ?? []) {
            var name = entry.Name?.Trim();
            if (string.IsNullOrEmpty(name)) {
                errors.Add(new ActionValidationIssue(
                    "unnamed-declaration",
                    "One of this script's " + noun + "s has no name. Give it one, or remove the row."));
            } else if (!seen.Add(name)) {
                errors.Add(new ActionValidationIssue(
                    "duplicate-declaration",
                    $"This script declares more than one {noun} called '{name}'. Names must be unique."));
            } else if (!_types.IsKnownType(entry.Type)) {
                errors.Add(new ActionValidationIssue(
                    "unknown-type",
                    $"The script {noun} '{name}' is declared as '{entry.Type}', which is not a value " +
                    $"type this version of IxvoRia knows. Choose one of: {string.Join(", ", _knownTypes)}."));
            }
        }
    }

    /// <summary>Reads the config, or <see langword="null"/> when it is blank or not valid JSON.</summary>
    private static Config? ReadConfig(string configJson)
    {
        // A blank config comes back as null rather than throwing, so callers read every field
        // through null-propagation.
        if (string.IsNullOrWhiteSpace(configJson)) {
            return null;
        }

        try {
            // Only JsonException is caught; any other exception thrown while reading is left to
            // propagate.
            return JsonSerializer.Deserialize<Config>(configJson, SequenceValueTypeRegistry.JsonOptions);
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>
    /// One declared input or output: a variable name and the value type the script declares it as.
    /// </summary>
    /// <param name="Name">The variable name the script reads or writes.</param>
    /// <param name="Type">A value type the registry knows.</param>
    /// <param name="Description">What the value means, shown in the node's inspector.</param>
    public sealed record Declaration(string Name, string Type, string? Description);

    /// <summary>
    /// The node's config as the script action reads it.
    /// </summary>
    /// <param name="Language">
    /// Which language the script is written in: <see cref="JavaScript"/> or <see cref="Python"/>.
    /// Optional, and blank means JavaScript, because a script saved before this field existed has
    /// no language to read and must keep meaning exactly what it always meant.
    ///
    /// Every other field a Script item carries reads the same in both languages; only this field
    /// decides which interpreter runs the <see cref="Source"/>. It is an <c>outputSafe:false</c>
    /// setting.
    /// </param>
    /// <param name="Source">The script. Read <c>inputs.name</c>, write <c>outputs.name</c> in JavaScript, <c>inputs['name']</c>/<c>outputs['name']</c> in Python, <c>log(...)</c> to record a line.</param>
    /// <param name="DeclaredInputs">The variables this script reads from.</param>
    /// <param name="DeclaredOutputs">The variables this script writes.</param>
    /// <param name="TimeoutSeconds">Seconds the script may run before it is stopped. Optional; defaults to <see cref="DefaultTimeoutSeconds"/>.</param>
    /// <param name="Idempotent">
    /// <c>true</c> when running this script a second time is harmless, so a restart that
    /// interrupted it may simply run it again. <c>false</c> (the default) leaves it on the
    /// sequence's fail policy, with the restart failing rather than guessing, which is the right
    /// call for a script that moves a mount or opens a shutter.
    /// </param>
    public sealed record Config(
        string? Language,
        string? Source,
        IReadOnlyList<Declaration>? DeclaredInputs,
        IReadOnlyList<Declaration>? DeclaredOutputs,
        int? TimeoutSeconds,
        bool? Idempotent);

    /// <summary>
    /// What either language reports after running, in the one shape <see cref="ExecuteAsync"/> reads.
    /// Each runner's own result (<see cref="JsScriptResult"/> and <see cref="PythonScriptResult"/>)
    /// is copied once into this shape by <see cref="Normalize(JsScriptResult)"/> or
    /// <see cref="Normalize(PythonScriptResult)"/>.
    /// </summary>
    private sealed record Outcome(
        IReadOnlyDictionary<string, JsonElement> Outputs,
        IReadOnlyList<string> Missing,
        IReadOnlyList<string> Undeclared,
        IReadOnlyList<string> Log,
        bool Succeeded,
        bool Canceled,
        string Failure,
        string? ErrorMessage,
        IReadOnlyDictionary<string, JsonElement> VariableWrites);

    /// <summary>
    /// The failure enum is turned into its name here so that Describe can log it without knowing
    /// which runner produced it.
    /// </summary>
    private static Outcome Normalize(JsScriptResult result) => new(
        result.Outputs,
        result.Missing,
        result.Undeclared,
        result.Log,
        result.Succeeded,
        result.Failure == JsScriptFailure.Canceled,
        result.Failure.ToString(),
        result.ErrorMessage,
        result.VariableWrites);

    private static Outcome Normalize(PythonScriptResult result) => new(
        result.Outputs,
        result.Missing,
        result.Undeclared,
        result.Log,
        result.Succeeded,
        result.Failure == PythonScriptFailure.Canceled,
        result.Failure.ToString(),
        result.ErrorMessage,
        result.VariableWrites);

    private static string Describe(Outcome result, SequenceActionContext ctx)
    {
        // A runner that failed without a message still yields readable text.
        var message = result.ErrorMessage ?? "The script failed.";

        // Log as well as throwing: the message travels into the sequence's own error, which not
        // every operator will see, while the server log is where an SRE looks for it.
        ctx.Log.LogWarning(
            "Sequence script {ItemId} failed ({Failure}): {Message}",
            ctx.ItemId,
            result.Failure,
            message);

        var tail = LogTail(result);
        // The log tail is appended directly after the message, which is why LogTail starts with a
        // space.
        return string.IsNullOrWhiteSpace(tail) ? message : message + tail;
    }

    /// <summary>
    /// The last few things the script logged, appended to a failure so the operator can see how
    /// far it got. Capped rather than dumping the whole log into a sequence error.
    /// </summary>
    private static string LogTail(Outcome result)
    {
        if (result.Log.Count == 0) {
            return string.Empty;
        }

        // This keeps at most the last three lines. With five lines, Skip(2) keeps lines 3 to 5;
        // with two lines, Math.Max stops the skip count from going negative and both are kept.
        var tail = result.Log.Skip(Math.Max(0, result.Log.Count - 3));
        return " Last log: " + string.Join(" | ", tail);
    }
}
