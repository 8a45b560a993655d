using System.Text.RegularExpressions;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Parses the leading dotted numbers of a plugin version string (e.g.
/// <c>1.9.4.0 (5c74934e84b41b756e9f4d8a8e19f58b5df33a98)</c>; at most four segments
/// are read) into comparable <see cref="Version"/> values (missing segments treated
/// as 0). Fails soft on malformed or unexpected strings so callers can treat
/// <c>false</c> as "unknown, do not block".
/// </summary>
public static class NinaPluginVersion
{
    private static readonly Regex LeadingNumbers = new(
        @"^\s*(\d{1,9}(?:\.\d{1,9}){0,3})",
        RegexOptions.CultureInvariant);

    public static bool TryParse(string raw, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var m = LeadingNumbers.Match(raw);
        if (!m.Success) return false;

        // The regex caps the match at four segments, so parts never exceeds the array.
        var parts = m.Groups[1].Value.Split('.');
        var ints = new int[4];
        for (int i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None accepts digits only; a nine-digit segment above int.MaxValue fails
            // here, returning false.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out ints[i]))
                return false;
        }

        version = new Version(ints[0], ints[1], ints[2], ints[3]);
        return true;
    }
}
