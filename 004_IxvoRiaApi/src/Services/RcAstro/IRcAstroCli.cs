namespace IxvoRia.Api.Services.RcAstro;

/// <summary>The RC-Astro command-line tools as the API and the processing pipeline use them (see <see cref="RcAstroCli"/>).</summary>
public interface IRcAstroCli
{
    /// <summary>Where the tool is installed, or null.</summary>
    string? Locate();

    /// <summary>Installed products and licence state; <paramref name="forceVerify"/> asks the licence servers.</summary>
    Task<RcAstroStatus> GetStatusAsync(bool forceVerify, CancellationToken ct);

    /// <summary>Drops the cached status.</summary>
    void ForgetStatus();

    Task<RcAstroStatus> ActivateAsync(string code, CancellationToken ct);

    Task<RcAstroStatus> ActivateProductAsync(string product, CancellationToken ct);

    Task<RcAstroSchema> GetSchemaAsync(string product, CancellationToken ct);

    Task RunAsync(string product, string input, string output, string depth, DTOs.RcAstroToolOptions options,
        Func<string, Task> log, CancellationToken ct);
}

/// <summary>Starts rc-astro and streams its output lines; returns the exit code.</summary>
public interface IRcAstroProcess
{
    Task<int> RunAsync(string executable, IReadOnlyList<string> arguments, string? workingDirectory,
        Func<string, Task> stdout, Func<string, Task>? stderr, TimeSpan timeout, CancellationToken ct,
        IReadOnlyDictionary<string, string>? environment);
}

/// <summary>Process-based <see cref="IRcAstroProcess"/>.</summary>
public sealed class RcAstroProcess : IRcAstroProcess
{
    public Task<int> RunAsync(string executable, IReadOnlyList<string> arguments, string? workingDirectory,
        Func<string, Task> stdout, Func<string, Task>? stderr, TimeSpan timeout, CancellationToken ct,
        IReadOnlyDictionary<string, string>? environment) =>
        OptionalToolProcessRunner.RunProcessAsync(executable, arguments, workingDirectory, stdout, stderr, timeout, ct, environment);
}
