using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>The result of a best-effort syntax probe. <see cref="Status" /> says how much we could check.</summary>
public enum ScriptSyntaxStatus
{
    /// <summary>The source parses.</summary>
    Ok,

    /// <summary>The source does not parse — see <see cref="ScriptSyntaxResult.Errors" />.</summary>
    Errors,

    /// <summary>No checker was available; the host should not overrule the client.</summary>
    Unavailable,
}

/// <summary>Advisory compile error, positions are 1-based like the editor's.</summary>
public sealed record ScriptSyntaxError(int Line, int Column, string Message);

/// <summary>Result of a best-effort syntax probe. A missing checker is distinct from failing source.</summary>
public sealed record ScriptSyntaxResult(
    ScriptSyntaxStatus Status,
    IReadOnlyList<ScriptSyntaxError> Errors,
    string? EngineName,
    string? EngineVersion)
{
    public static ScriptSyntaxResult Ok(string engine, string? version) => new(
        ScriptSyntaxStatus.Ok,
        [],
        engine,
        version);

    public static ScriptSyntaxResult Unavailable(string engine) => new(
        ScriptSyntaxStatus.Unavailable,
        [],
        engine,
        null);

    public static ScriptSyntaxResult Error(string engine, string? version, int line, int column, string message) => new(
        ScriptSyntaxStatus.Errors,
        [new ScriptSyntaxError(line, column, message)],
        engine,
        version);
}

/// <summary>
/// Best-effort syntax checking for sequence scripts.
///
/// JavaScript always runs in-process through the Jint engine the interpreter itself embeds, so a
/// script the host saves parses exactly as it will later run. Python is probed with the host's
/// interpreter when one can be located; when it cannot be, the probe reports unavailability and
/// the client's own engine remains authoritative.
/// </summary>
public sealed class ScriptSyntaxChecker(PythonDetector python, ILogger<ScriptSyntaxChecker> log)
{
    /// <summary>Scripts are small; this bounds the work an oversized import can cost.</summary>
    public const int MaxSourceBytes = 256 * 1024;

    /// <summary>
    /// ValueError covers input compile() rejects without a position, so the host gets line 1,
    /// column 1 instead of no output.
    /// </summary>
    private const string PythonChecker =
        "import sys, json\n" +
        "source = sys.stdin.read()\n" +
        "try:\n" +
        "    compile(source, '<script>', 'exec')\n" +
        "    print(json.dumps({'ok': True}))\n" +
        "except SyntaxError as e:\n" +
        "    print(json.dumps({\n" +
        "        'ok': False,\n" +
        "        'line': e.lineno or 1,\n" +
        "        'column': e.offset or 1,\n" +
        "        'message': e.msg or 'invalid syntax',\n" +
        "    }))\n" +
        "except ValueError as e:\n" +
        "    # A null byte in the source, and anything else compile() rejects without a position.\n" +
        "    print(json.dumps({'ok': False, 'line': 1, 'column': 1, 'message': str(e)}))";

    /// <summary>
    /// Bounds a hung or slow interpreter; on expiry the child process tree is killed.
    /// </summary>
    private static readonly TimeSpan PythonTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Any language other than python, including an unknown one, is checked as JavaScript.
    /// </summary>
    public Task<ScriptSyntaxResult> CheckAsync(string language, string source, CancellationToken ct) =>
        language.Trim().ToLowerInvariant() switch
        {
            "python" => CheckPythonAsync(source, ct),
            _ => Task.FromResult(CheckJavaScript(source)),
        };

