using IxvoRia.Api.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Reads an INDIGO controller's stored settings from the database. Scoped, because it uses the
/// scoped <see cref="IxvoRiaDbContext"/>; singletons go through <see cref="ReadSelection"/>.
/// </summary>
public sealed class IndigoControllerSettings(IxvoRiaDbContext db) : IIndigoControllerSettings
{
    /// <summary>The stored device-selection JSON, or an empty string when none is stored.</summary>
    public string SelectionJsonFor(Guid controllerId) =>
        db.TelescopeControllers.AsNoTracking()
            .Where(c => c.Id == controllerId)
            .Select(c => c.IndigoDevicesJson)
            .FirstOrDefault() ?? string.Empty;

    public bool HasSmbShare(Guid controllerId) =>
        db.TelescopeControllers.AsNoTracking()
            .Where(c => c.Id == controllerId)
            .Select(c => c.SmbShareConfigured)
            .FirstOrDefault();

    /// <summary>
    /// The controller's device selection, read fresh in a scope of its own so a change made on
    /// another connection is seen; every role automatic when nothing (or nothing readable) is stored.
    /// </summary>
    public static IndigoDeviceSelection ReadSelection(IServiceProvider sp, Guid controllerId)
    {
        using var scope = sp.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<IIndigoControllerSettings>();
        return IndigoDeviceSelection.FromJson(settings.SelectionJsonFor(controllerId)) ?? IndigoDeviceSelection.Automatic;
    }
}
