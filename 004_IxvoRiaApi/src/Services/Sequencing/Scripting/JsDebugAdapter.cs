using IxvoRia.Api.Services.Sequencing.Debugging;
using Jint;
using Jint.Native;
using Jint.Native.Array;
using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Runtime.Debugger;

namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>
/// Wires a Jint runtime to the sequencing debugger: statement breakpoints, stepping,
/// and a serialized view of the pause. One per script execution, created on the debug path only.
/// </summary>
/// <remarks>
/// Requested lines are snapped to valid statement lines before they are set, and the effective
/// lines are reported back rather than left to the engine.
/// </remarks>
internal sealed partial class JsDebugAdapter
{
    private readonly SequenceDebugBridge _bridge;
    private readonly Guid _itemId;
    private readonly CancellationToken _ct;

    /// <summary>What the user asked for, by original line number, so a later edit can re-snap.</summary>
    private readonly List<int> _requested;

    private Engine? _engine;
    private IReadOnlyList<int> _validLines = [];

    public JsDebugAdapter(SequenceDebugBridge bridge, Guid itemId, CancellationToken ct)
    {
        _bridge = bridge;
        _itemId = itemId;
        _ct = ct;
        // Copied at construction, so later changes to the bridge's list do not alter what this run
        // snaps.
        _requested = [.. _bridge.RequestedLines];
    }

    public void Configure(Options options)
    {
        options.DebugMode();
        // No initial stepping, so a run pauses only at a breakpoint or a debugger statement.
        options.Debugger.InitialStepMode = StepMode.None;
        options.Debugger.StatementHandling = DebuggerStatementHandling.Script;
    }

    public async Task AttachAsync(Engine engine, Prepared<Acornima.Ast.Script> prepared)
    {
        _engine = engine;
        _validLines = ValidLines(prepared);

        // Each requested line moves to the first statement line at or after it, and duplicates
        // collapse. With statements on 3 and 7, requests 1, 5 and 9 become 3 and 7; the 9 is
        // dropped.
        var effective = Snap(_requested, _validLines);
        ApplyBreakPoints(engine, effective);
        // The client is told the snapped lines, so a marker on a blank line is drawn where the
        // pause will really happen.
        await _bridge.ReportEffectiveLinesAsync(_itemId, effective, _ct);

        // Break and step share one handler, so a pause looks the same however it was reached.
        engine.Debugger.Break += OnPause;
        engine.Debugger.Step += OnPause;
    }

    /// <summary>
    /// Unsubscribes the same handler AttachAsync added, so a reused engine stops raising pauses
    /// into this adapter.
    /// </summary>
    public void Detach(Engine engine)
    {
        engine.Debugger.Break -= OnPause;
        engine.Debugger.Step -= OnPause;
    }

    /// <summary>
    /// Statement-level lines, computed from the parsed program.
    /// </summary>
    private static IReadOnlyList<int> ValidLines(Prepared<Acornima.Ast.Script> prepared)
    {
        var lines = new SortedSet<int>();
        Walk(prepared.Program, lines);
        return [.. lines];
    }

    private static void Walk(Acornima.Ast.Node node, SortedSet<int> lines)
    {
        // Only the start line of a statement counts; a statement spanning lines can be stopped on
        // only at its first line.
        if (node is Acornima.Ast.Statement)
        {
            lines.Add(node.Location.Start.Line);
        }

        foreach (var child in node.ChildNodes)
        {
            if (child != null)
            {
                Walk(child, lines);
            }
        }
    }

    /// <summary>
    /// Moves each requested line down to the next line that is actually a statement, so a
    /// breakpoint on a comment or a blank line is honoured rather than silently ignored. Anything
    /// requested below the last statement is dropped.
    /// </summary>
    private static IReadOnlyList<int> Snap(IEnumerable<int> requested, IReadOnlyList<int> valid)
    {
        // A script with no statements takes no breakpoints at all.
        if (valid.Count == 0)
        {
            return [];
        }

        var snapped = new SortedSet<int>();
        foreach (var line in requested)
        {
            // The valid lines are in ascending order, so the first match is the nearest statement
            // at or below the request.
            foreach (var candidate in valid)
            {
                if (candidate >= line)
                {
                    snapped.Add(candidate);
                    break;
                }
            }
        }

        return [.. snapped];
    }

    private static void ApplyBreakPoints(Engine engine, IReadOnlyList<int> lines)
    {
        // Cleared first so the set matches exactly the snapped lines, with no leftovers from
        // earlier requests.
        engine.Debugger.BreakPoints.Clear();
        foreach (var line in lines)
        {
            // Column 0 = whole line. No condition.
            engine.Debugger.BreakPoints.Set(new BreakPoint(line, 0, null));
        }

        // Turned off when no line is set, so an empty request list adds no breakpoint checks.
        engine.Debugger.BreakPoints.Active = lines.Count > 0;
    }

