namespace IxvoRia.Api.Services;

/// <summary>Background extraction with the optional GraXpert tool.</summary>
public interface IGraxpertBackgroundExtractor
{
    /// <summary>True once GraXpert is installed and can be run.</summary>
    bool IsReady { get; }

    /// <summary>Corrects the image at <paramref name="path"/> in place.</summary>
    Task ExtractAsync(string path, Func<string, Task> output, CancellationToken ct);

    /// <summary>Writes the corrected <paramref name="source"/> to <paramref name="destination"/>.</summary>
    Task ExtractToAsync(string source, string destination, Func<string, Task> output, CancellationToken ct);
}
