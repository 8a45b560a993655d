/*
 * Defines the fixed channel catalogue: seven mono filter channels and fifteen one-shot-colour
 * (OSC) combination channels, each with a constant Guid, a code and a sort order. The OSC helpers
 * work only on the code string. IsOscCode gates everything on the "OSC_" prefix. HasBand and
 * ExtractionFor split the code on underscores to find band tokens, and ExtractionFor turns those
 * tokens into an OscExtractionPlan naming a sequence command and the mono channels it yields.
 * OscCodeFor goes the other way, mapping a stored channel Guid back to its OSC code through a
 * dictionary built from All.
 */
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Data;

/// <summary>
/// Stable IDs for the standard astrophotography channel set.
///
/// One-Shot-Color (OSC) cameras — ZWO/QHY/SVBony/ASI... — are a colour
/// sensor with a Bayer array on top, and the filter in front of it is
/// usually a dual/tri/quad-band narrowband affair (L-eXtreme, L-eNhance,
/// L-Quad, Color Magic, SVBony SV220...). So those frames carry an OSC
/// combination code (OSC_RGB, OSC_HA_OIII, ..., OSC_MULTIBAND_OTHER).
/// </summary>
public static class SeededChannels
{
    /// <summary>
    /// Matched ordinally, so the check is case-sensitive: "osc_rgb" is not treated as an OSC code.
    /// </summary>
    public const string OscPrefix = "OSC_";

    /// <summary>
    /// Fallback returned by OscCodeFor. ExtractionFor returns null for it because "RGB" is not a
    /// band token it looks for.
    /// </summary>
    public const string OscRgbCode = "OSC_RGB";
    /// <summary>
    /// Special-cased before any token parsing, both in OscCodeHasHaAndOiii (counted as having Ha
    /// and OIII) and in ExtractionFor (always a colour master).
    /// </summary>
    public const string OscMultibandCode = "OSC_MULTIBAND_OTHER";

    /// <summary>
    /// Appended to descriptions of codes for which ExtractionFor returns null. Only the text ties
    /// the two together, so a new entry must pick the note that matches its ExtractionFor result.
    /// </summary>
    private const string ColourNote = "Frames stay Bayer-matrix CFA and stack to a single debayered colour master.";

    /// <summary>
    /// Appended to descriptions of codes for which ExtractionFor returns a plan, for example
    /// OSC_HA, OSC_OIII_HB and OSC_SII_OIII.
    /// </summary>
    private const string ExtractNote = "Stacking does NOT debayer these frames: the Bayer sub-pixels are split into half-resolution mono band image(s), which stack as ordinary mono channels and feed the normal palettes. No demosaic interpolation smears one line into another.";

    /// <summary>
    /// A null code gives false rather than throwing, so the other helpers that start with this
    /// check are null-tolerant too.
    /// </summary>
    public static bool IsOscCode(string code) =>
        code != null && code.StartsWith(OscPrefix, StringComparison.Ordinal);

    /// <summary>
    /// True for OSC_HA_OIII, OSC_HA_OIII_HB and OSC_HA_OIII_SII_HB by token match, and for
    /// OSC_MULTIBAND_OTHER by the explicit equality, even though that code has no HA or OIII token.
    /// </summary>
    public static bool OscCodeHasHaAndOiii(string code) =>
        IsOscCode(code) && (code == OscMultibandCode || (HasBand(code, "HA") && HasBand(code, "OIII")));

    /// <summary>
    /// Whole-token, case-sensitive match after splitting on '_': "OSC_HA_HB" holds "HA" and "HB"
    /// but not "OIII", and a token such as "HAB" would not count as "HA".
    /// </summary>
    private static bool HasBand(string code, string band) =>
        code.Split('_', StringSplitOptions.RemoveEmptyEntries).Contains(band, StringComparer.Ordinal);

