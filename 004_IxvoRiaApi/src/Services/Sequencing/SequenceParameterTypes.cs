namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The value-type names action parameters declare, for <c>using static</c> imports.
/// </summary>
public static class SequenceParameterTypes
{
    /// <summary>The names of every primitive parameter type.</summary>
    public static IReadOnlyList<string> PrimitiveParameterTypes => SequenceValueTypes.All;
}
