namespace IxvoRia.Api.Services;

/// <summary>Thrown by cancel-cooperating handlers when TaskCancellation requests it. The dispatcher
/// maps this to the Canceled status rather than Failed/Abandoned.</summary>
public sealed class TaskCanceledByUserException : Exception
{
    /// <summary>
    /// Carries only a message; the dispatcher tells a user cancel apart from a failure by this
    /// exception type, so don't wrap it in another exception.
    /// </summary>
    public TaskCanceledByUserException(string message) : base(message) { }
}