    /// <summary>
    /// Band extraction for an OSC combination code, or null when the frames
    /// stack as a colour master. Ha and SII share the red sub-pixels, so a
    /// code holding both cannot be split.
    /// </summary>
    public static OscExtractionPlan? ExtractionFor(string code)
    {
        // Null and non-OSC codes, including the mono codes such as "Ha", get no plan.
        if (!IsOscCode(code))
            return null;
        // The catch-all has unknown passbands, so it stays a colour master even though
        // OscCodeHasHaAndOiii treats it as dual-band.
        if (code == OscMultibandCode)
            return null;

        // Tokens include "OSC" itself, which matches none of the band names below. "HB" is never
        // checked, so Hb only ever rides along, as in OSC_HA_HB yielding just Ha.
        var bands = code.Split('_', StringSplitOptions.RemoveEmptyEntries);
        var hasHa = bands.Contains("HA", StringComparer.Ordinal);
        var hasSii = bands.Contains("SII", StringComparer.Ordinal);
        var hasOiii = bands.Contains("OIII", StringComparer.Ordinal);

        // Both lines fall in the red sub-pixels, so OSC_HA_SII, OSC_HA_OIII_SII and
        // OSC_HA_OIII_SII_HB all return null here.
        if (hasHa && hasSii)
            return null;

        // Mixed-case "Ha" and "SII" match the mono channel codes in All, not the upper-case tokens
        // of the OSC code.
        var redCode = hasHa ? "Ha" : hasSii ? "SII" : null;
        // Reached by OSC_RGB and OSC_HB, which have no extractable band.
        if (redCode == null && !hasOiii)
            return null;

        // Both sub-pixel groups carry a band: OSC_HA_OIII gives ("seqextract_HaOIII", "Ha",
        // "OIII") and OSC_SII_OIII gives ("seqextract_HaOIII", "SII", "OIII").
        if (redCode != null && hasOiii)
            return new OscExtractionPlan("seqextract_HaOIII", redCode, "OIII");

        // OIII alone still uses the two-band command but keeps only the OIII product. A red band
        // alone (OSC_HA, OSC_SII, OSC_HA_HB) uses "seqextract_Ha" with no OIII product.
        return redCode == null
            ? new OscExtractionPlan("seqextract_HaOIII", null, "OIII")
            : new OscExtractionPlan("seqextract_Ha", redCode, null);
    }

    /// <summary>
    /// At least one channel code is non-null whenever ExtractionFor builds one. A plan built
    /// elsewhere with both null yields no products.
    /// </summary>
    public sealed record OscExtractionPlan(
        string SequenceCommand,
        string? RedChannelCode,
        string? OiiiChannelCode)
    {
        /// <summary>
        /// Fixed regardless of the red channel: an SII plan still pairs SII with "Ha_".
        /// </summary>
        public const string RedFilePrefix = "Ha_";
        public const string OiiiFilePrefix = "OIII_";

        /// <summary>
        /// Lazily yields at most two pairs, red first then OIII. For OSC_SII_OIII it gives ("SII",
        /// "Ha_") then ("OIII", "OIII_").
        /// </summary>
        public IEnumerable<(string ChannelCode, string FilePrefix)> Products
        {
            get
            {
                if (RedChannelCode != null)
                    yield return (RedChannelCode, RedFilePrefix);
                if (OiiiChannelCode != null)
                    yield return (OiiiChannelCode, OiiiFilePrefix);
            }
        }
    }

    /// <summary>Channel code for a frame's OSC combination token.</summary>
    public static string OscCodeFor(Guid? channelId) =>
        channelId is { } id && OscCodeById.TryGetValue(id, out var code) ? code : OscRgbCode;

    /// <summary>
    /// Declared above All on purpose. Static initializers run in textual order, so any Id field
    /// moved below All would still be Guid.Empty when the list is built.
    /// </summary>
    public static readonly Guid LuminanceId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000001");
    public static readonly Guid RedId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000002");
    public static readonly Guid GreenId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000003");
    public static readonly Guid BlueId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000004");
    public static readonly Guid HaId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000005");
    public static readonly Guid OiiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000006");
    public static readonly Guid SiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000007");

    // One-Shot-Color combination tokens.
    public static readonly Guid OscRgbId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000008");
    public static readonly Guid OscHaOiiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000009");
    public static readonly Guid OscHaId = Guid.Parse("a1b2c3d4-0000-4000-8000-00000000000a");
    public static readonly Guid OscOiiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-00000000000b");
    public static readonly Guid OscSiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-00000000000c");
    public static readonly Guid OscHbId = Guid.Parse("a1b2c3d4-0000-4000-8000-00000000000d");
    public static readonly Guid OscSiiOiiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-00000000000e");
    public static readonly Guid OscHaHbId = Guid.Parse("a1b2c3d4-0000-4000-8000-00000000000f");
    public static readonly Guid OscSiiHbId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000010");
    public static readonly Guid OscHaSiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000011");
    public static readonly Guid OscOiiiHbId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000012");
    public static readonly Guid OscHaOiiiSiiId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000013");
    public static readonly Guid OscHaOiiiHbId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000014");
    public static readonly Guid OscHaOiiiSiiHbId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000015");
    public static readonly Guid OscMultibandId = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000016");

