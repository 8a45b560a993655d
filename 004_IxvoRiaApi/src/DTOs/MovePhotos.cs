/*
 * Response records for a photo move: one describes a conflict with its mismatches and stacks, the
 * other the move's counts.
 */
namespace IxvoRia.Api.DTOs;

public record MoveConflictResponse(
    string Code,
    List<MoveMismatch> Mismatches,
    List<MoveAffectedStack> Stacks,
    bool WillPin,
    int PhotoCount,
    string Message);

public record MovePhotosResponse(
    int Moved,
    int Skipped,
    bool SourceBucketDeleted,
    bool SourceSessionDeleted,
    int FilesRelocated,
    int StackLinksDropped,
    bool Pinned);
