/*
 * Reports current and latest versions, update flags, platform and a nullable last-check time.
 */
namespace IxvoRia.Api.DTOs;

public record UpdateStatusResponse(
    string CurrentVersion,
    string LatestVersion,
    bool UpdateAvailable,
    bool CanSelfUpdate,
    string Platform,
    DateTimeOffset? LastCheckedAt);
