/*
 * Records shaping calibration results for responses: a CalibrationResponse splits sessions into
 * dark, flat and bias lists, each session nests its buckets, and each bucket carries per-status
 * photo counts plus master information.
 */
using IxvoRia.Api.Models;

namespace IxvoRia.Api.DTOs;

public record CalibrationResponse(
	List<CalibrationSessionResponse> Dark,
	List<CalibrationSessionResponse> Flat,
	List<CalibrationSessionResponse> Bias
);

/// <summary>
/// TelescopeId is last and defaults to null, so callers may omit it.
/// </summary>
public record CalibrationSessionResponse(
	Guid Id,
	string TelescopeName,
	string SpaceObjectName,
	SessionStatus Status,
	DateTimeOffset StartedAt,
	DateTimeOffset? CompletedAt,
	int TotalPhotos,
	int DownloadedPhotos,
	CalibrationBookmark DefaultBiasBucket,
	List<CalibrationBucketResponse> Buckets,
	Guid? TelescopeId = null
);

/// <summary>
/// Channel is optional and defaults to null; null Temperature or Gain sit beside their own lock
/// flags.
/// </summary>
public record CalibrationBucketResponse(
	Guid Id,
	string? Filter,
	double ExposureSeconds,
	int? Temperature,
	bool IsTemperatureLocked,
	int? Gain,
	bool IsGainLocked,
	int TotalPhotos,
	int DownloadedPhotos,
	int PendingPhotos,
	int FailedPhotos,
	int ApprovedPhotos,
	int RejectedPhotos,
	MasterInfo Master,
	ChannelInfo? Channel = null
);
