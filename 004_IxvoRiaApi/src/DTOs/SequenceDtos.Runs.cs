/*
 * Request and response records for sequence runs: per-step photo summaries, run detail with its
 * definition snapshot, the start request, and debug breakpoint, frame and evaluate payloads.
 */
using IxvoRia.Api.Models;
using IxvoRia.Api.Services.Sequencing.Debugging;
using System.Text.Json;

namespace IxvoRia.Api.DTOs;

public record SequenceStepPhotoDto(
    Guid Id,
    string FileName,
    DateTimeOffset? CapturedAt,
    DateTimeOffset DiscoveredAt,
    bool HasPreview,
    bool IsDownloaded,
    DownloadStatus DownloadStatus,
    ThumbnailStatus ThumbnailStatus);

/// <summary>
/// Watchers defaults to null, so it can be left out when building the record.
/// </summary>
public record SequenceInstanceDetailDto(
    SequenceInstanceDto Instance,
    string DefinitionSnapshotJson,
    IReadOnlyList<SequenceStepRunDto> Steps,
    IReadOnlyList<SequenceWatcherRunDto>? Watchers = null);

/// <summary>
/// Inputs keeps each value as a raw JsonElement, and Debug defaults to false.
/// </summary>
public record StartSequenceRequest(
    Guid? TelescopeId,
    Dictionary<string, JsonElement> Inputs,
    bool Debug = false,
    Dictionary<Guid, int[]>? ScriptBreakpoints = null);

/// <summary>Hot-swap breakpoints (and optionally the mute toggle) on a sequence's running scripts.</summary>
public record UpdateDebugBreakpointsRequest(
    IReadOnlyList<Guid>? ItemBreakpoints = null,
    bool? Muted = null,
    Dictionary<Guid, int[]>? ScriptBreakpoints = null);

/// <summary>
/// Frames uses the sequencing debugger's DebugFrame type as is.
/// </summary>
public record DebugFramesResponse(Guid ItemId, int Line, IReadOnlyList<DebugFrame> Frames);
public record DebugEvaluateRequest(string Expression);
