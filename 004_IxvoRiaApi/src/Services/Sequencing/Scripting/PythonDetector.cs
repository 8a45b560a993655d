using System.Diagnostics;
using System.Text.RegularExpressions;

namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>
/// Whether a Python 3 interpreter is on this machine, where, and which version.
/// </summary>
/// <param name="Available">True when a Python 3 interpreter answered.</param>
/// <param name="Version">Its version, such as <c>3.11.7</c>; null when none was found.</param>
/// <param name="Path">The interpreter to start; null when none was found.</param>
public sealed record PythonRuntime(bool Available, string? Version, string? Path)
{
    public static PythonRuntime Missing { get; } = new(false, null, null);
}

/// <summary>
/// Finds the machine's Python 3 (<c>python3</c>, then <c>python</c>, on the PATH). The answer is
/// looked up once and then kept, since installing Python is an operator's action between runs.
/// </summary>
public sealed class PythonDetector
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);
    private static readonly Regex VersionPattern = new(@"Python\s+(3\.\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);

    private readonly IReadOnlyList<string> _candidates;
    private readonly Lazy<PythonRuntime> _runtime;

    /// <summary>The detector used where none was injected.</summary>
    public static PythonDetector Shared { get; } = new();

    public PythonDetector() : this(["python3", "python"])
    {
    }

    /// <param name="candidates">Interpreter names or paths to try, in order.</param>
    public PythonDetector(IReadOnlyList<string> candidates)
    {
        _candidates = candidates;
        _runtime = new Lazy<PythonRuntime>(Probe, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The interpreter found, or <see cref="PythonRuntime.Missing"/>.</summary>
    public PythonRuntime Detect() => _runtime.Value;

    private PythonRuntime Probe()
    {
        foreach (var candidate in _candidates)
        {
            var path = Resolve(candidate);
            if (path is null) continue;
            var version = ReadVersion(path);
            if (version is not null) return new PythonRuntime(true, version, path);
        }
        return PythonRuntime.Missing;
    }

    /// <summary>A bare name is looked up on the PATH; a path must exist.</summary>
    private static string? Resolve(string candidate)
    {
        if (candidate.Contains(System.IO.Path.DirectorySeparatorChar))
            return File.Exists(candidate) ? candidate : null;
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var dir in path.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var full = System.IO.Path.Combine(dir, candidate);
            if (File.Exists(full)) return full;
            if (OperatingSystem.IsWindows() && File.Exists(full + ".exe")) return full + ".exe";
        }
        return null;
    }

    /// <summary>Runs <c>--version</c>; only a Python 3 answer counts.</summary>
    private static string? ReadVersion(string path)
    {
        try
        {
            var start = new ProcessStartInfo(path, "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(start);
            if (process is null) return null;
            // Python 2 printed its version on stderr, Python 3 on stdout; both are read.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(ProbeTimeout))
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return null;
            }
            var match = VersionPattern.Match(stdout.Result + "\n" + stderr.Result);
            return process.ExitCode == 0 && match.Success ? match.Groups[1].Value : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }
}
