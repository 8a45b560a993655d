using System;
using System.Linq;
using System.Text.Json;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// One item of an INDIGO property: its name and the JSON value the server sends for it. A
/// switch's value is a JSON boolean (<see cref="AsSwitch"/>), a number's is a JSON number or a string that
/// parses as one (<see cref="AsNumber"/>) — real INDIGO servers send a number item as a quoted string, so
/// reading it with <c>GetDouble</c> alone would take the reported value for zero. Target/Min/Max carry the
/// set-point and range a driver exposes for that item.
/// </summary>
public sealed record IndigoItem(
    string Name,
    JsonElement Value,
    double? Target = null,
    double? Min = null,
    double? Max = null)
{
    /// <summary>The item's value read as a number, or NaN when it is not one.</summary>
    public double AsNumber() =>
        Value.ValueKind switch
        {
            JsonValueKind.Number => Value.GetDouble(),
            JsonValueKind.String when double.TryParse(Value.GetString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => double.NaN,
        };

    /// <summary>
    /// The item's value read as the On/Off of an INDIGO switch, which a driver reports either as a
    /// JSON boolean or as the string "On"/"Off".
    /// </summary>
    public bool AsSwitch() =>
        Value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => string.Equals(Value.GetString(), "On", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

    /// <summary>The item's value read as text, or null when it is not a string.</summary>
    public string? AsText() => Value.ValueKind == JsonValueKind.String ? Value.GetString() : null;
}
