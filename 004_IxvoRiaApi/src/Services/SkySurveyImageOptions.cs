/*
 * Settings for fetching and caching one whole-sky survey JPEG: fixed pixel size, cached file name,
 * source request and cache locations.
 */
namespace IxvoRia.Api.Services;

public sealed class SkySurveyImageOptions
{
    public const int ImageWidth = 4096;
    public const int ImageHeight = 2048;
    public const string FileName = "dss2-color-car-4096x2048-v1.jpg";
    public const int CutoutSize = 768;

    /// <summary>
    /// The query reuses ImageWidth and ImageHeight, so the requested image size follows those
    /// constants.
    /// </summary>
    public Uri SourceUri { get; init; } = new(
        "https://alasky.cds.unistra.fr/hips-image-services/hips2fits" +
        $"?hips=CDS%2FP%2FDSS2%2Fcolor&width={ImageWidth}&height={ImageHeight}" +
        "&ra=0&dec=0&coordsys=icrs&fov=360&projection=CAR&format=jpg");

    public string CacheDirectory { get; init; } = string.Empty;
    public string? CataloguePath { get; init; }
}
