using System.Globalization;
using System.Text.Json;
using IxvoRia.Api.Services.Sequencing.Debugging;
using Jint;
using Jint.Native;
using Jint.Runtime;

namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>
/// Runs a sequence <c>Script</c> item's JavaScript under sandbox limits and collects its outputs.
///
/// A legacy script receives:
///   <c>inputs</c>  — frozen; the values of its connected input ports, by port name.
///   <c>outputs</c> — a plain object; whatever it assigns to a DECLARED port name
///                    becomes that port's value.
/// and a function <c>log(value)</c> whose messages surface as the item's message.
///
/// A script run with sequence variables instead reads <c>SequenceInput</c> (read-only) and
/// writes <c>SequenceOutput</c> and <c>Locals</c>; touching <c>inputs</c> or <c>outputs</c>
/// then throws an error that names the replacement.
///
/// The engine is given no host types. Execution time (unless a debugger is attached),
/// statement count, memory and recursion depth are limited, and cancellation is observed.
///
/// Every <see cref="Run"/> constructs its OWN <see cref="Engine"/> and mutates nothing on
/// this class, so one instance serves any number of concurrent runs. <see cref="Run"/>
/// executes synchronously.
/// </summary>
public sealed class JsScriptRunner
{
    /// <summary>The read-only global carrying input-port values keyed by port name.</summary>
    public const string InputsGlobal = "inputs";

    /// <summary>The global object the script writes its output-port values onto.</summary>
    public const string OutputsGlobal = "outputs";

    /// <summary>The global logging function.</summary>
    public const string LogFunction = "log";

    /// <summary>
    /// The read-only global through which a script reads the sequence's input variables by name,
    /// e.g. <c>SequenceInput.exposure</c>.
    /// </summary>
    public const string SequenceInputGlobal = "SequenceInput";

    /// <summary>
    /// The global object a script writes sequence output variables onto.
    /// </summary>
    public const string SequenceOutputGlobal = "SequenceOutput";

    /// <summary>
    /// The global object holding the sequence's local variables.
    /// </summary>
    public const string LocalsGlobal = "Locals";

    /// <summary>Every global name the sandbox may install.</summary>
    public static readonly IReadOnlySet<string> SandboxGlobals =
        new HashSet<string>(StringComparer.Ordinal) { InputsGlobal, OutputsGlobal, LogFunction, SequenceInputGlobal, SequenceOutputGlobal, LocalsGlobal };

    /// <summary>The cap on retained log lines.</summary>
    public const int MaxLogLines = 200;

    /// <summary>The cap on the UTF-8 size of retained log lines.</summary>
    public const int MaxLogBytes = 16_384;

    /// <summary>Messages past this many chars are cut — one <c>log(bigString)</c> can otherwise eat the budget in a single call.</summary>
    public const int MaxLogLineChars = 1_000;

    /// <summary>How many container levels deep an output value may nest.</summary>
    public const int MaxOutputDepth = 16;