    private DebugEvaluation Evaluate(string id, string expression, DebugInformation? info)
    {
        // A blank expression is answered with a message and never reaches the engine.
        if (string.IsNullOrWhiteSpace(expression))
        {
            return new DebugEvaluation(id, null, "There is nothing to evaluate.");
        }

        try
        {
            // Evaluate against the engine the script is paused inside of — that is what makes
            // locals visible.
            var value = _engine!.Debugger.Evaluate(expression, new Jint.ScriptParsingOptions());
            return new DebugEvaluation(id, Render(value, 0), null);
        }
        catch (Exception ex)
        {
            // An expression error is the user's, not the sequence's — return it, do not fault.
            return new DebugEvaluation(id, null, ex.Message);
        }
    }

    private static IReadOnlyList<DebugFrame> Serialize(DebugInformation info)
    {
        var frames = new List<DebugFrame>();
        foreach (var frame in info.CallStack)
        {
            var scopes = new List<Debugging.DebugScope>();
            foreach (var scope in frame.ScopeChain)
            {
                var isGlobal = scope.ScopeType == DebugScopeType.Global;
                var bindings = new List<DebugBinding>();
                // In the global scope only the sandbox globals are shown, which hides the
                // runtime's built-ins; other scopes show at most 200 names.
                foreach (var name in scope.BindingNames
                             .Where(n => !isGlobal || JsScriptRunner.SandboxGlobals.Contains(n))
                             .Take(MaxBindingsPerScope))
                {
                    bindings.Add(new DebugBinding(name, ReadBinding(scope, name), null));
                }

                // The overflow line appears only for non-global scopes. With 250 names it reads
                // "50 more".
                if (!isGlobal && scope.BindingNames.Count > MaxBindingsPerScope)
                {
                    bindings.Add(new DebugBinding("…", $"{scope.BindingNames.Count - MaxBindingsPerScope} more", null));
                }

                // A scope with nothing to show, such as a global scope with no sandbox names, is
                // left out of the frame.
                if (bindings.Count > 0)
                {
                    scopes.Add(new Debugging.DebugScope(scope.ScopeType.ToString(), bindings));
                }
            }

            frames.Add(new DebugFrame(
                string.IsNullOrEmpty(frame.FunctionName) ? "(script)" : frame.FunctionName,
                frame.Location.Start.Line,
                scopes));
        }

        return frames;
    }

    private static string ReadBinding(Jint.Runtime.Debugger.DebugScope scope, string name)
    {
        try
        {
            // Reading a `let`/`const` before its initialiser runs throws a TDZ error.
            return Render(scope.GetBindingValue(name), 0);
        }
        catch (Exception)
        {
            return "<not initialised yet>";
        }
    }

    // --- rendering ------------------------------------------------------------------------
    // Bounded, so rendering a large value does not become the pause.

    private const int MaxDepth = 16;
    private const int MaxBindingsPerScope = 200;
    private const int MaxValueChars = 1000;
    private const int MaxCollectionItems = 100;

    private static string Render(JsValue value, int depth)
    {
        if (value.IsUndefined())
        {
            return "undefined";
        }

        if (value.IsNull())
        {
            return "null";
        }

        if (value.IsBoolean() || value.IsNumber())
        {
            return value.ToString();
        }

        if (value.IsString())
        {
            var s = value.AsString();
            return s.Length > MaxValueChars
                ? $"\"{s[..MaxValueChars]}…\" ({s.Length} chars)"
                : $"\"{s}\"";
        }

        // Primitives render at any depth; only nested functions, arrays and objects are cut to an
        // ellipsis past 16 levels.
        if (depth >= MaxDepth)
        {
            return "…";
        }

        if (value is Function fn)
        {
            var name = fn.Get("name");
            return "ƒ " + (name.IsString() ? name.AsString() : "anonymous") + "()";
        }

        if (value.IsArray())
        {
            var array = value.AsArray();
            // Capped at 100 items, so a 10,000-element array renders 100 entries followed by "…
            // (10000 total)".
            var items = new List<string>((int)Math.Min(array.Length, MaxCollectionItems));
            for (var i = 0; i < Math.Min(array.Length, MaxCollectionItems); i++)
            {
                items.Add(Render(array[i], depth + 1));
            }

            var more = array.Length > MaxCollectionItems ? $", … ({array.Length} total)" : "";
            return "[" + string.Join(", ", items) + more + "]";
        }

        if (value is ObjectInstance obj)
        {
            var props = new List<string>();
            // Object properties stop at 100 keys with no count of the rest, unlike arrays.
            foreach (var key in obj.GetOwnPropertyKeys().Take(MaxCollectionItems))
            {
                var name = key.ToString();
                // A getter can throw while being read; the property is marked unreadable and the
                // rest of the object still renders.
                try
                {
                    props.Add(name + ": " + Render(obj.Get(name), depth + 1));
                }
                catch (Exception)
                {
                    props.Add(name + ": <unreadable>");
                }
            }

            return "{" + string.Join(", ", props) + "}";
        }

        return value.ToString();
    }
}
