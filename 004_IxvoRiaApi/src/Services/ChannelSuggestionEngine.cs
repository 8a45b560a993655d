using IxvoRia.Api.Data;

namespace IxvoRia.Api.Services;

/// <summary>
/// Decides which catalogued channel a discarded frame's filter is likely to belong to.
/// </summary>
public static class ChannelSuggestionEngine
{
    // The catalogue's own codes for the names filters are most often called by.
    // Compared ignoring case.
    static readonly Dictionary<string, string> FullNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Luminance"] = "L",
        ["Lum"] = "L",
        ["Red"] = "R",
        ["Green"] = "G",
        ["Blue"] = "B",
        ["Hydrogen Alpha"] = "Ha",
        ["Hydrogen-Alpha"] = "Ha",
        ["H-Alpha"] = "Ha",
        ["HAlpha"] = "Ha",
        ["Sulfur II"] = "SII",
        ["Sulphur II"] = "SII",
        ["Sulfur"] = "SII",
        ["Sulphur"] = "SII",
        ["Oxygen III"] = "OIII",
        ["Oxygen"] = "OIII",
        // Filters sold for one-shot colour cameras, by the bands they pass.
        ["L-Pro"] = "OSC_RGB",
        ["LPro"] = "OSC_RGB",
        ["UV-IR Cut"] = "OSC_RGB",
        ["UV/IR Cut"] = "OSC_RGB",
        ["UHC"] = "OSC_RGB",
        ["CLS"] = "OSC_RGB",
        ["L-eXtreme"] = "OSC_HA_OIII",
        ["LeXtreme"] = "OSC_HA_OIII",
        ["L-Ultimate"] = "OSC_HA_OIII",
        ["LUltimate"] = "OSC_HA_OIII",
        ["NBZ"] = "OSC_HA_OIII",
        ["NBZ-II"] = "OSC_HA_OIII",
        ["ALP-T"] = "OSC_HA_OIII",
        ["SV220"] = "OSC_HA_OIII",
        ["Duo-Band"] = "OSC_HA_OIII",
        ["DuoBand"] = "OSC_HA_OIII",
        ["Dual-Band"] = "OSC_HA_OIII",
        ["DualBand"] = "OSC_HA_OIII",
        ["Dualband"] = "OSC_HA_OIII",
        ["L-eNhance"] = "OSC_HA_OIII_HB",
        ["LEnhance"] = "OSC_HA_OIII_HB",
        ["Triad"] = "OSC_HA_OIII_HB",
        ["Tri-Band"] = "OSC_HA_OIII_HB",
        ["TriBand"] = "OSC_HA_OIII_HB",
        ["Triband"] = "OSC_HA_OIII_HB",
        ["L-Quad Enhance"] = "OSC_HA_OIII_SII_HB",
        ["L-Quad"] = "OSC_HA_OIII_SII_HB",
        ["Triad Ultra"] = "OSC_HA_OIII_SII_HB",
        ["Quad-Band"] = "OSC_HA_OIII_SII_HB",
        ["QuadBand"] = "OSC_HA_OIII_SII_HB",
        ["Quadband"] = "OSC_HA_OIII_SII_HB",
    };

    // Built from the catalogue itself so a channel added there is suggested here without
    // anything needing to be remembered.
    static readonly Dictionary<string, string> ChannelCodes = SeededChannels.All
        .Where(c => c.Code is not null)
        .ToDictionary(c => c.Code!, c => c.Code!, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The channel code a filter name appears to be for, or null when nothing in the
    /// catalogue is likely.
    /// </summary>
    public static string? Suggest(string filter)
    {
        // Empty or blank names have nothing to match against.
        if (string.IsNullOrWhiteSpace(filter))
        {
            return null;
        }

        // A known full name is an exact answer; nothing below can contradict it.
        if (FullNames.TryGetValue(filter, out var named))
        {
            return named;
        }

        // Only after the full names fail is the filter put through the alias normaliser and looked
        // up against the catalogue codes, ignoring case.
        var normalized = FilterAliases.Normalize(filter);
        // The code returned is the catalogue's own spelling, not the casing the filter was written
        // in.
        return ChannelCodes.TryGetValue(normalized, out var code) ? code : null;
    }
}
