/*
 * Unit tests for two services built without a container. StoragePathResolver is given a fixed base
 * folder under the temp directory, and its mapping is checked in both directions.
 * FilenameParserService is fed sample capture file names, and the tests check the frame type,
 * target, filter, exposure, gain and temperature it reads from each name. Every expected path is
 * built with the platform's directory separator, so the same cases pass on Windows and Unix.
 */
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Options;

namespace IxvoRia.Tests.Services;

/// <summary>StoragePathResolver: stored paths are relative to the download base path.</summary>
public class CoreStoragePathResolverTests
{
    /// <summary>
    /// Fixed base folder that every expected path is built from. The folder is never created,
    /// because the resolver only works on path strings here.
    /// </summary>
    private static readonly string Base = Path.Combine(Path.GetTempPath(), "ixv-base");
    /// <summary>
    /// One shared resolver serves every test, which is harmless because the tests only call its
    /// mapping methods.
    /// </summary>
    private static readonly StoragePathResolver Resolver = new(Options.Create(new AppSettings { DownloadBasePath = Base }));

    /// <summary>
    /// A null or empty stored path gives null rather than the base folder. A relative path is
    /// joined under the base.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("", null)]
    [InlineData("telescopes/a.fit", "BASE/telescopes/a.fit")]
    public void ToAbsolute_maps_relative_paths_under_the_base(string? stored, string? expected) =>
        Assert.Equal(expected?.Replace("BASE", Base).Replace('/', Path.DirectorySeparatorChar),
            Resolver.ToAbsolute(stored?.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    /// A rooted path that lies outside the base comes back unchanged.
    /// </summary>
    [Fact]
    public void ToAbsolute_keeps_rooted_paths() =>
        Assert.Equal(Path.Combine(Path.GetTempPath(), "elsewhere.fit"), Resolver.ToAbsolute(Path.Combine(Path.GetTempPath(), "elsewhere.fit")));

    /// <summary>
    /// The second case starts with the base folder's name plus an extra character, so it lies
    /// outside the base. It must stay whole, which shows the prefix is only stripped at a folder
    /// boundary.
    /// </summary>
    [Theory]
    [InlineData("BASE/telescopes/a.fit", "telescopes/a.fit")]
    [InlineData("BASE2/a.fit", "BASE2/a.fit")]
    public void ToRelative_strips_only_the_base_folder(string absolute, string expected)
    {
        // Expands the BASE marker and uses native separators so both sides of the comparison match
        // on any platform.
        string Local(string p) => p.Replace("BASE", Base).Replace('/', Path.DirectorySeparatorChar);
        Assert.Equal(Local(expected), Resolver.ToRelative(Local(absolute)));
    }
}

/// <summary>FilenameParserService: frame type, target, filter, exposure, gain and temperature from capture names.</summary>
public class CoreFilenameParserTests
{
    /// <summary>
    /// A fresh parser for each test, since xUnit creates a new class instance per case.
    /// </summary>
    private readonly FilenameParserService _parser = new();

    /// <summary>
    /// The target is the part after the frame type, and only in Light frames here. "Light_300.0s…"
    /// has a number in that place, so it yields no target.
    /// </summary>
    [Theory]
    [InlineData("Light_M31_300.0s_Bin1_Ha_gain100_20231015-220312_-10.0C_0001.fit", PhotoType.Light, "M31")]
    [InlineData("Flat_12.5ms_Bin1_L_gain0_0001.fits", PhotoType.Flat, null)]
    [InlineData("Bias_1.0ms_Bin1_gain100_0003.fit", PhotoType.Bias, null)]
    [InlineData("Light_300.0s_Bin1_gain100_0001.fit", PhotoType.Light, null)]
    public void Parse_reads_frame_type_and_target(string name, PhotoType type, string? target)
    {
        // Parse returns null when no frame type is recognised, so the NotNull check guards the
        // dereference below.
        var parsed = _parser.Parse(name);
        Assert.NotNull(parsed);
        Assert.Equal(type, parsed!.PhotoType);
        Assert.Equal(target, parsed.ObjectName);
    }

    /// <summary>
    /// "IMG_0042" starts with no known frame type, so there is nothing to parse.
    /// </summary>
    [Fact]
    public void Parse_gives_null_without_a_frame_type() => Assert.Null(_parser.Parse("IMG_0042.fits"));

    /// <summary>
    /// Worked cases. "12.5ms" becomes 0.0125 s. "O3" is reported as "OIII". "-9.6C" becomes -10, so
    /// the temperature is rounded to a whole number. A missing filter gives "None", and a name with
    /// no settings gives 0 s with null gain and temperature.
    /// </summary>
    [Theory]
    [InlineData("Light_M31_300.0s_Bin1_Ha_gain100_20231015-220312_-10.0C_0001.fit", "Ha", 300.0, 100, -10)]
    [InlineData("Flat_12.5ms_Bin1_L_gain0_0001.fits", "L", 0.0125, 0, null)]
    [InlineData("Light_B33_120s_Bin1_O3_gain139_-9.6C_0007.fit", "OIII", 120.0, 139, -10)]
    [InlineData("Light_NGC7000_60s_Bin1_0001.fit", "None", 60.0, null, null)]
    [InlineData("Dark_unknown.fit", "None", 0.0, null, null)]
    public void ParseFilterAndExposure_reads_capture_settings(string name, string filter, double exposure, int? gain, int? temperature)
    {
        // Unlike Parse, this returns a result even for names with no frame type.
        var parsed = _parser.ParseFilterAndExposure(name);
        Assert.Equal(filter, parsed.Filter);
        // The values are compared to six decimal places, so the millisecond conversion may carry
        // floating-point error.
        Assert.Equal(exposure, parsed.ExposureSeconds, 6);
        Assert.Equal(gain, parsed.Gain);
        Assert.Equal(temperature, parsed.Temperature);
    }
}
