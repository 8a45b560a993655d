namespace IxvoRia.Api.Drivers;

/// <summary>
/// Live per-frame telemetry feed for one telescope.
/// </summary>
public interface ITelescopeLiveConnection : IAsyncDisposable
{
    Guid TelescopeId { get; }

    void Start();

    /// <summary>
    /// The default does nothing, so a connection that never overrides this keeps its original host.
    /// </summary>
    void UpdateHost(string host) { }
}
