namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// A single filter slot from the wheel's catalog. The wheel's full set is
/// surfaced via <see cref="NinaFilterWheelInfo.AvailableFilters"/>.
/// </summary>
/// <param name="Name">Friendly name of the filter (e.g. "Ha", "OIII 3nm").</param>
/// <param name="Id">Slot index of the filter.</param>
public sealed record NinaFilter(string? Name, int Id);

/// <summary>
/// Live state of the filter wheel: connection / move indicators plus the
/// currently-selected slot and the full slot catalog.
/// </summary>
/// <param name="Connected">True when the wheel is connected.</param>
/// <param name="IsMoving">True while the wheel is rotating between slots.</param>
/// <param name="SelectedFilter">The slot the wheel is currently sitting on.</param>
/// <param name="AvailableFilters">Complete slot catalog.</param>
/// <param name="Name">Wheel device name.</param>
public sealed record NinaFilterWheelInfo(
    bool Connected,
    bool IsMoving,
    NinaFilter? SelectedFilter,
    IReadOnlyList<NinaFilter> AvailableFilters,
    string? Name);
