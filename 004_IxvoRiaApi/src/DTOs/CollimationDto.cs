namespace IxvoRia.Api.DTOs;

/// <summary>
/// 閉ループ・コリメーションウィザードのライブ状態（クライアント向け）。
/// </summary>
public record CollimationStateDto(
    Guid TelescopeId,
    string TelescopeName,
    string Phase,
    int Round,
    int ScrewCount,
    IReadOnlyList<FocusSampleDto> FocusSamples,
    int? BestFocusPosition,
    double? BestHfr,
    int? DefocusTarget,
    CollimationMeasurementDto? Measurement,
    CollimationInstructionDto Instruction,
    string Message,
    int PreviewSeq = 0,
    IReadOnlyList<CollimationPreviewBoxDto>? PreviewBoxes = null,
    bool HasStarPreview = false,
    CollimationPreviewZoneDto? CenterZone = null,
    bool HasStarBreakPreview = false,
    IReadOnlyList<CollimationFieldLineDto>? FieldLines = null,
    CollimationFieldPointDto? FieldIntersection = null,
    string? FocusAdvice = null,
    CollimationStarFitDto? StarFit = null,
    CollimationTiltDto? Tilt = null,
    bool IsMock = false,
    string DefocusDirection = "Inward");

/// <summary>光軸ずれ（傾き）の計測結果。</summary>
public record CollimationTiltDto(double TiltArcmin, double TiltSigmaArcmin, double AxisOffsetMm);
