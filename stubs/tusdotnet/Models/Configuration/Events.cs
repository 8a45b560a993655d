// Stands in for tusdotnet.Models.Configuration (Events and the event contexts) of the tusdotnet
// package.
using Microsoft.AspNetCore.Http;
using tusdotnet.Interfaces;

namespace tusdotnet.Models.Configuration;

/// <summary>Callbacks the tus handler calls; each is optional.</summary>
public class Events
{
    /// <summary>Before an upload is created (POST); FailRequest refuses it with 400.</summary>
    public Func<BeforeCreateContext, Task>? OnBeforeCreateAsync { get; set; }
    /// <summary>After an upload was created (POST).</summary>
    public Func<CreateCompleteContext, Task>? OnCreateCompleteAsync { get; set; }
    /// <summary>Before data is written (PATCH); FailRequest refuses it with 400.</summary>
    public Func<BeforeWriteContext, Task>? OnBeforeWriteAsync { get; set; }
    /// <summary>After the last byte of an upload was written.</summary>
    public Func<FileCompleteContext, Task>? OnFileCompleteAsync { get; set; }
}

/// <summary>What every event sees.</summary>
public abstract class EventContext
{
    public HttpContext HttpContext { get; init; } = null!;
    public ITusStore Store { get; init; } = null!;
    public string FileId { get; init; } = "";
    public CancellationToken CancellationToken { get; init; }

    public async Task<ITusFile> GetFileAsync() =>
        await Store.GetFileAsync(FileId, CancellationToken)
        ?? throw new FileNotFoundException($"tus file {FileId} not found");
}

/// <summary>An event that can refuse the request.</summary>
public abstract class ValidationContext : EventContext
{
    public bool HasFailed => ErrorMessage is not null;
    public string? ErrorMessage { get; private set; }

    public void FailRequest(string message) => ErrorMessage = message;
}

public sealed class BeforeCreateContext : ValidationContext
{
    public Dictionary<string, Metadata> Metadata { get; init; } = new();
    public long UploadLength { get; init; }
}

public sealed class CreateCompleteContext : EventContext
{
    public Dictionary<string, Metadata> Metadata { get; init; } = new();
    public long UploadLength { get; init; }
}

public sealed class BeforeWriteContext : ValidationContext
{
    public long UploadOffset { get; init; }
}

public sealed class FileCompleteContext : EventContext
{
}
