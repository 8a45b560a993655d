namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The names of the primitive sequence value types.
/// </summary>
public static class SequenceValueTypes
{
    public const string Int = "Int";
    public const string Double = "Double";
    public const string Bool = "Bool";
    public const string String = "String";
    public const string DateTime = "DateTime";

    /// <summary>Complex types the built-in actions declare (registered by the value-type registry).</summary>
    public const string ObjectCoordinates = SequenceValueTypeRegistry.ObjectCoordinatesType;
    public const string CenteringSettings = SequenceValueTypeRegistry.CenteringSettingsType;

    /// <summary>
    /// Lists the same five names that IsPrimitive accepts; keep the two in step.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Int, Double, Bool, String, DateTime];

    /// <summary>
    /// Ordinal and case-sensitive, so "int" is not primitive.
    /// </summary>
    public static bool IsPrimitive(string typeName) =>
        typeName == Int || typeName == Double || typeName == Bool || typeName == String || typeName == DateTime;
}
