/*
 * Immutable record whose only value is the DryRun flag.
 */
namespace IxvoRia.Api.Services;

public sealed record DuplicateCleanupJob(bool DryRun);
