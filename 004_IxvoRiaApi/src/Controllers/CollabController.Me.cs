/*
 * Immutable positional records carrying session and bucket upserts, upload setup and a
 * collaborator summary through the API.
 */
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Services;
using IxvoRia.FeatureFlags;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Only ExternalId is non-nullable; name, coordinates and status may be omitted.
/// </summary>
public sealed record UpsertSessionRequest(
    string ExternalId,
    string? ObjectName,
    double? RaDegrees,
    double? DecDegrees,
    string? Status);

public sealed record UpsertSessionResponse(Guid SessionId);

/// <summary>
/// Besides ExternalId, PhotoType and ExposureSeconds are required; camera settings and target count
/// are nullable.
/// </summary>
public sealed record UpsertBucketRequest(
    string ExternalId,
    string PhotoType,
    string? ChannelCode,
    string? Filter,
    double ExposureSeconds,
    int? Temperature,
    int? Gain,
    int? TargetPhotos);

public sealed record UpsertBucketResponse(Guid BucketId);

/// <summary>
/// ExternalId defaults to null, so constructors may omit it.
/// </summary>
public sealed record CollabMeUploadInitRequest(
    Guid TargetBucketId,
    List<InitUploadFileRequest> Files,
    string? ExternalId = null);

public sealed record CollaboratorMeDto(
    string DisplayName,
    string? TelescopeName,
    string ProjectName,
    string? HostDisplayName,
    string TargetObjectName,
    List<SessionResponse> Sessions,
    string? ApplicationStatus,
    string? ApplicationDeclineReason,
    string SubmissionStatus,
    string? ContributorType);
