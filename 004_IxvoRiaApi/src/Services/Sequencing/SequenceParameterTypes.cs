namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Imported with <c>using static</c> by action files that declare parameter types; the type names
/// themselves are <see cref="SequenceValueTypes"/> and the registry's complex types.
/// </summary>
public static class SequenceParameterTypes
{
}
