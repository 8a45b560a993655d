/*
 * Parses a JSON description of an automation into an immutable schema of parameters, modes and
 * license state, which RcAstroArguments.Build then reads. A "parameters" array is required;
 * "modes" and "license" are optional, and malformed entries are skipped rather than rejected.
 * Every JsonElement kept is cloned, so the schema stays usable after the source document is
 * disposed.
 */
using System.Text.Json;

namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// A named mode of an automation: its label, the flag that selects it and the parameter values it pins.
/// </summary>
public sealed record RcAstroMode(
    string Name,
    string Label,
    string Flag,
    IReadOnlyDictionary<string, JsonElement> Pins);

/// <summary>
/// Instances come only from Parse, because the constructor is private.
/// </summary>
public sealed class RcAstroSchema
{
    private RcAstroSchema(
        JsonElement document,
        string key,
        string name,
        double schemaVersion,
        IReadOnlyList<RcAstroParameter> parameters,
        IReadOnlyList<RcAstroMode> modes,
        bool? licensed,
        string? licenseMessage)
    {
        Document = document;
        Key = key;
        Name = name;
        SchemaVersion = schemaVersion;
        Parameters = parameters;
        Modes = modes;
        Licensed = licensed;
        LicenseMessage = licenseMessage;
    }

    public JsonElement Document { get; }
    public string Key { get; }
    public string Name { get; }
    public double SchemaVersion { get; }
    public IReadOnlyList<RcAstroParameter> Parameters { get; }
    public IReadOnlyList<RcAstroMode> Modes { get; }

    /// <summary>
    /// Null when there is no license object or its "valid" member is not a JSON boolean, which
    /// keeps "unknown" apart from "invalid".
    /// </summary>
    public bool? Licensed { get; }

    public string? LicenseMessage { get; }

    public static RcAstroSchema Parse(JsonElement document, string fallbackKey)
    {
        // A missing, non-object document or a missing "parameters" array fails the whole parse.
        if (document.ValueKind != JsonValueKind.Object ||
            !document.TryGetProperty("parameters", out var parameters) ||
            parameters.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("rc-astro did not describe this product's parameters.");
        }

        var rows = new List<RcAstroParameter>();
        foreach (var element in parameters.EnumerateArray())
        {
            var name = RcAstroEvent.Text(element, "name");
            // Parameter entries without a name are dropped silently.
            if (string.IsNullOrEmpty(name)) continue;
            // Label falls back to the name and type to "float"; precision defaults to 2 and is
            // truncated and clamped to 0–9 (2.7 → 2, 12 → 9); guiOnly is set only by a literal
            // JSON true.
            rows.Add(new RcAstroParameter(
                name,
                RcAstroEvent.Text(element, "label") ?? name,
                RcAstroEvent.Text(element, "flag"),
                RcAstroEvent.Text(element, "type") ?? "float",
                Math.Clamp((int)(RcAstroEvent.Number(element, "precision") ?? 2), 0, 9),
                element.TryGetProperty("default", out var def) ? def.Clone() : null,
                RcAstroEvent.Number(element, "min"),
                RcAstroEvent.Number(element, "max"),
                RcAstroEvent.Text(element, "visibleIf"),
                RcAstroEvent.Text(element, "disabledIf"),
                element.TryGetProperty("guiOnly", out var guiOnly) && guiOnly.ValueKind == JsonValueKind.True));
        }

        var modes = new List<RcAstroMode>();
        if (document.TryGetProperty("modes", out var modeList) && modeList.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in modeList.EnumerateArray())
            {
                var name = RcAstroEvent.Text(element, "name");
                var flag = RcAstroEvent.Text(element, "flag");
                // A mode needs both a name and a flag, or it is skipped.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(flag)) continue;
                var pins = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                // Pins are read only from a JSON object; for a repeated property name, the last
                // one wins.
                if (element.TryGetProperty("pins", out var pinsElement) && pinsElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var pin in pinsElement.EnumerateObject())
                    {
                        pins[pin.Name] = pin.Value.Clone();
                    }
                }
                modes.Add(new RcAstroMode(name, RcAstroEvent.Text(element, "label") ?? name, flag, pins));
            }
        }

        var licensed = default(bool?);
        string? licenseMessage = null;
        if (document.TryGetProperty("license", out var license) && license.ValueKind == JsonValueKind.Object)
        {
            if (license.TryGetProperty("valid", out var valid) &&
                (valid.ValueKind == JsonValueKind.True || valid.ValueKind == JsonValueKind.False))
            {
                licensed = valid.GetBoolean();
            }
            // The message is read even when "valid" is absent.
            licenseMessage = RcAstroEvent.Text(license, "message");
        }

        // The name falls back from displayName to name to fallbackKey, and schemaVersion is 0 when
        // absent.
        return new RcAstroSchema(
            document.Clone(),
            RcAstroEvent.Text(document, "key") ?? fallbackKey,
            RcAstroEvent.Text(document, "displayName") ?? RcAstroEvent.Text(document, "name") ?? fallbackKey,
            RcAstroEvent.Number(document, "schemaVersion") ?? 0,
            rows,
            modes,
            licensed,
            licenseMessage);
    }
}
