namespace IxvoRia.Api.Services;

/// <summary>
/// Folds the spellings capture software writes for a filter onto the channel codes
/// ("H", "HA", "H-alpha" → "Ha"; "O3" → "OIII"; "Lum" → "L" …).
/// </summary>
public static class FilterAliases
{
    static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["L"] = "L", ["Lum"] = "L", ["Luminance"] = "L", ["Clear"] = "L",
        ["R"] = "R", ["Red"] = "R",
        ["G"] = "G", ["Green"] = "G",
        ["B"] = "B", ["Blue"] = "B",
        ["H"] = "Ha", ["Ha"] = "Ha", ["Halpha"] = "Ha", ["H-alpha"] = "Ha", ["H_alpha"] = "Ha",
        ["O"] = "OIII", ["O3"] = "OIII", ["OIII"] = "OIII", ["O-III"] = "OIII",
        ["S"] = "SII", ["S2"] = "SII", ["SII"] = "SII", ["S-II"] = "SII",
        ["Hb"] = "Hb", ["Hbeta"] = "Hb", ["H-beta"] = "Hb",
    };

    /// <summary>The canonical code for a known spelling; any other name comes back trimmed.</summary>
    public static string Normalize(string filter)
    {
        string trimmed = filter.Trim();
        return Aliases.TryGetValue(trimmed, out string? code) ? code : trimmed;
    }

    /// <summary>Whether the name is a spelling of a known filter.</summary>
    public static bool IsKnown(string filter) => Aliases.ContainsKey(filter.Trim());
}
