/*
 * Record holding group, removed and skipped counts, bytes freed, a DryRun flag and a mutable list
 * of item details.
 */
using System.Collections.Generic;

namespace IxvoRia.Api.Services;

public sealed record DuplicateCleanupReport(
    bool DryRun,
    int GroupsWithDuplicates,
    int Removed,
    int Skipped,
    long BytesFreed,
    List<DuplicateCleanupItem> Items);
