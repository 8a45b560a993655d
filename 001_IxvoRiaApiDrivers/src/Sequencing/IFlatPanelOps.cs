/*
 * Controls a flat panel asynchronously: opening and closing it, switching its light on at a
 * requested brightness, and off.
 */
namespace IxvoRia.Api.Drivers.Sequencing;

public interface IFlatPanelOps : IAsyncDisposable
{
    Task OpenAsync(CancellationToken ct);

    Task CloseAsync(CancellationToken ct);

    /// <returns>The brightness actually applied.</returns>
    Task<int> TurnLightOnAsync(int brightness, CancellationToken ct);

    Task TurnLightOffAsync(CancellationToken ct);
}
