/*
 * Holds a sequence value as a type name plus its JSON element. Primitive values are built by the
 * From* factories, which serialize with the registry's options. Complex values are encoded and
 * then validated by the registry. Each As* reader checks the type name before reading the JSON and
 * throws InvalidOperationException on a mismatch. TryParse turns raw text into an element and
 * hands it to TryCreate, which checks the element's kind for primitive types and defers to the
 * registry for all other types. Equality and hashing compare the type name and the raw JSON text
 * ordinally.
 */
using System.Globalization;
using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// A typed sequence value paired with its JSON encoding. Primitive types are
/// encoded here; other types are encoded, decoded and validated by the
/// registry.
/// </summary>
public readonly record struct SequenceValue(string Type, JsonElement Json)
{
    public static SequenceValue FromInt(long value) => new("Int", Element(value));

    public static SequenceValue FromDouble(double value) => new("Double", Element(value));

    public static SequenceValue FromBool(bool value) => new("Bool", Element(value));

    /// <summary>
    /// A null string throws here rather than being encoded, so FromString never yields a JSON null.
    /// </summary>
    public static SequenceValue FromString(string value) => new("String",
        Element(value ?? throw new ArgumentNullException(nameof(value))));

    /// <summary>Always encoded as an ISO-8601 string.</summary>
    public static SequenceValue FromDateTime(DateTimeOffset value) =>
        new("DateTime", Element(value.ToString("O", CultureInfo.InvariantCulture)));

    public static SequenceValue FromObject(string typeName, object? value,
        SequenceValueTypeRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var encoded = registry.Encode(typeName, value);
        // The encoded value is validated before it is wrapped, and a validation failure throws
        // with the registry's own error text.
        if (!registry.TryValidate(typeName, encoded, out var error)) throw new InvalidOperationException(error);
        return new SequenceValue(typeName, encoded);
    }

    public long AsInt()
    {
        if (Type != SequenceValueTypes.Int) throw Mismatch(SequenceValueTypes.Int);
        return Json.GetInt64();
    }

    public double AsDouble()
    {
        // An Int value is also accepted here, because GetDouble reads any JSON number; the reverse
        // is refused, since AsInt allows only Int.
        if (Type is not (SequenceValueTypes.Double or SequenceValueTypes.Int)) throw Mismatch(SequenceValueTypes.Double);
        return Json.GetDouble();
    }

    public bool AsBool()
    {
        if (Type != SequenceValueTypes.Bool) throw Mismatch(SequenceValueTypes.Bool);
        return Json.GetBoolean();
    }

    public string AsString()
    {
        if (Type != SequenceValueTypes.String) throw Mismatch(SequenceValueTypes.String);
        // Values made by FromString or TryCreate hold a JSON string, so GetString has text to
        // return.
        return Json.GetString()!;
    }

    public DateTimeOffset AsDateTime()
    {
        if (Type != SequenceValueTypes.DateTime) throw Mismatch(SequenceValueTypes.DateTime);
        return TryReadDateTime(Json, out var value)
            ? value
            : throw new InvalidOperationException($"'{Json.GetRawText()}' is not a valid ISO-8601 timestamp.");
    }

    /// <summary>Reads a complex package value as its registered C# type.</summary>
    public T AsObject<T>(SequenceValueTypeRegistry registry) where T : class
    {
        ArgumentNullException.ThrowIfNull(registry);
        // Primitive type names fail this check. A decoded object of some other class also gives
        // the mismatch, through the failed as cast.
        if (!registry.IsComplexType(Type)) throw Mismatch(typeof(T).Name);
        return registry.Decode(Type, Json) as T ?? throw Mismatch(typeof(T).Name);
    }

    /// <summary>
    /// For default(SequenceValue) the element is Undefined, and GetRawText throws on that, so
    /// "null" is returned instead; this lets Equals and GetHashCode work on a default value.
    /// </summary>
    public string ToJson() => Json.ValueKind == JsonValueKind.Undefined ? "null" : Json.GetRawText();

    /// <summary>
    /// Raw text is compared, not the numeric value, so Double values written as 1 and 1.0 are
    /// unequal.
    /// </summary>
    public bool Equals(SequenceValue other) =>
        string.Equals(Type, other.Type, StringComparison.Ordinal)
        && string.Equals(ToJson(), other.ToJson(), StringComparison.Ordinal);

    public override int GetHashCode() => HashCode.Combine(Type, ToJson());

    /// <summary>
    /// Parses <paramref name="json"/> and validates it as a
    /// <paramref name="declaredType"/> value.
    /// </summary>
    public static bool TryParse(string declaredType, string? json, SequenceValueTypeRegistry registry,
        out SequenceValue value, out string? error)
    {
        value = default;
        ArgumentNullException.ThrowIfNull(registry);
        // A whitespace-only type name is refused just like an empty one.
        if (string.IsNullOrWhiteSpace(declaredType))
        {
            error = "No type was declared for this value.";
            return false;
        }
        if (json is null)
        {
            error = $"A {declaredType} value is required.";
            return false;
        }

        JsonElement element;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone is needed because the root element becomes invalid once the using disposes the
            // document.
            element = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            error = $"Value is not valid JSON: {ex.Message}";
            return false;
        }

        return TryCreate(declaredType, element, registry, out value, out error);
    }

    public static bool TryCreate(string declaredType, JsonElement json, SequenceValueTypeRegistry registry,
        out SequenceValue value, out string? error)
    {
        value = default;
        ArgumentNullException.ThrowIfNull(registry);
        // Null and Undefined are refused for every declared type, complex types included, before
        // the switch runs.
        if (json.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            error = $"A {declaredType} value cannot be null.";
            return false;
        }

        switch (declaredType)
        {
            case SequenceValueTypes.Int:
                // TryGetInt64 refuses fractional numbers such as 2.5 and numbers outside the long
                // range.
                if (json.ValueKind != JsonValueKind.Number || !json.TryGetInt64(out _))
                { error = $"'{json.GetRawText()}' is not a valid Int value: expected a whole number."; return false; }
                break;

            case SequenceValueTypes.Double:
                if (json.ValueKind != JsonValueKind.Number || !json.TryGetDouble(out _))
                { error = $"'{json.GetRawText()}' is not a valid Double value: expected a number."; return false; }
                break;

            case SequenceValueTypes.Bool:
                if (json.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                { error = $"'{json.GetRawText()}' is not a valid Bool value: expected true or false."; return false; }
                break;

            case SequenceValueTypes.String:
                if (json.ValueKind != JsonValueKind.String)
                { error = $"'{json.GetRawText()}' is not a valid String value: expected a quoted string."; return false; }
                break;

            case SequenceValueTypes.DateTime:
                // The kind is checked first because TryReadDateTime calls GetString, which throws
                // on numbers and other kinds.
                if (json.ValueKind != JsonValueKind.String || !TryReadDateTime(json, out _))
                {
                    error = $"'{json.GetRawText()}' is not a valid DateTime value: expected an ISO-8601 timestamp such as \"2026-08-03T21:14:00Z\".";
                    return false;
                }
                break;

            default:
                if (!registry.IsComplexType(declaredType))
                {
                    error = $"Unknown sequence type '{declaredType}'.";
                    return false;
                }
                // The registry's error message is passed straight through the out parameter.
                if (!registry.TryValidate(declaredType, json, out error)) return false;
                break;
        }

        // The element is stored as given, labelled with the declared type name.
        value = new SequenceValue(declaredType, json);
        error = null;
        return true;
    }

    /// <summary>Shared with the typed <see cref="DateTimeOffset"/> read above.</summary>
    internal static bool TryReadDateTime(JsonElement json, out DateTimeOffset value)
    {
        value = default;
        var text = json.GetString();
        return text is not null
               && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal, out value);
    }

    internal static string Describe(JsonValueKind kind) => kind switch
    {
        JsonValueKind.Number => "a number",
        JsonValueKind.String => "a string",
        JsonValueKind.True or JsonValueKind.False => "a boolean",
        JsonValueKind.Object => "an object",
        JsonValueKind.Array => "an array",
        JsonValueKind.Null => "null",
        _ => "nothing",
    };

    /// <summary>
    /// Type is null on a default value, so it is shown as "(none)".
    /// </summary>
    private InvalidOperationException Mismatch(string wanted) =>
        new($"A sequence value of type '{Type ?? "(none)"}' cannot be read as '{wanted}'.");

    /// <summary>
    /// This uses the registry's JsonOptions, so primitive values are encoded with the same settings
    /// as the registry's complex values.
    /// </summary>
    private static JsonElement Element<T>(T value) =>
        JsonSerializer.SerializeToElement(value, SequenceValueTypeRegistry.JsonOptions);
}
