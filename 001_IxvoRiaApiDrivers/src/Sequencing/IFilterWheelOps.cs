namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>Filter wheel operations of an already-connected telescope.</summary>
public interface IFilterWheelOps : IAsyncDisposable
{
    /// <summary>
    /// Names come back in slot order as the wheel reports them.
    /// </summary>
    Task<IReadOnlyList<string>> GetFilterNamesAsync(CancellationToken ct);

    /// <summary>
    /// False means the name did not match any slot.
    /// </summary>
    Task<bool> SelectAsync(string filterName, CancellationToken ct);
}
