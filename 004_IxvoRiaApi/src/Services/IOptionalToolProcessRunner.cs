using System.Diagnostics;

namespace IxvoRia.Api.Services;

/// <summary>Runs an optional tool's command line, streaming its output lines to the caller.</summary>
public interface IOptionalToolProcessRunner
{
    /// <summary>
    /// Runs <paramref name="executable"/> in <paramref name="workingDirectory"/> and passes every
    /// stdout and stderr line to <paramref name="output"/>. Throws <see cref="TimeoutException"/>
    /// after <paramref name="timeout"/> and <see cref="InvalidOperationException"/> on a non-zero exit.
    /// </summary>
    Task RunAsync(string executable, IReadOnlyList<string> arguments, string? workingDirectory,
        Func<string, Task> output, TimeSpan timeout, CancellationToken ct,
        IReadOnlyDictionary<string, string>? environment = null);
}

/// <summary>Process-based <see cref="IOptionalToolProcessRunner"/>; the process tree is killed on timeout or cancellation.</summary>
public sealed class OptionalToolProcessRunner : IOptionalToolProcessRunner
{
    public async Task RunAsync(string executable, IReadOnlyList<string> arguments, string? workingDirectory,
        Func<string, Task> output, TimeSpan timeout, CancellationToken ct,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var exit = await RunProcessAsync(executable, arguments, workingDirectory, output, output, timeout, ct, environment);
        if (exit != 0)
            throw new InvalidOperationException($"{Path.GetFileName(executable)} exited with code {exit}.");
    }

    /// <summary>
    /// Starts the process, hands each stdout/stderr line to its callback (stderr lines are dropped
    /// when <paramref name="stderr"/> is null) and returns the exit code.
    /// </summary>
    internal static async Task<int> RunProcessAsync(string executable, IReadOnlyList<string> arguments,
        string? workingDirectory, Func<string, Task> stdout, Func<string, Task>? stderr, TimeSpan timeout,
        CancellationToken ct, IReadOnlyDictionary<string, string>? environment)
    {
        var psi = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (!string.IsNullOrEmpty(workingDirectory)) psi.WorkingDirectory = workingDirectory;
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        if (environment is not null)
            foreach (var (key, value) in environment) psi.Environment[key] = value;

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Could not start {executable}.");
        // Callbacks run one at a time so a caller's line handler never sees two lines at once.
        var gate = new SemaphoreSlim(1, 1);
        async Task Pump(StreamReader reader, Func<string, Task>? sink)
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) is not null)
            {
                if (sink is null) continue;
                await gate.WaitAsync();
                try { await sink(line); }
                finally { gate.Release(); }
            }
        }

        var pumps = Task.WhenAll(Pump(process.StandardOutput, stdout), Pump(process.StandardError, stderr));
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
            await pumps;
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{Path.GetFileName(executable)} did not finish within {timeout.TotalMinutes:0.#} minutes.");
        }

        return process.ExitCode;
    }
}