    /// <summary>
    /// Codes, Ids and SortOrder values (0 to 21, consecutive) must stay unique. Every entry is
    /// IsValid, and OSC entries are found later only by their "OSC_" code prefix.
    /// </summary>
    public static IReadOnlyList<Channel> All { get; } =
    [
        new Channel { Id = LuminanceId, Code = "L", Name = "Luminance", SortOrder = 0, IsValid = true,
            Description = "Broadband unfiltered light. Captures the full visible spectrum and provides the highest signal-to-noise; combined with R/G/B in LRGB workflows to drive detail and contrast." },
        new Channel { Id = RedId, Code = "R", Name = "Red", SortOrder = 1, IsValid = true,
            Description = "Broadband red-channel filter (~600–700 nm). One of the three primary RGB channels for true-color imaging." },
        new Channel { Id = GreenId, Code = "G", Name = "Green", SortOrder = 2, IsValid = true,
            Description = "Broadband green-channel filter (~500–580 nm). One of the three primary RGB channels for true-color imaging." },
        new Channel { Id = BlueId, Code = "B", Name = "Blue", SortOrder = 3, IsValid = true,
            Description = "Broadband blue-channel filter (~400–500 nm). One of the three primary RGB channels for true-color imaging." },
        new Channel { Id = HaId, Code = "Ha", Name = "Hydrogen Alpha", SortOrder = 4, IsValid = true,
            Description = "Narrowband filter centered on the 656.28 nm hydrogen-alpha emission line. Reveals ionised-hydrogen structure in nebulae; assigned to the green channel in the SHO (Hubble) palette and red in HOO." },
        new Channel { Id = OiiiId, Code = "OIII", Name = "Oxygen III", SortOrder = 5, IsValid = true,
            Description = "Narrowband filter centered on the 500.7/495.9 nm doubly-ionised oxygen emission lines. Reveals planetary nebulae and the bluish cores of emission nebulae; blue in SHO/HOO palettes." },
        new Channel { Id = SiiId, Code = "SII", Name = "Sulfur II", SortOrder = 6, IsValid = true,
            Description = "Narrowband filter centered on the 671.6/673.1 nm singly-ionised sulfur emission lines. Reveals shock fronts and dense regions; red channel in the SHO (Hubble) palette." },

        // ── One-Shot-Color (colour camera + dual/tri/quad-band filter)
        new Channel { Id = OscRgbId, Code = "OSC_RGB", Name = "OSC · RGB", SortOrder = 7, IsValid = true,
            Description = "Ordinary one-shot-color imaging: no filter, or a broadband / light-pollution filter (UV-IR cut, L-Pro, CLS). The colour filter array on the sensor captures the full RGB image in every exposure. This is where an OSC frame lands when its filter isn't mapped to anything more specific. " + ColourNote },
        new Channel { Id = OscHaOiiiId, Code = "OSC_HA_OIII", Name = "OSC · Ha + OIII", SortOrder = 8, IsValid = true,
            Description = "Dual-narrowband filter on a colour camera, passing hydrogen-alpha (656.3 nm) and oxygen-III (500.7/495.9 nm) — by far the most common dual-band: Optolong L-eXtreme and L-Ultimate, IDAS NBZ, Antlia ALP-T, Askar Colour Magic D1, SVBony SV220. " + ExtractNote + " Ha lands in the red sub-pixels and OIII in green/blue, which is what makes the HOO remap possible." },
        new Channel { Id = OscHaId, Code = "OSC_HA", Name = "OSC · Ha", SortOrder = 9, IsValid = true,
            Description = "Single hydrogen-alpha narrowband filter (656.3 nm) on a colour camera. Only the red sub-pixels see meaningful signal. " + ExtractNote },
        new Channel { Id = OscOiiiId, Code = "OSC_OIII", Name = "OSC · OIII", SortOrder = 10, IsValid = true,
            Description = "Single oxygen-III narrowband filter (500.7/495.9 nm) on a colour camera. Signal falls in the green and blue sub-pixels. " + ExtractNote },
        new Channel { Id = OscSiiId, Code = "OSC_SII", Name = "OSC · SII", SortOrder = 11, IsValid = true,
            Description = "Single sulfur-II narrowband filter (671.6/673.1 nm) on a colour camera. Signal falls in the red sub-pixels, close to Ha. " + ExtractNote },
        new Channel { Id = OscHbId, Code = "OSC_HB", Name = "OSC · Hb", SortOrder = 12, IsValid = true,
            Description = "Single hydrogen-beta narrowband filter (486.1 nm) on a colour camera. Signal falls in the blue sub-pixels. " + ColourNote },
        new Channel { Id = OscSiiOiiiId, Code = "OSC_SII_OIII", Name = "OSC · SII + OIII", SortOrder = 13, IsValid = true,
            Description = "Dual-narrowband filter passing sulfur-II (671.6 nm) and oxygen-III (500.7 nm) on a colour camera — the red/blue pairing used as the second half of a two-filter SHO set (e.g. Askar Colour Magic D2 pairs with a Ha+OIII filter). " + ExtractNote },
        new Channel { Id = OscHaHbId, Code = "OSC_HA_HB", Name = "OSC · Ha + Hb", SortOrder = 14, IsValid = true,
            Description = "Dual-narrowband filter passing both hydrogen lines, Ha (656.3 nm) and Hb (486.1 nm), on a colour camera. " + ExtractNote },
        new Channel { Id = OscSiiHbId, Code = "OSC_SII_HB", Name = "OSC · SII + Hb", SortOrder = 15, IsValid = true,
            Description = "Dual-narrowband filter passing sulfur-II (671.6 nm) and hydrogen-beta (486.1 nm) on a colour camera. " + ExtractNote },
        new Channel { Id = OscHaSiiId, Code = "OSC_HA_SII", Name = "OSC · Ha + SII", SortOrder = 16, IsValid = true,
            Description = "Dual-narrowband filter passing hydrogen-alpha (656.3 nm) and sulfur-II (671.6 nm) on a colour camera. Both lines fall in the red sub-pixels and cannot be separated by debayering alone. " + ColourNote },
        new Channel { Id = OscOiiiHbId, Code = "OSC_OIII_HB", Name = "OSC · OIII + Hb", SortOrder = 17, IsValid = true,
            Description = "Dual-narrowband filter passing oxygen-III (500.7 nm) and hydrogen-beta (486.1 nm) on a colour camera — two closely spaced blue-green lines. " + ExtractNote },
        new Channel { Id = OscHaOiiiSiiId, Code = "OSC_HA_OIII_SII", Name = "OSC · Ha + OIII + SII", SortOrder = 18, IsValid = true,
            Description = "Tri-band filter passing the three classic SHO lines — Ha (656.3 nm), OIII (500.7 nm) and SII (671.6 nm) — on a colour camera. " + ColourNote + " Ha and SII share the red sub-pixels, so a true SHO separation is not possible from one frame; an HOO remap is." },
        new Channel { Id = OscHaOiiiHbId, Code = "OSC_HA_OIII_HB", Name = "OSC · Ha + OIII + Hb", SortOrder = 19, IsValid = true,
            Description = "Tri-band filter passing Ha (656.3 nm), OIII (500.7 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-eNhance and Radian Triad class. " + ExtractNote },
        new Channel { Id = OscHaOiiiSiiHbId, Code = "OSC_HA_OIII_SII_HB", Name = "OSC · Ha + OIII + SII + Hb", SortOrder = 20, IsValid = true,
            Description = "Quad-band filter passing Ha (656.3 nm), OIII (500.7 nm), SII (671.6 nm) and Hb (486.1 nm) on a colour camera — the Optolong L-Quad Enhance and Radian Triad Ultra class. " + ColourNote },
        new Channel { Id = OscMultibandId, Code = "OSC_MULTIBAND_OTHER", Name = "OSC · other multiband", SortOrder = 21, IsValid = true,
            Description = "Catch-all for a multiband filter on a colour camera whose passbands aren't one of the listed combinations. " + ColourNote + " Use it so the frames still bucket apart from ordinary RGB captures; the OSC palettes treat it as dual-band-capable." }
    ];

    /// <summary>
    /// Must stay below All, or All is still null when this initializer runs. Duplicate OSC Ids
    /// would throw when ToDictionary builds the map. Mono channel Ids are excluded, so OscCodeFor
    /// maps them to OSC_RGB.
    /// </summary>
    private static readonly Dictionary<Guid, string> OscCodeById = All
        .Where(c => IsOscCode(c.Code))
        .ToDictionary(c => c.Id, c => c.Code);
}
