namespace IxvoRia.Api.Drivers.AsiAir;

/// <summary>
/// One claim on a shared <see cref="AsiAirJsonRpcConnection"/>, handed out by
/// <see cref="IAsiAirConnectionRegistry.Acquire"/>. Disposing it releases the claim; the
/// registry closes the connection once its last claim is gone. Disposing twice is harmless.
/// </summary>
public sealed class AsiAirConnectionLease : IAsyncDisposable
{
    private Func<ValueTask>? _release;

    internal AsiAirConnectionLease(AsiAirJsonRpcConnection connection, Func<ValueTask> release)
    {
        Connection = connection;
        _release = release;
    }

    /// <summary>The shared connection; valid until this lease is disposed.</summary>
    public AsiAirJsonRpcConnection Connection { get; }

    public ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _release, null)?.Invoke() ?? ValueTask.CompletedTask;
}
