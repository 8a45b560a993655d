/*
 * Runs the background-extraction command line supplied by GraxpertToolInstaller on one file and
 * places the result at a destination, which may be the source itself. The process writes into a
 * uniquely named folder beside the destination. The installer then locates its output and checks
 * it against the source, the file is moved over the destination, and the folder is removed whether
 * or not a step failed.
 */
namespace IxvoRia.Api.Services;

using IxvoRia.Api.Services.Provisioning;

public sealed class GraxpertBackgroundExtractor : IGraxpertBackgroundExtractor
{
    private readonly GraxpertToolInstaller _installer;
    private readonly IOptionalToolProcessRunner _processes;

    public GraxpertBackgroundExtractor(
        GraxpertToolInstaller installer,
        IOptionalToolProcessRunner processes) =>
        (_installer, _processes) = (installer, processes);

    public bool IsReady => _installer.GetState().Status == "Ready";

    public Task ExtractAsync(
        string path,
        Func<string, Task> output,
        CancellationToken ct) =>
        ExtractToAsync(path, path, output, ct);

    public async Task ExtractToAsync(
        string source,
        string destination,
        Func<string, Task> output,
        CancellationToken ct)
    {
        if (!IsReady) throw new InvalidOperationException("Download and install GraXpert before using background extraction.");
        // The GUID suffix keeps concurrent runs writing beside the same destination apart.
        var work = Path.Combine(Path.GetDirectoryName(destination)!, $".graxpert-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        try
        {
            var outputBase = Path.Combine(work, "corrected");
            await _processes.RunAsync(
                _installer.ResolveCli(),
                GraxpertToolInstaller.BackgroundArguments(source, outputBase),
                work,
                output,
                TimeSpan.FromMinutes(15),
                ct,
                _installer.ProcessEnvironment);
            var produced = GraxpertToolInstaller.FindOutput(outputBase);
            GraxpertToolInstaller.ValidateOutput(source, produced);
            // Reached only after validation passes, so a failed or cancelled run leaves the
            // destination as it was.
            File.Move(produced, destination, overwrite: true);
        }
        finally
        {
            if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
        }
    }
}