    private static readonly IReadOnlyDictionary<string, JsonElement> NoOutputs =
        new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    /// <summary>
    /// Executes <paramref name="source"/> against <paramref name="inputs"/>.
    ///
    /// Terminal states are distinguished by the result's <see cref="JsScriptFailure"/> so the
    /// caller can word each one for the user:
    /// <list type="bullet">
    /// <item><see cref="JsScriptFailure.Syntax"/> — the source was empty or did not parse; nothing ran.</item>
    /// <item><see cref="JsScriptFailure.Threw"/> — the inputs could not be prepared or the script threw.</item>
    /// <item><see cref="JsScriptFailure.Timeout"/>, <see cref="JsScriptFailure.StatementLimit"/>,
    /// <see cref="JsScriptFailure.MemoryLimit"/>, <see cref="JsScriptFailure.RecursionLimit"/>,
    /// <see cref="JsScriptFailure.Canceled"/> — a sandbox limit tripped or the run was cancelled.</item>
    /// <item><see cref="JsScriptFailure.UnconvertibleOutput"/> — an output could not be read back or converted.</item>
    /// </list>
    /// </summary>
    /// <param name="source">The script as authored.</param>
    /// <param name="inputs">Input-port values, keyed by port name. Frozen for the run.</param>
    /// <param name="declaredOutputs">Only assignments to these names are collected as outputs;
    /// other names the script sets on <c>outputs</c> are reported as undeclared.</param>
    /// <param name="limits">Caller-supplied hard ceilings for the execution.</param>
    /// <param name="ct">Cooperative cancellation.</param>
    /// <param name="debug">
    /// The breakpoint bridge for this run, or <see langword="null"/> for the ordinary
    /// path. When it requests breakpoints the run has no time limit, because a paused
    /// script must not time out — see <see cref="JsDebugAdapter"/>.
    /// </param>
    /// <param name="itemId">This item's identity, so a pause can say which item it is.</param>
    /// <param name="variables">
    /// The sequence's variables by name — <c>SequenceInput</c> (read-only),
    /// <c>SequenceOutput</c>, and <c>Locals</c>. Absent for a legacy script, which keeps
    /// its <c>inputs</c>/<c>outputs</c> globals.
    /// </param>
    public JsScriptResult Run(
        string source,
        IReadOnlyDictionary<string, JsonElement> inputs,
        IReadOnlyList<string> declaredOutputs,
        JsSandboxLimits limits,
        CancellationToken ct = default,
        SequenceDebugBridge? debug = null,
        Guid itemId = default,
        SequenceVariableView? variables = null)
    {
        // Null source is handled below as an empty script, but the inputs, declared outputs and
        // limits must be present for any run.
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(declaredOutputs);
        ArgumentNullException.ThrowIfNull(limits);

        // The buffer exists before the first early return so every result, including a syntax
        // failure, carries the same log list shape.
        var log = new LogBuffer();

        // Whitespace-only source counts as empty and is reported as a syntax failure before any
        // parsing or engine work.
        if (string.IsNullOrWhiteSpace(source))
        {
            return Failed(log, JsScriptFailure.Syntax, "This Script item has no code in it, so there is nothing to run.");
        }

        string? parseMessage = null;
        Jint.Prepared<Acornima.Ast.Script> program = default;
        try
        {
            // Parsing happens once, before the engine exists, so a syntax error costs no sandbox
            // setup and the prepared program can be handed to the debugger before it runs.
            program = Engine.PrepareScript(source);
        }
        catch (Jint.ScriptPreparationException ex)
        {
            // The preparation exception wraps the parser's error; its inner message is the one
            // that names the position and problem.
            parseMessage = ex.InnerException?.Message ?? ex.Message;
        }
        catch (Acornima.ParseErrorException ex)
        {
            parseMessage = ex.Message;
        }

        if (parseMessage is not null)
        {
            return Failed(log, JsScriptFailure.Syntax, $"The script could not be understood: {parseMessage}");
        }

        // Only attach a debugger to a run with something to stop at. A run with no breakpoints
        // keeps the wall clock and makes no bridge calls at all.
        var stepping = debug is not null && debug.RequestedLines is { Count: > 0 };
        // The adapter shares the run's token so a paused script still sees cancellation.
        var debugAdapter = stepping ? new JsDebugAdapter(debug!, itemId, ct) : null;

        Engine engine;
        try
        {
            // Input conversion happens inside BuildEngine, so a malformed input surfaces here
            // rather than during Execute.
            engine = BuildEngine(inputs, log, limits, ct, debugAdapter, variables);
            // Before Execute: a breakpoint on line 9 must be armed when line 9 executes.
            debugAdapter?.AttachAsync(engine, program).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Bringing the engine up means converting the input values. Any failure here must
            // still resolve to a terminal result rather than bubbling into the caller.
            return Failed(log, JsScriptFailure.Threw, $"The script's inputs could not be prepared: {ex.Message}");
        }

        try
        {
            // Execute runs on the calling thread; with breakpoints it can block here for as long
            // as the user leaves the script paused.
            engine.Execute(program);
        }
        catch (Jint.Runtime.JavaScriptException ex)
        {
            return Failed(log, JsScriptFailure.Threw, $"The script failed: {ex.Message}");
        }
        catch (Jint.Runtime.StatementsCountOverflowException)
        {
            // Formatted invariantly so the limit reads the same on every host, e.g. 1000000
            // becomes "1,000,000".
            var limit = limits.MaxStatements.ToString("N0", CultureInfo.InvariantCulture);
            return Failed(
                log,
                JsScriptFailure.StatementLimit,
                $"The script ran more than {limit} statements and was stopped. It is probably looping without an exit.");
        }
        catch (Jint.Runtime.MemoryLimitExceededException)
        {
            // Integer division rounds down, so a 1.5 MB limit is reported as 1 MB.
            return Failed(log, JsScriptFailure.MemoryLimit, $"The script used more than {limits.MemoryLimitBytes / (1024 * 1024)} MB of memory and was stopped.");
        }
        catch (Jint.Runtime.RecursionDepthOverflowException)
        {
            return Failed(
                log,
                JsScriptFailure.RecursionLimit,
                $"The script called itself more than {limits.RecursionLimit} levels deep and was stopped. "
                + "A recursive function is probably missing its base case.");
        }
        catch (Jint.Runtime.ExecutionCanceledException)
        {
            return Failed(log, JsScriptFailure.Canceled, "The script was stopped because the run was cancelled.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation can arrive either as Jint's own exception or as the token's, depending
            // on where the check fired; both map to the same result.
            return Failed(log, JsScriptFailure.Canceled, "The script was stopped because the run was cancelled.");
        }
        catch (TimeoutException)
        {
            // Jint reports the TimeSpan limit as a TimeoutException, distinct from cancellation.
            return Failed(log, JsScriptFailure.Timeout, $"The script ran for longer than {Describe(limits.Timeout)} and was stopped.");
        }
        catch (Exception ex)
        {
            // Anything not matched above, including host-side errors from the log function or
            // debugger, becomes an ordinary script failure instead of escaping the run.
            return Failed(log, JsScriptFailure.Threw, $"The script failed: {ex.Message}");
        }

        // With variables, `outputs` is a throwing proxy; Collect reads it through the engine, not
        // script code, so the proxy's traps are not hit by GetValue.
        var result = Collect(engine, declaredOutputs, log);
        if (variables is null)
        {
            // A legacy script writes no variables, so there are none to report.
            return result;
        }

        // Variable writes are only gathered after a clean run; every failure path above returns
        // before this point.
        return result with { VariableWrites = CollectVariableWrites(engine, variables) };
    }

    // ---------------------------------------------------------------- engine construction

    private static Engine BuildEngine(
        IReadOnlyDictionary<string, JsonElement> inputs,
        LogBuffer log,
        JsSandboxLimits limits,
        CancellationToken ct,
        JsDebugAdapter? debug = null,
        SequenceVariableView? variables = null)
    {
        var engine = new Engine(options =>
        {
            // A paused script holds this thread until the user steps on, so with a debugger
            // attached the wall clock would kill a script for being paused. Statement count and
            // memory still bound a runaway loop.
            if (debug is null)
            {
                // Without a debugger the wall-clock limit applies; with one, only statements,
                // memory, recursion and cancellation bound the run.
                options.TimeoutInterval(limits.Timeout);
            }

            options.MaxStatements(limits.MaxStatements);
            options.LimitMemory(limits.MemoryLimitBytes);
            options.LimitRecursion(limits.RecursionLimit);
            options.CancellationToken(ct);
            // The debugger configures the same options object last, so its settings are applied
            // alongside the limits above.
            debug?.Configure(options);
        });

        // LEGACY: a script run without variables keeps its ports exactly as they were.
        if (variables is null)
        {
            var inputsObject = new JsObject(engine);
            foreach (var (port, element) in inputs)
            {
                // Each port value is converted to a fresh JS value, so script mutations never
                // reach the caller's JsonElement.
                inputsObject.Set(port, ToJsValue(engine, element));
            }

            engine.SetValue(InputsGlobal, inputsObject);
            engine.SetValue(OutputsGlobal, new JsObject(engine));
        }
        else
        {
            // Any use of `inputs` or `outputs` throws an error naming the variable global
            // that replaced it.
            InstallRetiredGlobal(engine, InputsGlobal, SequenceInputGlobal);
            // Both retired names are replaced so a script written for ports fails loudly instead
            // of silently writing to an object nobody reads.
            InstallRetiredGlobal(engine, OutputsGlobal, SequenceOutputGlobal);
        }

        if (variables is not null)
        {
            // Only SequenceInput is wrapped; SequenceOutput and Locals stay plain objects so their
            // writes can be read back afterwards.
            engine.SetValue(SequenceInputGlobal, ReadOnly(engine, Populate(engine, variables.Inputs)));
            engine.SetValue(SequenceOutputGlobal, Populate(engine, variables.Outputs));
            engine.SetValue(LocalsGlobal, Populate(engine, variables.Locals));
        }

        // The value is converted with JS ToString semantics, so objects log as "[object Object]"
        // rather than as JSON.
        engine.SetValue(LogFunction, new Action<JsValue>(value => log.Add(TypeConverter.ToString(value))));

        if (variables is null)
        {
            // A shallow freeze: the script cannot reassign or add port keys. Nested objects
            // are deliberately left as they are.
            engine.Evaluate("Object.freeze(inputs);");
        }

        return engine;
    }

    // ---------------------------------------------------------------- sequence variables

    private static JsObject Populate(Engine engine, IReadOnlyList<SequenceVariableEntry> entries)
    {
        // A fresh object per call means the three variable globals never share state.
        var globalObject = new JsObject(engine);
        foreach (var entry in entries)
        {
            // A variable without a value yet reads as undefined.
            globalObject.Set(
                entry.Name,
                entry.Value.ValueKind is System.Text.Json.JsonValueKind.Undefined
                    ? JsValue.Undefined
                    : ToJsValue(engine, entry.Value));
        }

        return globalObject;
    }

    private static void InstallRetiredGlobal(Engine engine, string retired, string replacement)
    {
        // The names are passed through temporary globals rather than spliced into the source text,
        // so no name is ever parsed as code.
        engine.SetValue("__retiredName", retired);
        engine.SetValue("__replacementName", replacement);
        // Trapping get, set, has and apply makes reading, writing, `in` checks and calls all
        // throw; apply never fires because the proxy target is not a function.
        engine.SetValue(retired, engine.Evaluate("""
            (function (retired, replacement) {
              var complain = function () {
                throw new ReferenceError(
                  "'" + retired + "' was replaced by '" + replacement + "'. A script now reads " +
                  "and writes the sequence's variables directly by name — for example " +
                  replacement + ".myVariable — with no ports to declare and nothing to wire.");
              };
              return new Proxy({}, { get: complain, set: complain, has: complain, apply: complain });
            })(__retiredName, __replacementName)
            """));
        // The helper globals are removed so the script cannot see or depend on them.
        engine.Global.RemoveOwnProperty("__retiredName");
        engine.Global.RemoveOwnProperty("__replacementName");
    }

    private static JsValue ReadOnly(Engine engine, JsObject target)
    {
        // Same temporary-global handoff as the retired globals, removed again right after.
        engine.SetValue("__readOnlyTarget", target);
        var proxy = engine.Evaluate(
            """
            (function (target) {
              return new Proxy(target, {
                set: function (_object, key) {
                  throw new TypeError(
                    "SequenceInput is read-only — it holds the values this run was started " +
                    "with. Write a local or an output instead (tried to set '" + String(key) + "').");
                },
                deleteProperty: function (_object, key) {
                  throw new TypeError(
                    "SequenceInput is read-only (tried to delete '" + String(key) + "').");
                }
              });
            })(__readOnlyTarget)
            """);
        // Reads still pass through to the target; only set and delete are trapped.
        engine.Global.RemoveOwnProperty("__readOnlyTarget");
        return proxy;
    }

    /// <summary>
    /// Reads back the values a script wrote to <c>SequenceOutput</c> and <c>Locals</c>.
    ///
    /// A name the run did not seed is reported whenever it holds a value; one that cannot be
    /// converted is reported as an empty element. A seeded name is reported only if it had no
    /// value before or its converted value differs from the seed, so a script that only
    /// reads a variable does not write it back. A seeded value that cannot be converted is
    /// skipped.
    /// </summary>
    private static Dictionary<string, JsonElement> CollectVariableWrites(Engine engine, SequenceVariableView variables)
    {
        var writes = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // SequenceInput is not collected: it is read-only and never written back.
        foreach (var (global, entries) in new[]
        {
            (SequenceOutputGlobal, variables.Outputs),
            (LocalsGlobal, variables.Locals),
        })
        {
            // GetValue returns whatever the script left bound to the global name, not necessarily
            // the object seeded at start.
            if (engine.GetValue(global) is not Jint.Native.Object.ObjectInstance globalObject)
            {
                // The script replaced the global with something that is not an object.
                continue;
            }

            var seeded = entries.Select(entry => entry.Name).ToHashSet(StringComparer.Ordinal);
            // Symbol keys are enumerated too; their ToString text becomes the written name.
            foreach (var key in globalObject.GetOwnPropertyKeys(Types.String | Types.Symbol))
            {
                var name = key.ToString();
                // Seeded names are compared against their seeds in the second loop below.
                if (seeded.Contains(name))
                {
                    continue;
                }

                try
                {
                    var value = globalObject.Get(name);
                    // An unseeded name set to undefined is treated as never written.
                    if (value.IsUndefined())
                    {
                        continue;
                    }

                    writes[name] = ToJson(value, depth: 0);
                }
                catch (Exception)
                {
                    // A default JsonElement has ValueKind Undefined, marking a name that was
                    // written but could not be stored.
                    writes[name] = default;
                }
            }

            foreach (var entry in entries)
            {
                JsonElement converted;
                try
                {
                    var value = globalObject.Get(entry.Name);
                    if (value.IsUndefined())
                    {
                        continue;
                    }

                    converted = ToJson(value, depth: 0);
                }
                catch (Exception)
                {
                    // A seeded variable whose new value cannot be converted keeps its previous
                    // value, since nothing is reported for it.
                    continue;
                }

                // A name whose seed was Undefined is reported on any defined value, even one that
                // looks equal.
                if (entry.Value.ValueKind is JsonValueKind.Undefined ||
                    !JsonElement.DeepEquals(entry.Value, converted))
                {
                    writes[entry.Name] = converted;
                }
            }
        }

        return writes;
    }

    // ---------------------------------------------------------------- output collection

    private static JsScriptResult Collect(
        Engine engine,
        IReadOnlyList<string> declaredOutputs,
        LogBuffer log)
    {
        var value = engine.GetValue(OutputsGlobal);

        // Reached only for a legacy run or when the script reassigned `outputs` to a primitive.
        if (value is not Jint.Native.Object.ObjectInstance outputsObject)
        {
            // A primitive assigned to `outputs` has nothing to enumerate. Saying so beats
            // returning an empty set the caller cannot tell apart from a script that
            // deliberately set nothing.
            return Failed(
                log,
                JsScriptFailure.UnconvertibleOutput,
                "The script replaced 'outputs' with something that is not an object, so nothing could be read back from it.");
        }

        var collected = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var unassigned = new List<string>();
        foreach (var port in declaredOutputs)
        {
            try
            {
                var portValue = outputsObject.Get(port);
                // A declared port that is missing or explicitly set to undefined counts as
                // unassigned; null is a value.
                if (portValue.IsUndefined())
                {
                    unassigned.Add(port);
                    continue;
                }

                collected[port] = ToJson(portValue, depth: 0);
            }
            catch (Exception ex)
            {
                // The first port that cannot be converted fails the whole run, discarding ports
                // already collected.
                return Failed(log, JsScriptFailure.UnconvertibleOutput, $"The script's '{port}' output cannot be stored: {ex.Message}");
            }
        }

        var declared = new HashSet<string>(declaredOutputs, StringComparer.Ordinal);
        // Undeclared names are reported but never collected, so an extra key costs nothing but a
        // warning.
        var undeclared = outputsObject.GetOwnProperties()
            .Select(p => p.Key.ToString())
            .Where(key => !declared.Contains(key))
            .ToList();

        // A successful result still returns the log, so messages from a run with unassigned ports
        // are not lost.
        return new JsScriptResult(collected, unassigned, undeclared, log.Lines, JsScriptFailure.None);
    }

    // ---------------------------------------------------------------- value conversion

    /// <summary>
    /// JSON → JS. Objects and arrays are built recursively, element by element.
    /// </summary>
    private static JsValue ToJsValue(Engine engine, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var result = new JsObject(engine);
                foreach (var property in element.EnumerateObject())
                {
                    result.Set(property.Name, ToJsValue(engine, property.Value));
                }

                return result;
            }

            case JsonValueKind.Array:
                // Arrays are materialized in full before the JsArray is built; there is no nesting
                // limit on inputs.
                return new Jint.Native.JsArray(engine, element.EnumerateArray().Select(item => ToJsValue(engine, item)).ToArray());
            case JsonValueKind.String:
                return JsString.Create(element.GetString());
            case JsonValueKind.Number:
                // Every JSON number becomes a double, so integers beyond 2^53 lose precision on
                // the way in.
                return JsNumber.Create(element.GetDouble());
            case JsonValueKind.True:
                return JsBoolean.True;
            case JsonValueKind.False:
                return JsBoolean.False;
            default:
                // Null and any other kind, including Undefined, become JS null.
                return JsValue.Null;
        }
    }

    private static JsonElement ToJson(JsValue value, int depth)
    {
        // Depth also stands in for cycle detection: a self-referencing object reaches depth 17 and
        // fails here.
        if (depth > MaxOutputDepth)
        {
            throw new InvalidOperationException($"it nests more than {MaxOutputDepth} levels deep, or refers back to itself.");
        }

        if (value.IsNull() || value.IsUndefined())
        {
            // Undefined inside an array or object is stored as null, since JSON has no undefined.
            return Element<object?>(null);
        }

        if (value.IsBoolean())
        {
            return Element(value.AsBoolean());
        }

        if (value.IsString())
        {
            return Element(value.AsString());
        }

        if (value.IsNumber())
        {
            var number = value.AsNumber();
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                throw new InvalidOperationException($"its value is {(double.IsNaN(number) ? "NaN" : "Infinity")}, which is not a number JSON can hold.");
            }

            // Keep whole numbers whole so an exposure of 60 serializes as 60, not 60.0 —
            // but only up to 2^53, where a double still holds every integer exactly.
            // Larger values are kept as the double they are.
            if (number == Math.Floor(number) && Math.Abs(number) <= 9007199254740992d)
            {
                // 60.0 becomes the long 60; 2^53 itself (9007199254740992) is still whole, 2^53 +
                // 2 stays a double.
                return Element((long)number);
            }

            return Element(number);
        }

        if (value.IsDate())
        {
            // Stored as round-trip ISO-8601 text.
            return Element(value.AsDate().ToDateTime().ToString("O", CultureInfo.InvariantCulture));
        }

        if (value.IsArray())
        {
            var array = value.AsArray();
            var items = new List<JsonElement>();
            // A script sets an array's length at no cost, so the copy is held to the run's memory
            // limit as the script itself was.
            var memory = array.Engine.Constraints.Find<Jint.Constraints.MemoryLimitConstraint>();
            // Holes in a sparse array read as undefined and are stored as null.
            for (uint index = 0; index < array.Length; index++)
            {
                memory?.Check();
                items.Add(ToJson(array[index], depth + 1));
            }

            return Element(items);
        }

        if (value.IsObject())
        {
            var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in value.AsObject().GetOwnProperties())
            {
                // Non-enumerable properties are skipped, matching what JSON.stringify would leave
                // out.
                if (!property.Value.Enumerable)
                {
                    continue;
                }

                result[property.Key.ToString()] = ToJson(value.AsObject().Get(property.Key), depth + 1);
            }

            return Element(result);
        }

        // Functions and symbols reach here because the object check above does not catch them
        // first only when they are not objects; either way they have no JSON form.
        throw new InvalidOperationException("a function or symbol cannot be stored as a value.");
    }

    /// <summary>
    /// Serializes a value with <see cref="SequenceValueTypeRegistry.JsonOptions"/>, the options
    /// sequence values are read and written with.
    /// </summary>
    private static JsonElement Element<T>(T value) => JsonSerializer.SerializeToElement(value, SequenceValueTypeRegistry.JsonOptions);

    // ---------------------------------------------------------------- terminal results

    private static JsScriptResult Failed(LogBuffer log, JsScriptFailure failure, string message) =>
        new(NoOutputs, Array.Empty<string>(), Array.Empty<string>(), log.Lines, failure, message);

    /// <summary>Describes a time limit in the units a user would configure it in.</summary>
    private static string Describe(TimeSpan timeout) =>
        timeout.TotalSeconds >= 1
            ? $"{timeout.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)} seconds"
            : $"{timeout.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)} ms";

    /// <summary>Accumulates <c>log()</c> messages under a count and a byte budget.</summary>
    private sealed class LogBuffer
    {
        private readonly List<string> _lines = new();
        private int _bytes;
        private bool _truncated;

        public IReadOnlyList<string> Lines => _lines;

        public void Add(string line)
        {
            // After truncation every later message is dropped, so the marker is always the last
            // line.
            if (_truncated)
            {
                return;
            }

            // A null message is kept as an empty line.
            line ??= string.Empty;
            if (line.Length > MaxLogLineChars)
            {
                // The cut adds one ellipsis char, so a trimmed line is 1,001 chars before its byte
                // cost is counted.
                line = line[..MaxLogLineChars] + "…";
            }

            var bytes = System.Text.Encoding.UTF8.GetByteCount(line);
            // The line that would overflow is itself dropped and replaced by the marker, which is
            // not counted against either budget.
            if (_lines.Count >= MaxLogLines || _bytes + bytes > MaxLogBytes)
            {
                _truncated = true;
                _lines.Add($"… log truncated after {_lines.Count} lines.");
                return;
            }

            _lines.Add(line);
            _bytes += bytes;
        }
    }
}
