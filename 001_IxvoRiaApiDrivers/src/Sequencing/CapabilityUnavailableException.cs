namespace IxvoRia.Api.Drivers.Sequencing;

/// <summary>
/// An instruction asked for something the connected controller has no equivalent of.
/// <para>
/// The only sound answer for a controller that cannot do what the sequence asks is
/// to fail the step, loudly, with the reason.
/// </para>
/// </summary>
public sealed class CapabilityUnavailableException : Exception
{
    /// <summary>
    /// Null when no telescope is bound to the run.
    /// </summary>
    public TelescopeType? TelescopeType { get; }

    /// <summary>
    /// The capability family the controller is missing (see
    /// <see cref="SequencerOperations"/>).
    /// </summary>
    public string CapabilityName { get; }

    /// <summary>The exact operation that was refused, when one was named.</summary>
    public string? OperationId { get; }

    public CapabilityUnavailableException(TelescopeType telescopeType, string capabilityName)
        : base($"The connected controller ({telescopeType}) does not support {capabilityName}.")
    {
        TelescopeType = telescopeType;
        CapabilityName = capabilityName;
    }

    /// <summary>
    /// This overload is for a run with no telescope, so TelescopeType and OperationId stay null.
    /// </summary>
    public CapabilityUnavailableException(string capabilityName)
        : base($"This sequence run is not bound to a telescope, so it cannot use {capabilityName}. Start the sequence with a telescope selected.")
    {
        CapabilityName = capabilityName;
    }

    /// <summary>
    /// Private so that a named operation is only built through ForOperation, which derives the
    /// family.
    /// </summary>
    private CapabilityUnavailableException(
        TelescopeType telescopeType, string capabilityName, string operationId, string message)
        : base(message)
    {
        TelescopeType = telescopeType;
        CapabilityName = capabilityName;
        OperationId = operationId;
    }

    /// <summary>
    /// A refusal for a specific operation: "you asked this controller to do X; it
    /// has no X". The message names the operation, the controller, and any extra
    /// <paramref name="reason"/>.
    /// </summary>
    public static CapabilityUnavailableException ForOperation(
        TelescopeType telescopeType, string operationId, string? reason = null)
    {
        // An operation with no known family falls back to its own id, so CapabilityName is never
        // null.
        var family = SequencerOperations.FamilyOf(operationId) ?? operationId;
        var message = $"The connected controller ({telescopeType}) does not support the " +
                      $"'{operationId}' operation.";
        // A blank or whitespace-only reason adds nothing; otherwise it is trimmed and appended
        // after one space.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            message += " " + reason.Trim();
        }

        return new CapabilityUnavailableException(telescopeType, family, operationId, message);
    }
}
