// Stands in for tusdotnet.Models.Metadata of the tusdotnet package: one Upload-Metadata value.
using System.Text;

namespace tusdotnet.Models;

/// <summary>One value of the Upload-Metadata header (base64 on the wire).</summary>
public sealed class Metadata
{
    private readonly byte[] _bytes;

    private Metadata(byte[] bytes) => _bytes = bytes;

    public byte[] GetBytes() => _bytes;

    public string GetString(Encoding encoding) => encoding.GetString(_bytes);

    /// <summary>
    /// Parses "key base64,key2 base64,key3" (tus 1.0). Returns null when the header is malformed:
    /// an empty or repeated key, a key with spaces or commas, or a value that is not base64.
    /// </summary>
    public static Dictionary<string, Metadata>? Parse(string? header)
    {
        var result = new Dictionary<string, Metadata>();
        if (string.IsNullOrWhiteSpace(header)) return result;
        foreach (var pair in header.Split(','))
        {
            var parts = pair.Trim().Split(' ');
            if (parts.Length > 2 || parts[0].Length == 0 || result.ContainsKey(parts[0])) return null;
            byte[] value;
            try { value = parts.Length == 2 ? Convert.FromBase64String(parts[1]) : []; }
            catch (FormatException) { return null; }
            result[parts[0]] = new Metadata(value);
        }
        return result;
    }
}
