namespace IxvoRia.Api.Services;

/// <summary>
/// Helpers for writing Siril script (.ssf) lines: quoting paths and options, and pointing Siril at
/// the local star catalogue.
/// </summary>
public static class SirilScript
{
    /// <summary>The path with forward slashes, which Siril reads on every platform.</summary>
    public static string Fwd(string path) => path.Replace('\\', '/');

    /// <summary>The path quoted for a script argument, e.g. <c>"/data/my stack"</c>.</summary>
    public static string Quote(string path) => "\"" + Fwd(path) + "\"";

    /// <summary>An option with a path value, quoted whole, e.g. <c>"-out=/data/my stack/out"</c>.</summary>
    public static string QuoteOption(string option, string path) => "\"" + option + Fwd(path) + "\"";

    /// <summary>The line that makes Siril solve against the local Gaia catalogue; empty when none is installed.</summary>
    public static string SetLocalCatalogue(string? catalogPath) =>
        string.IsNullOrWhiteSpace(catalogPath) ? string.Empty : $"set \"core.catalogue_gaia_astro={Fwd(catalogPath)}\"";
}

/// <summary>
/// Puts a file at a second path without copying its content where the file system allows it.
/// </summary>
public static class FileLinker
{
    /// <summary>Creates <paramref name="target"/> as a link to <paramref name="source"/>, or copies it when links fail.</summary>
    public static void LinkOrCopy(string target, string source)
    {
        try
        {
            File.CreateSymbolicLink(target, Path.GetFullPath(source));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            File.Copy(source, target, overwrite: true);
        }
    }
}

/// <summary>
/// Runs <c>siril-cli -s script</c> and returns its combined output.
/// </summary>
public static class SirilCli
{
    /// <summary>Runs the script; any exit code but 0 (siril-cli exits 1 on a failed script) throws with Siril's reason.</summary>
    public static async Task<string> RunAsync(string scriptPath, string executable, CancellationToken ct)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = executable,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-s");
        psi.ArgumentList.Add(scriptPath);
        using var process = new System.Diagnostics.Process { StartInfo = psi };
        process.Start();
        // Both streams are drained while waiting, so a full pipe cannot stall siril-cli.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        var output = await stdout + await stderr;
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Siril refused the script: {SirilProcessingService.LastSirilProblem(output) ?? $"siril-cli exited with code {process.ExitCode}"}.\n{output}");
        return output;
    }
}
