/*
 * Maps each complex sequence type name, matched ordinally, to its editor schema and to decode and
 * encode functions. RegisterCustom wraps typed functions into object-based ones. The constructor
 * uses it for coordinates, centering and dither settings. Decode, Encode and TryValidate look the
 * name up. Primitives go to SequenceValue or straight to JSON serialization, and TryValidate turns
 * decode exceptions into error text. The separate schema list keeps registration order for
 * GetFieldSchemas.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The complex (non-primitive) sequence value types: how each is decoded, encoded and validated,
/// and the field schema the editor draws for it. Primitive types are handled by
/// <see cref="SequenceValue"/> itself. The built-in types are registered here; the Project and
/// procedure types are added by <c>AddSequencing</c>.
/// </summary>
public sealed class SequenceValueTypeRegistry
{
    /// <summary>
    /// Only the first three names are registered by this constructor; the others are declared here
    /// as names only.
    /// </summary>
    public const string ObjectCoordinatesType = "ObjectCoordinates";
    public const string CenteringSettingsType = "CenteringSettings";
    public const string DitherSettingsType = "DitherSettings";
    public const string ProjectChannelsCustomType = "ProjectChannels";
    public const string ProjectCapturePlanCustomType = "ProjectCapturePlan";
    public const string ProjectAcquisitionSettingsCustomType = "ProjectAcquisitionSettings";
    public const string ProjectAllocatedFrameCustomType = "ProjectAllocatedFrame";
    public const string ProjectCaptureReportCustomType = "ProjectCaptureReport";
    public const string ProjectSafeIdleSettingsCustomType = "ProjectSafeIdleSettings";
    public const string TelescopeGetReadySettingsCustomType = "TelescopeGetReadySettings";

    /// <summary>
    /// The one set of JSON options for sequence values, configs and snapshots: camelCase names,
    /// case-insensitive reads, enums by name.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Entry erases T: Decode returns object, and Encode takes object and casts it back to the
    /// registered type.
    /// </summary>
    private sealed record Entry(
        SequenceComplexTypeSchema Schema,
        Func<JsonElement, object> Decode,
        Func<object, JsonElement> Encode);

    /// <summary>Ordinal, like the primitive names: "objectcoordinates" is not a type.</summary>
    private readonly Dictionary<string, Entry> _types = new(StringComparer.Ordinal);
    /// <summary>
    /// The list exists because dictionary enumeration order is not guaranteed, while
    /// GetFieldSchemas must return registration order.
    /// </summary>
    private readonly List<SequenceComplexTypeSchema> _schemas = [];

    public SequenceValueTypeRegistry()
    {
        // Coordinates use DecodeCoordinates, which enforces ranges and epoch. The other two types
        // only pass Deserialize, so their Min and Max feed the editor schema but are not checked
        // when decoding.
        RegisterCustom(ObjectCoordinatesType, SequenceValueAuthoringModes.FieldEditor,
            DecodeCoordinates, value => Serialize(value),
            [
                new SequenceFieldSchema("raHours", SequenceValueTypes.Double, true, Min: 0, Max: 24, Description: "J2000 right ascension, in hours."),
                new SequenceFieldSchema("decDegrees", SequenceValueTypes.Double, true, Min: -90, Max: 90, Description: "J2000 declination, in degrees."),
                new SequenceFieldSchema("epoch", SequenceValueTypes.String, false, AllowedValues: [ObjectCoordinates.J2000]),
            ]);
        RegisterCustom(CenteringSettingsType, SequenceValueAuthoringModes.FieldEditor,
            json => Deserialize<CenteringSettings>(json, CenteringSettingsType), value => Serialize(value),
            [
                new SequenceFieldSchema("enabled", SequenceValueTypes.Bool, true),
                new SequenceFieldSchema("toleranceArcmin", SequenceValueTypes.Double, false, Min: 0.1),
                new SequenceFieldSchema("maxAttempts", SequenceValueTypes.Int, false, Min: 1, Max: 10),
                new SequenceFieldSchema("exposureSeconds", SequenceValueTypes.Double, false, Min: 0, Max: 600),
            ]);
        RegisterCustom(DitherSettingsType, SequenceValueAuthoringModes.FieldEditor,
            json => Deserialize<DitherSettings>(json, DitherSettingsType), value => Serialize(value),
            [
                new SequenceFieldSchema("enabled", SequenceValueTypes.Bool, true),
                new SequenceFieldSchema("everyFrames", SequenceValueTypes.Int, false, Min: 1),
                new SequenceFieldSchema("amount", SequenceValueTypes.Double, false, Min: 0.1),
                new SequenceFieldSchema("raOnly", SequenceValueTypes.Bool, false),
                new SequenceFieldSchema("settlePixels", SequenceValueTypes.Double, false, Min: 0.1),
                new SequenceFieldSchema("settleSeconds", SequenceValueTypes.Double, false, Min: 1),
                new SequenceFieldSchema("settleTimeoutSeconds", SequenceValueTypes.Double, false, Min: 5),
            ]);
    }

    /// <summary>
    /// Adds a complex type. <paramref name="decode"/> throws (any exception) for a value that does
    /// not fit; that message is what <see cref="TryValidate"/> reports.
    /// </summary>
    public void RegisterCustom<T>(
        string name,
        string displayEditor,
        Func<JsonElement, T> decode,
        Func<T, JsonElement> encode,
        IReadOnlyList<SequenceFieldSchema>? fields = null) where T : class
    {
        // Checks run in order: primitive name, unknown authoring mode, then duplicate name. Any
        // failure throws before the schema list is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(decode);
        ArgumentNullException.ThrowIfNull(encode);
        if (SequenceValueTypes.IsPrimitive(name))
            throw new InvalidOperationException($"'{name}' is a primitive sequence type and cannot be registered.");
        if (!SequenceValueAuthoringModes.IsKnown(displayEditor))
            throw new InvalidOperationException($"'{displayEditor}' is not a known authoring mode for '{name}'.");

        var schema = new SequenceComplexTypeSchema(name, fields ?? [], displayEditor);
        // TryAdd fails on a repeated name, so the schema list never gets a duplicate. The cast in
        // Encode throws InvalidCastException when the value is not a T.
        if (!_types.TryAdd(name, new Entry(schema, json => decode(json), value => encode((T)value))))
            throw new InvalidOperationException($"The sequence value type '{name}' is registered twice.");
        _schemas.Add(schema);
    }

    /// <summary>Whether <paramref name="typeName"/> is a registered complex type.</summary>
    public bool IsComplexType(string typeName) => typeName is not null && _types.ContainsKey(typeName);

    /// <summary>Whether <paramref name="typeName"/> is a primitive or a registered complex type.</summary>
    public bool IsKnownType(string typeName) =>
        typeName is not null && (SequenceValueTypes.IsPrimitive(typeName) || _types.ContainsKey(typeName));

    /// <summary>Every complex type's schema, in registration order.</summary>
    public IReadOnlyList<SequenceComplexTypeSchema> GetFieldSchemas() => _schemas;

    /// <summary>Decodes a complex value to its C# object; throws when it does not fit.</summary>
    public object Decode(string typeName, JsonElement json) => Get(typeName).Decode(json);

    /// <summary>Encodes a value of <paramref name="typeName"/>; primitives are serialized as they are.</summary>
    public JsonElement Encode(string typeName, object? value)
    {
        // For primitives a null value is allowed and serializes as JSON null; complex types demand
        // a non-null value.
        if (SequenceValueTypes.IsPrimitive(typeName))
            return JsonSerializer.SerializeToElement(value, JsonOptions);
        ArgumentNullException.ThrowIfNull(value);
        return Get(typeName).Encode(value);
    }

    /// <summary>Whether <paramref name="json"/> is a valid <paramref name="typeName"/> value.</summary>
    public bool TryValidate(string typeName, JsonElement json, out string? error)
    {
        if (SequenceValueTypes.IsPrimitive(typeName))
        {
            // The registry passes itself to TryCreate, so both paths share the same set of known
            // types.
            return SequenceValue.TryCreate(typeName, json, this, out _, out error);
        }
        // A null name is looked up as the empty string, which is never registered because
        // RegisterCustom rejects blank names. The result is an "Unknown sequence type" error
        // rather than an argument exception; Get does the same.
        if (!_types.TryGetValue(typeName ?? string.Empty, out var entry))
        {
            error = $"Unknown sequence type '{typeName}'.";
            return false;
        }
        // A default JsonElement is Undefined, so an absent value and an explicit null both fail
        // here before any decoder runs.
        if (json.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            error = $"A {typeName} value cannot be null.";
            return false;
        }
        try
        {
            entry.Decode(json);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            error = ex.Message;
            return false;
        }
    }

    private Entry Get(string typeName) => _types.TryGetValue(typeName ?? string.Empty, out var entry)
        ? entry
        : throw new InvalidOperationException($"Unknown sequence type '{typeName}'.");

    private static ObjectCoordinates DecodeCoordinates(JsonElement json)
    {
        var value = Deserialize<ObjectCoordinates>(json, ObjectCoordinatesType);
        // The upper bound is open. For example, 23.99 passes while 24.0 is refused, and NaN or
        // infinity fails the IsFinite test. Declination allows both -90 and 90.
        if (!double.IsFinite(value.RaHours) || value.RaHours is < 0 or >= 24)
            throw new InvalidOperationException($"{ObjectCoordinatesType}.raHours must lie in [0, 24) hours.");
        if (!double.IsFinite(value.DecDegrees) || value.DecDegrees is < -90 or > 90)
            throw new InvalidOperationException($"{ObjectCoordinatesType}.decDegrees must lie in [-90, 90] degrees.");
        if (value.Epoch != ObjectCoordinates.J2000)
            throw new InvalidOperationException($"{ObjectCoordinatesType}.epoch must be {ObjectCoordinates.J2000}.");
        return value;
    }

    private static T Deserialize<T>(JsonElement json, string typeName) where T : class
    {
        // A JSON array, string or number is refused here with its kind named; malformed fields
        // surface later as a JsonException, which TryValidate catches.
        if (json.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException($"A {typeName} value must be a JSON object, not {SequenceValue.Describe(json.ValueKind)}.");
        return json.Deserialize<T>(JsonOptions)
               ?? throw new InvalidOperationException($"A {typeName} value cannot be null.");
    }

    /// <summary>
    /// The shared options write camelCase names, so encoded fields match the schema names such as
    /// "raHours".
    /// </summary>
    private static JsonElement Serialize<T>(T value) => JsonSerializer.SerializeToElement(value, JsonOptions);
}
