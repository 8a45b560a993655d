using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxvoRia.Api.Services.Sequencing.Debugging;

namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>
/// The outcome of one Python script run, in the same shape as <see cref="JsScriptResult"/>.
/// </summary>
public sealed record PythonScriptResult(
    IReadOnlyDictionary<string, JsonElement> Outputs,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Undeclared,
    IReadOnlyList<string> Log,
    PythonScriptFailure Failure = PythonScriptFailure.None,
    string? ErrorMessage = null,
    IReadOnlyDictionary<string, JsonElement>? VariableWrites = null)
{
    /// <summary>Success depends only on <see cref="Failure"/>.</summary>
    public bool Succeeded => Failure == PythonScriptFailure.None;
}

/// <summary>
/// Runs a Script item's Python in a <c>python3 -I</c> process. The host sends one JSON line on
/// standard input (source, inputs, variables, breakpoints); the process answers with JSON lines on
/// standard output, the last of which is the <c>result</c> frame. Standard output is the reply
/// channel, so anything else a script prints there makes the reply <see cref="PythonScriptFailure.BadOutput"/>.
/// Under a debug bridge the same pipes carry <see cref="PythonDebugProtocol"/> frames and commands.
/// </summary>
public sealed class PythonScriptRunner
{
    private const string ReplyStream = "_reply";

    private static readonly string Bootstrap = """
        import json, sys


        def _encode(value):
            return repr(value)


        _reply = sys.stdout
        _payload = json.loads(sys.stdin.readline())
        _log = []


        def log(*values):
            _log.append(' '.join(str(v) for v in values))


        _globals = {'__name__': '__main__', 'inputs': dict(_payload['inputs']), 'outputs': {}, 'log': log}
        _variables = _payload.get('variables')
        if _variables is not None:
            _globals['SequenceInput'] = dict(_variables['inputs'])
            _globals['SequenceOutput'] = dict(_variables['outputs'])
            _globals['Locals'] = dict(_variables['locals'])


        def _finish(payload):
            payload['type'] = 'result'
            payload['log'] = _log
            try:
                text = json.dumps(payload, allow_nan=False)
            except (TypeError, ValueError) as problem:
                text = json.dumps({'type': 'result', 'failure': 'exception', 'log': _log,
                                   'message': 'A value the script left behind cannot be stored: %s' % problem})
            _reply.write(text + '\n')
            _reply.flush()

        """;

    private static readonly string Run = """

        try:
            _code = compile(_payload['source'], '<script>', 'exec')
        except SyntaxError as problem:
            _finish({'failure': 'syntax', 'message': 'SyntaxError: %s (line %s)' % (problem.msg, problem.lineno)})
            sys.exit(0)
        if _payload.get('debug'):
            _state = _DebugState(_payload.get('breakpoints') or [], _debug_valid_lines(_code))
            _debug_send({'type': 'effective', 'lines': sorted(_state.breaks)})
            sys.settrace(_debug_make_tracer(_state))
        try:
            exec(_code, _globals)
        except BaseException as problem:
            sys.settrace(None)
            _finish({'failure': 'exception', 'message': '%s: %s' % (type(problem).__name__, problem)})
            sys.exit(0)
        sys.settrace(None)
        _result = {'outputs': _globals.get('outputs')}
        if _variables is not None:
            _result['variables'] = {'SequenceOutput': _globals.get('SequenceOutput'), 'Locals': _globals.get('Locals')}
        _finish(_result)
        """;

    private static readonly string PlainProgram = Bootstrap + Run;
    private static readonly string DebugProgram = Bootstrap + PythonDebugProtocol.Harness(ReplyStream) + Run;

    private readonly PythonDetector _detector;

    public PythonScriptRunner(PythonDetector detector)
    {
        _detector = detector;
    }

    /// <summary>Whether this machine has a Python 3 to run scripts with.</summary>
    public bool IsAvailable => _detector.Detect().Available;

