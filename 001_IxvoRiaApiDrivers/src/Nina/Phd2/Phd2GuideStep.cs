namespace IxvoRia.Api.Drivers.Nina.Phd2;

// One frame's correction, straight off PHD2's GuideStep event. The *Raw distances are
// the guide error in pixels before any filtering.
public sealed record Phd2GuideStep(
    int Frame,
    double RaDistanceRaw,
    double DecDistanceRaw,
    int RaDuration,
    int DecDuration,
    double Snr,
    double Hfd,
    double StarMass,
    double AvgDist);

// A downloaded guide-star patch, unpacked from the base64-encoded ushorts that
// PHD2's get_star_image returns.
public sealed record Phd2StarImage(
    int Frame,
    int Width,
    int Height,
    double StarX,
    double StarY,
    ushort[] Pixels);
