using SMBLibrary;
using SMBLibrary.Client;

namespace IxvoRia.Api.Services;

/// <summary>
/// An SMB client logged in to a server with one share open. Disposing it disconnects.
/// </summary>
public sealed class SmbConnection : IDisposable
{
    private readonly SMB2Client _client;
    private int _disposed;

    public SmbConnection(SMB2Client client, ISMBFileStore fileStore)
    {
        _client = client;
        FileStore = fileStore;
    }

    /// <summary>The open share.</summary>
    public ISMBFileStore FileStore { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { FileStore.Disconnect(); } catch { }
        try { _client.Logoff(); } catch { }
        try { _client.Disconnect(); } catch { }
    }
}

/// <summary>
/// One entry of a remote directory.
/// </summary>
public sealed record SmbEntry(string Name, bool IsDirectory, long Size);
