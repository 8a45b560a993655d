/*
 * Immutable option records whose positional parameters take the shown defaults when a caller omits
 * them; the parameterless records hold no settings.
 */
using System.Collections.Generic;

namespace IxvoRia.Api.DTOs;

public record ScnrOptions(int Type = 0, double Amount = 0.5);
public record SaturationOptions(double Amount = 0.3);
/// <summary>
/// Only Catalog has a non-null default.
/// </summary>
public record ColorCalibrationOptions(
    string? OscSensor = null,
    string? OscFilter = null,
    string? OscLpf = null,
    string? WhiteRef = null,
    string? Catalog = "gaia");
public record UnclipStarsOptions();
public record GraxpertBackgroundExtractionOptions();
public record CropOptions(string Unit = "percent", double Value = 0);
public record SkyBackgroundNormalizationOptions(double Amount = 1);
public record HighlightProtectionOptions(double Amount = 1);
public record BlackPointOptions(double Amount = 1, bool KeepColours = false);
public record Rotate180Options();
public record DustLaneOptions(string Level = "Mild");
/// <summary>
/// Values keeps each entry as an unparsed JSON element, so any JSON value type fits; Values and
/// Mode both default to null.
/// </summary>
public record RcAstroToolOptions(Dictionary<string, System.Text.Json.JsonElement>? Values = null, string? Mode = null);
