/*
 * Immutable record pairing a kept path with a removed path, bytes freed, outcome and reason.
 */
namespace IxvoRia.Api.Services;

public sealed record DuplicateCleanupItem(
    string FileName,
    string KeptSourcePath,
    string RemovedSourcePath,
    long BytesFreed,
    bool Removed,
    string Reason);