    /// <summary>
    /// Checks JavaScript with Jint's own pipeline. Script declarations are exactly what Jint's own
    /// <c>Engine.Execute</c> prepares, so an accepted script cannot fail to parse at run time on
    /// grammar, only on something the sandbox forbids later.
    /// </summary>
    public ScriptSyntaxResult CheckJavaScript(string source)
    {
        try
        {
            Jint.Engine.PrepareScript(source);
            return ScriptSyntaxResult.Ok("Jint", typeof(Jint.Engine).Assembly.GetName().Version?.ToString());
        }
        catch (Exception ex) when (ex is Jint.ScriptPreparationException or Acornima.ParseErrorException)
        {
            // Jint may throw the Acornima error directly or wrap it in a preparation exception;
            // both forms are unwrapped here so the position survives.
            var parse = ex as Acornima.ParseErrorException ?? ex.InnerException as Acornima.ParseErrorException;
            var line = parse?.Error?.LineNumber ?? 1;
            var column = parse?.Error?.Column ?? 1;
            // Falls back from the parser's own description to the outer message, so a message is
            // always present even without a parse error.
            var message = parse?.Error?.Description ?? parse?.Message ?? ex.InnerException?.Message ?? ex.Message;
            // Column is clamped to at least 1, the same 1-based floor the Python path applies.
            return ScriptSyntaxResult.Error("Jint", typeof(Jint.Engine).Assembly.GetName().Version?.ToString(), line, Math.Max(1, column), message);
        }
    }

    /// <summary>
    /// Compiles the source with the host's Python interpreter, fed through standard input. Reports
    /// unavailability when no interpreter is found or the probe fails or times out.
    /// </summary>
    public async Task<ScriptSyntaxResult> CheckPythonAsync(string source, CancellationToken ct)
    {
        var runtime = python.Detect();
        // A missing interpreter is reported as Unavailable rather than as an error, leaving the
        // client's engine authoritative.
        if (!runtime.Available || runtime.Path is null)
        {
            return ScriptSyntaxResult.Unavailable("Python");
        }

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

        // `-I` runs the interpreter in isolated mode, ignoring environment variables and user
        // site-packages. `compile` only parses the source; nothing evaluates it.
        start.ArgumentList.Add("-I");
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(PythonChecker);

        // The process is disposed after the finally block's kill, so the child is always either
        // exited or killed before its handle is released.
        using var process = new Process { StartInfo = start };
        try
        {
            // The linked source ends the probe on either the caller's cancellation or the
            // ten-second timeout, whichever comes first.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(PythonTimeout);
            process.Start();
            await process.StandardInput.WriteAsync(source.AsMemory(), deadline.Token);
            // Closing stdin signals end of input; the checker reads to EOF before compiling, so
            // without this it would wait until the timeout.
            process.StandardInput.Close();

            var stdout = await process.StandardOutput.ReadToEndAsync(deadline.Token);
            await process.WaitForExitAsync(deadline.Token);

            // The checker prints one JSON object as its last line; anything printed earlier is
            // skipped. No output at all means the probe ran but said nothing usable.
            var line = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
            if (line is null)
            {
                return ScriptSyntaxResult.Unavailable("Python");
            }

            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                return ScriptSyntaxResult.Ok("Python", runtime.Version);
            }

            // Values below 1 are raised to 1 to keep positions 1-based like the editor's, e.g. a
            // reported line 0 becomes 1.
            var found = root.TryGetProperty("line", out var ln) && ln.TryGetInt32(out var lineN) ? Math.Max(1, lineN) : 1;
            var column = root.TryGetProperty("column", out var col) && col.TryGetInt32(out var colN) ? Math.Max(1, colN) : 1;
            var message = root.TryGetProperty("message", out var msg) ? msg.GetString() ?? "invalid syntax" : "invalid syntax";
            return ScriptSyntaxResult.Error("Python", runtime.Version, found, column, message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            log.LogDebug(ex, "Python syntax probe failed");
            TryKill(process);
            return ScriptSyntaxResult.Unavailable("Python");
        }
        finally
        {
            TryKill(process);
        }
    }

    /// <summary>
    /// Kills the whole tree so any child the interpreter spawned does not outlive the probe.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // The child may have exited between the check and the kill.
        }
    }
}
