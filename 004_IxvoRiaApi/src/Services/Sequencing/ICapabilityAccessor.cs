using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>The devices one run may drive, opened on first use against its rig.</summary>
public interface ICapabilityAccessor
{
    /// <summary>Opens (once per run) the capability of type <typeparamref name="T"/> on the run's rig.</summary>
    ValueTask<T> GetAsync<T>() where T : class;

    /// <summary>Whether a driver of <paramref name="type"/> supports the operation.</summary>
    bool Supports(TelescopeType type, string operationId);

    /// <summary>Whether the run's own rig supports the operation.</summary>
    bool RunSupports(string operationId);
}
