namespace IxvoRia.Api.Drivers;

/// <summary>Names the telescope type a driver-side class serves.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DriverAttribute(TelescopeType type) : Attribute
{
    public TelescopeType Type { get; } = type;
}
