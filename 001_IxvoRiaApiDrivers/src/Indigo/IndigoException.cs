namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>An INDIGO device reported a failure for one of its properties.</summary>
public sealed class IndigoException : Exception
{
    /// <summary>
    /// The device and the property are kept apart from the message so callers can tell which device
    /// and property failed without parsing text.
    /// </summary>
    public IndigoException(string device, string property, string message) : base(message)
    {
        Device = device;
        Property = property;
    }

    public string Device { get; }

    public string Property { get; }
}
