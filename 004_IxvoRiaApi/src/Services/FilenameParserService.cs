using System.Globalization;
using System.Text.RegularExpressions;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// What a capture's file name says about it: frame type and target (<see cref="IFilenameParserService.Parse"/>),
/// filter, exposure, gain and sensor temperature (<see cref="IFilenameParserService.ParseFilterAndExposure"/>).
/// </summary>
public interface IFilenameParserService
{
    /// <summary>Frame type and object name; null when the name carries no frame type.</summary>
    ParsedFilename? Parse(string fileName);

    /// <summary>Filter ("None" when none is named), exposure in seconds (0 when none), gain and temperature.</summary>
    FilterExposure ParseFilterAndExposure(string fileName);
}

/// <summary>Frame type and object name read from a file name.</summary>
public sealed record ParsedFilename(PhotoType PhotoType, string? ObjectName);

/// <summary>Capture settings read from a file name.</summary>
public sealed record FilterExposure(string Filter, double ExposureSeconds, int? Gain, int? Temperature);

/// <summary>
/// Parses underscore-separated capture names such as
/// <c>Light_M31_300.0s_Bin1_Ha_gain100_20231015-220312_-10.0C_0001.fit</c> or
/// <c>Flat_12.5ms_Bin1_L_gain0_0001.fits</c>.
/// </summary>
public sealed partial class FilenameParserService : IFilenameParserService
{
    [GeneratedRegex(@"^(\d+(?:\.\d+)?)(ms|s|sec)$", RegexOptions.IgnoreCase)]
    private static partial Regex ExposureToken();

    [GeneratedRegex(@"^gain(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex GainToken();

    [GeneratedRegex(@"^(-?\d+(?:\.\d+)?)C$", RegexOptions.IgnoreCase)]
    private static partial Regex TemperatureToken();

    public ParsedFilename? Parse(string fileName)
    {
        string[] tokens = Tokens(fileName);
        for (int i = 0; i < tokens.Length; i++)
        {
            if (!TryPhotoType(tokens[i], out PhotoType type)) continue;
            // Only lights name a target: the token after the frame type, unless it is a setting.
            string? objectName = null;
            if (type == PhotoType.Light && i + 1 < tokens.Length && !IsSetting(tokens[i + 1]))
                objectName = tokens[i + 1];
            return new ParsedFilename(type, objectName);
        }
        return null;
    }

    public FilterExposure ParseFilterAndExposure(string fileName)
    {
        string[] tokens = Tokens(fileName);
        string filter = "None";
        double exposure = 0;
        int? gain = null, temperature = null;
        bool filterFound = false;
        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i];
            if (ExposureToken().Match(token) is { Success: true } e)
            {
                if (exposure == 0)
                {
                    double value = double.Parse(e.Groups[1].Value, CultureInfo.InvariantCulture);
                    exposure = e.Groups[2].Value.Equals("ms", StringComparison.OrdinalIgnoreCase) ? value / 1000.0 : value;
                }
            }
            else if (GainToken().Match(token) is { Success: true } g)
                gain ??= int.Parse(g.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (TemperatureToken().Match(token) is { Success: true } t)
                temperature ??= (int)Math.Round(double.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero);
            // The token after a light's frame type is the target, never the filter ("Light_B33_…").
            else if (!filterFound && FilterAliases.IsKnown(token)
                     && !(i > 0 && TryPhotoType(tokens[i - 1], out PhotoType prev) && prev == PhotoType.Light))
            {
                filter = FilterAliases.Normalize(token);
                filterFound = true;
            }
        }
        return new FilterExposure(filter, exposure, gain, temperature);
    }

    private static string[] Tokens(string fileName) =>
        Path.GetFileNameWithoutExtension(fileName).Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool TryPhotoType(string token, out PhotoType type)
    {
        switch (token.ToUpperInvariant())
        {
            case "LIGHT": type = PhotoType.Light; return true;
            case "DARK": type = PhotoType.Dark; return true;
            case "FLAT": type = PhotoType.Flat; return true;
            case "BIAS": case "OFFSET": type = PhotoType.Bias; return true;
            default: type = default; return false;
        }
    }

    private static bool IsSetting(string token) =>
        ExposureToken().IsMatch(token) || GainToken().IsMatch(token) || TemperatureToken().IsMatch(token)
        || token.StartsWith("Bin", StringComparison.OrdinalIgnoreCase) && token.Length > 3 && char.IsDigit(token[3]);
}
