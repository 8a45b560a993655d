using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Services;

/// <summary>
/// Hands out pooled SMB connections per controller.
/// </summary>
public interface ISmbConnectionPool
{
    /// <summary>Borrows a probed-good connection; dispose the lease to return it.</summary>
    Task<SmbConnectionLease?> AcquireAsync(Guid controllerId, string ipAddress, string shareName, SmbAuth auth, CancellationToken ct);
}