    /// <summary>
    /// Runs <paramref name="source"/>. With a debug bridge that requests breakpoints the run has no
    /// time limit, because a paused script must not time out.
    /// </summary>
    public async Task<PythonScriptResult> RunAsync(
        string source,
        IReadOnlyDictionary<string, JsonElement> inputs,
        IReadOnlyList<string> declaredOutputs,
        TimeSpan timeout,
        CancellationToken ct = default,
        SequenceDebugBridge? debug = null,
        Guid itemId = default,
        SequenceVariableView? variables = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(declaredOutputs);

        var runtime = _detector.Detect();
        if (!runtime.Available || runtime.Path is null)
            return Failed(PythonScriptFailure.PythonMissing,
                "Python 3 was not found on this system, so this script cannot run. Install python3, or switch the script to JavaScript.");
        if (string.IsNullOrWhiteSpace(source))
            return Failed(PythonScriptFailure.Failed, "The script is empty.");

        var debugging = debug is not null;
        var start = new ProcessStartInfo
        {
            FileName = runtime.Path,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        start.ArgumentList.Add("-I");
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(debugging ? DebugProgram : PlainProgram);

        var payload = new JsonObject
        {
            ["source"] = source,
            ["inputs"] = ToObject(inputs.Select(p => (p.Key, p.Value))),
            ["debug"] = debugging,
            ["breakpoints"] = new JsonArray([.. (debug?.RequestedLines ?? []).Select(l => (JsonNode)l)]),
        };
        if (variables is not null)
        {
            payload["variables"] = new JsonObject
            {
                ["inputs"] = ToObject(variables.Inputs.Where(e => e.Value.ValueKind != JsonValueKind.Undefined).Select(e => (e.Name, e.Value))),
                ["outputs"] = ToObject(variables.Outputs.Where(e => e.Value.ValueKind != JsonValueKind.Undefined).Select(e => (e.Name, e.Value))),
                ["locals"] = ToObject(variables.Locals.Where(e => e.Value.ValueKind != JsonValueKind.Undefined).Select(e => (e.Name, e.Value))),
            };
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A paused script must not time out, so a run that asks for breakpoints has no limit.
        if (debug?.RequestedLines is not { Count: > 0 }) limit.CancelAfter(timeout);

        using var process = new Process { StartInfo = start };
        var badOutput = false;
        JsonElement? reply = null;
        try
        {
            process.Start();
            var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
            await process.StandardInput.WriteLineAsync(payload.ToJsonString().AsMemory(), limit.Token);
            await process.StandardInput.FlushAsync(limit.Token);
            if (!debugging) process.StandardInput.Close();

            while (await process.StandardOutput.ReadLineAsync(limit.Token) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (!TryParse(line, out var frame) || !frame.TryGetProperty("type", out var type))
                {
                    badOutput = true;
                    continue;
                }
                switch (type.GetString())
                {
                    case PythonDebugProtocol.FrameResult:
                        reply = frame;
                        break;
                    case PythonDebugProtocol.FrameEffective when debug is not null:
                        await debug.ReportEffectiveLinesAsync(itemId, ReadLines(frame), limit.Token);
                        break;
                    case PythonDebugProtocol.FramePaused when debug is not null:
                        await PauseAsync(process, debug, itemId, frame, limit.Token);
                        break;
                    default:
                        badOutput = true;
                        break;
                }
            }

            await process.WaitForExitAsync(limit.Token);
            var errors = await stderr;

            if (reply is not { } result)
                return Failed(badOutput ? PythonScriptFailure.BadOutput : PythonScriptFailure.Failed,
                    badOutput
                        ? "The Python process answered with something other than its reply. Print messages with log(...) or to stderr, not to standard output."
                        : $"The Python process ended without a reply (exit code {process.ExitCode}). {Tail(errors)}".TrimEnd());
            if (badOutput)
                return Failed(PythonScriptFailure.BadOutput,
                    "The script printed to standard output, which carries its reply. Use log(...) instead.", ReadLog(result));
            return Read(result, declaredOutputs, variables);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            return ct.IsCancellationRequested
                ? Failed(PythonScriptFailure.Canceled, "The script was canceled.")
                : Failed(PythonScriptFailure.Timeout, $"The script did not finish within {timeout.TotalSeconds:0} seconds and was stopped.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            Kill(process);
            return Failed(PythonScriptFailure.PythonMissing, $"Python could not be started: {ex.Message}");
        }
        finally
        {
            Kill(process);
        }
    }

    /// <summary>
    /// Parks the session at the paused frame and relays commands until one resumes the script.
    /// </summary>
    private static async Task PauseAsync(Process process, SequenceDebugBridge debug, Guid itemId, JsonElement frame, CancellationToken ct)
    {
        var line = frame.TryGetProperty("line", out var l) && l.TryGetInt32(out var n) ? n : 0;
        var frames = frame.TryGetProperty("frames", out var f)
            ? f.Deserialize<List<DebugFrame>>(SequenceValueTypeRegistry.JsonOptions) ?? []
            : [];
        debug.Session.EnterPark(itemId, line, frames);
        await debug.ReportPauseAsync(itemId, line, ct);
        try
        {
            while (true)
            {
                var command = await debug.Session.NextCommandAsync(ct);
                switch (command.Kind)
                {
                    case DebugCommandKind.Evaluate:
                        await SendAsync(process, new JsonObject { ["kind"] = PythonDebugProtocol.CommandEvaluate, ["expression"] = command.Expression, ["id"] = command.Id }, ct);
                        if (await NextFrameAsync(process, ct) is { } evaluated)
                            debug.Session.Answer(new DebugEvaluation(command.Id,
                                evaluated.TryGetProperty("value", out var v) ? v.GetString() : null,
                                evaluated.TryGetProperty("error", out var e) ? e.GetString() : null));
                        continue;
                    case DebugCommandKind.UpdateBreakpoints:
                        await SendAsync(process, new JsonObject { ["kind"] = PythonDebugProtocol.CommandSetBreakpoints, ["lines"] = new JsonArray([.. (command.Lines ?? []).Select(x => (JsonNode)x)]) }, ct);
                        if (await NextFrameAsync(process, ct) is { } effective)
                            await debug.ReportEffectiveLinesAsync(itemId, ReadLines(effective), ct);
                        continue;
                    case DebugCommandKind.SetVariable:
                        debug.Session.Answer(new DebugEvaluation(command.Id, null, "A paused Python script cannot have its variables edited."));
                        continue;
                }

                var kind = command.Kind switch
                {
                    DebugCommandKind.StepOver => PythonDebugProtocol.CommandStepOver,
                    DebugCommandKind.StepInto => PythonDebugProtocol.CommandStepInto,
                    DebugCommandKind.StepOut => PythonDebugProtocol.CommandStepOut,
                    _ => PythonDebugProtocol.CommandContinue,
                };
                await SendAsync(process, new JsonObject { ["kind"] = kind }, ct);
                return;
            }
        }
        finally
        {
            debug.Session.LeavePark();
            await debug.ReportPauseAsync(itemId, null, CancellationToken.None);
        }
    }

    private static async Task SendAsync(Process process, JsonObject command, CancellationToken ct)
    {
        await process.StandardInput.WriteLineAsync(command.ToJsonString().AsMemory(), ct);
        await process.StandardInput.FlushAsync(ct);
    }

    private static async Task<JsonElement?> NextFrameAsync(Process process, CancellationToken ct)
    {
        while (await process.StandardOutput.ReadLineAsync(ct) is { } line)
        {
            if (TryParse(line, out var frame)) return frame;
        }
        return null;
    }

    private static PythonScriptResult Read(JsonElement reply, IReadOnlyList<string> declared, SequenceVariableView? variables)
    {
        var log = ReadLog(reply);
        if (reply.TryGetProperty("failure", out var failure))
        {
            var message = reply.TryGetProperty("message", out var m) ? m.GetString() : null;
            return Failed(PythonScriptFailure.Failed, message ?? $"The script failed ({failure.GetString()}).", log);
        }

        var written = ReadObject(reply, "outputs");
        var declaredSet = declared.ToHashSet(StringComparer.Ordinal);
        var outputs = written.Where(p => declaredSet.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var missing = declared.Where(name => !written.ContainsKey(name)).ToList();
        var undeclared = written.Keys.Where(name => !declaredSet.Contains(name)).ToList();

        Dictionary<string, JsonElement>? writes = null;
        if (variables is not null && reply.TryGetProperty("variables", out var vars))
        {
            writes = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Only values that are new or differ from what the run seeded are written back.
            foreach (var (scope, seeded) in new[] { ("SequenceOutput", variables.Outputs), ("Locals", variables.Locals) })
            {
                var seeds = seeded.ToDictionary(e => e.Name, e => e.Value, StringComparer.Ordinal);
                foreach (var (name, value) in ReadObject(vars, scope))
                {
                    if (!seeds.TryGetValue(name, out var seed) || seed.ValueKind == JsonValueKind.Undefined
                        || !JsonElement.DeepEquals(seed, value))
                        writes[name] = value;
                }
            }
        }

        return new PythonScriptResult(outputs, missing, undeclared, log, VariableWrites: writes);
    }

    private static Dictionary<string, JsonElement> ReadObject(JsonElement parent, string name)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (parent.TryGetProperty(name, out var obj) && obj.ValueKind == JsonValueKind.Object)
            foreach (var property in obj.EnumerateObject())
                values[property.Name] = property.Value.Clone();
        return values;
    }

    private static IReadOnlyList<string> ReadLog(JsonElement reply)
    {
        if (!reply.TryGetProperty("log", out var log) || log.ValueKind != JsonValueKind.Array) return [];
        return [.. log.EnumerateArray()
            .Select(x => x.GetString() ?? string.Empty)
            .Select(x => x.Length > JsScriptRunner.MaxLogLineChars ? x[..JsScriptRunner.MaxLogLineChars] + "…" : x)
            .Take(JsScriptRunner.MaxLogLines)];
    }

    private static IReadOnlyList<int> ReadLines(JsonElement frame) =>
        frame.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array
            ? [.. lines.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32())]
            : [];

    private static JsonObject ToObject(IEnumerable<(string Name, JsonElement Value)> values)
    {
        var obj = new JsonObject();
        foreach (var (name, value) in values) obj[name] = JsonNode.Parse(value.GetRawText());
        return obj;
    }

    private static bool TryParse(string line, out JsonElement frame)
    {
        frame = default;
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            frame = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string Tail(string errors)
    {
        var lines = errors.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", lines.Skip(Math.Max(0, lines.Length - 3)));
    }

    private static PythonScriptResult Failed(PythonScriptFailure failure, string message, IReadOnlyList<string>? log = null) =>
        new(new Dictionary<string, JsonElement>(StringComparer.Ordinal), [], [], log ?? [], failure, message);

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Never started, or already gone.
        }
    }
}
