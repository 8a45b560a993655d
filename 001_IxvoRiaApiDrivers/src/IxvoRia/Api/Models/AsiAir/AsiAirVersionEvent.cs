/*
 * Maps JSON event messages onto typed properties through System.Text.Json property names. One
 * class carries a server and firmware version, each as both a string and an integer. The other
 * carries one guide step: raw and guide distances in RA and Dec, pulse durations and directions,
 * and star figures. Settle and dither flags arrive as integers and are exposed as booleans that
 * are computed on read and kept out of serialization.
 */
using System.Text.Json.Serialization;

namespace IxvoRia.Api.Models.AsiAir;

public sealed class AsiAirVersionEvent
{
    [JsonPropertyName("Event")]
    public string? Event { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("svr_ver_string")]
    public string? SvrVerString { get; set; }

    [JsonPropertyName("svr_ver_int")]
    public int? SvrVerInt { get; set; }

    [JsonPropertyName("firmware_ver_string")]
    public string? FirmwareVerString { get; set; }

    [JsonPropertyName("firmware_ver_int")]
    public int? FirmwareVerInt { get; set; }
}

public sealed class GuideStepEvent
{
    [JsonPropertyName("Event")]
    public string? Event { get; set; }

    [JsonPropertyName("Timestamp")]
    public string? Timestamp { get; set; }

    [JsonPropertyName("Frame")]
    public int Frame { get; set; }

    [JsonPropertyName("Time")]
    public double Time { get; set; }

    [JsonPropertyName("Mount")]
    public string? Mount { get; set; }

    [JsonPropertyName("dx")]
    public double Dx { get; set; }

    [JsonPropertyName("dy")]
    public double Dy { get; set; }

    [JsonPropertyName("RADistanceRaw")]
    public double RaDistanceRaw { get; set; }

    [JsonPropertyName("DECDistanceRaw")]
    public double DecDistanceRaw { get; set; }

    [JsonPropertyName("RADistanceGuide")]
    public double RaDistanceGuide { get; set; }

    [JsonPropertyName("DECDistanceGuide")]
    public double DecDistanceGuide { get; set; }

    /// <summary>
    /// Nullable so that a missing key leaves null rather than 0; the same holds for DECDuration and
    /// the star figures below.
    /// </summary>
    [JsonPropertyName("RADuration")]
    public int? RaDuration { get; set; }

    [JsonPropertyName("RADirection")]
    public string? RaDirection { get; set; }

    [JsonPropertyName("DECDuration")]
    public int? DecDuration { get; set; }

    [JsonPropertyName("DECDirection")]
    public string? DecDirection { get; set; }

    /// <summary>
    /// Read as a number, not a JSON boolean; IsSettle below treats any nonzero value as true, so 2
    /// or -1 also count as settling.
    /// </summary>
    [JsonPropertyName("IsSettle")]
    public int IsSettleInt { get; set; }

    [JsonPropertyName("IsDither")]
    public int IsDitherInt { get; set; }

    [JsonPropertyName("StarMass")]
    public double? StarMass { get; set; }

    [JsonPropertyName("SNR")]
    public double? Snr { get; set; }

    [JsonPropertyName("AvgDist")]
    public double? AvgDist { get; set; }

    /// <summary>
    /// Computed from IsSettleInt on each read and ignored by the serializer, so it is never written
    /// out and can only change through the integer.
    /// </summary>
    [JsonIgnore]
    public bool IsSettle => IsSettleInt != 0;

    [JsonIgnore]
    public bool IsDither => IsDitherInt != 0;
}
