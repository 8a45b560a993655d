using System.Security.Cryptography;
using System.Text;

namespace IxvoRia.Api.Services;

/// <summary>
/// Deterministic content fingerprint for a photo, used to deduplicate
/// uploads. Built from the file name and key FITS headers rather than as a
/// cryptographic identity — a collision only causes a false duplicate.
/// </summary>
public static class PhotoFingerprint
{
    private static readonly string[] KeyHeaders =
        ["DATE-OBS", "EXPTIME", "IMAGETYP", "FILTER", "INSTRUME", "NAXIS1", "NAXIS2", "GAIN"];

    /// <summary>
    /// Returns null when there are no headers or no DATE-OBS, since without
    /// it the fingerprint would be too coarse to be useful. The caller
    /// should skip dedup in that case.
    /// </summary>
    public static string? Compute(string fileName, List<FitsReader.FitsHeader>? headers)
    {
        // A null return means "don't dedup", not "unique".
        if (headers == null || headers.Count == 0) return null;

        var dateObs = FitsReader.FindHeader(headers, "DATE-OBS")?.Value;
        if (string.IsNullOrWhiteSpace(dateObs)) return null;

        var sb = new StringBuilder();
        // Only the lowercased base name counts, so "A/IMG.fits" and "b\img.fits" match. A newline
        // separates each field so adjacent values can't merge.
        sb.Append(BaseName(fileName)).Append('\n');
        // Every key is written in fixed order, even when absent as "KEY=", so a missing header
        // differs from a reordered one.
        foreach (var key in KeyHeaders)
        {
            var value = FitsReader.FindHeader(headers, key)?.Value;
            sb.Append(key).Append('=').Append(Normalize(key, value)).Append('\n');
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Keeps the first 16 of the 32 SHA-256 bytes, which gives 32 lowercase hex characters.
        return Convert.ToHexString(bytes[..16]).ToLowerInvariant();
    }

    private static string BaseName(string path)
    {
        var idx = path.LastIndexOfAny(['/', '\\']);
        return (idx >= 0 ? path[(idx + 1)..] : path).ToLowerInvariant();
    }

    private static string Normalize(string keyword, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // FITS string values may be quoted and padded. Example: " 'Ha ' " becomes "Ha".
        var trimmed = value.Trim().Trim('\'').Trim();

        // Numeric keys are formatted to canonical form, so "300" and "3.0E2" both become
        // "300.000000". Values that don't parse fall through as text.
        if (keyword is "EXPTIME" or "GAIN" &&
            double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var num))
        {
            return num.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
        }

        return trimmed.ToLowerInvariant();
    }
}
