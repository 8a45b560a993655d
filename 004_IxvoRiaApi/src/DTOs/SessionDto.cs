/*
 * Request and result records for session operations; every request field except the merge source
 * is nullable.
 */
using System.ComponentModel.DataAnnotations;

namespace IxvoRia.Api.DTOs;

public record CompleteSessionRequest(string? Notes);
public record SetDefaultBiasRequest(Guid? BiasBucketId);
public record SetSessionBiasForGainRequest(int? Gain, Guid? BucketId);
public record SetBucketTargetRequest(int? TargetPhotos);
public record MergeSessionRequest(Guid SourceSessionId);
/// <summary>
/// StarCount and CapturedAt are nullable, so a reference photo may lack either value.
/// </summary>
public record SessionReferenceCoordinatesDto(Guid PhotoId, string FileName, double RaHours, double DecDegrees, int? StarCount, DateTimeOffset? CapturedAt);
