using IxvoRia.Api.Drivers;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// What an action is handed when its item is validated at design time. Validation is not a run operation
/// and must not drive hardware.
/// </summary>
public sealed class SequenceActionDesignContext : SequenceActionContextBase
{
    /// <summary>The design item being resolved.</summary>
    public required Guid ItemId { get; init; }

    /// <summary>The friendly node title.</summary>
    public required string DisplayName { get; init; }

    /// <summary>The type of the related target's primary telescope at save validation, when known.</summary>
    public TelescopeType? TelescopeType { get; init; }
}
