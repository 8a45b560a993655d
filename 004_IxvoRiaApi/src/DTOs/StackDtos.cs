/*
 * Records carrying stack data in and out: processing options for a stack, list rows with
 * missing-calibration flags, and requests that create stacks or attach light, bias and flat
 * buckets by id.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

/// <summary>
/// Parameters with defaults may be omitted; the register settings then stay null.
/// </summary>
public record ProcessStackRequest(
    string StackingMethod,
    double SigmaLow,
    double SigmaHigh,
    string Normalization,
    int? RegisterMinPairs = null,
    int? RegisterMaxStars = null,
    string? RegisterTransform = null,
    bool RegisterNoClamp = false,
    string EdgeCropping = "cog",
    bool OverlapNormalization = false,
    int FeatherPixels = 0,
    bool GraxpertBackgroundExtraction = false);

public record StackListItem(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    int LightEntryCount,
    bool MissingDarks,
    bool MissingBias,
    bool MissingFlats,
    string? TelescopeName,
    string? ProcessingStatus);

/// <summary>
/// Validation rejects a missing or empty Name; LightBucketIds has no such check.
/// </summary>
public record CreateStackRequest(
    [Required, MinLength(1)] string Name,
    List<Guid> LightBucketIds);

public record AddLightEntriesRequest(List<Guid> LightBucketIds);
public record SetSessionBiasRequest(Guid? BiasBucketId);
public record SetFlatRequest(Guid? FlatBucketId);
