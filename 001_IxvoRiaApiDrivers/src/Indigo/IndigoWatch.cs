namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// A registered interest in a property vector. Dispose to release the subscription,
/// including when the caller gives up before the watcher matches.
/// </summary>
public sealed class IndigoWatch : IDisposable
{
    private readonly IndigoClient.Watcher _watcher;
    private readonly Action _release;

    internal IndigoWatch(IndigoClient.Watcher watcher, Action release)
    {
        _watcher = watcher;
        _release = release;
    }

    public async Task<IndigoPropertyVector> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // The timeout applies to this wait only. The watcher stays registered until Dispose.
            return await _watcher.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("The INDIGO server did not send a matching property update.");
        }
    }

    /// <summary>
    /// Removes the watcher from the client. Calling it after the watcher has matched is harmless.
    /// </summary>
    public void Dispose() => _release();
}
