using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// One executor per task type (design: WorkExecutionService/ITaskHandler). Handlers are stateless
/// singletons; per-task state comes via TaskContext. A handler's return value is the short result
/// summary persisted with the task; throw to fail it (TaskCanceledByUserException → canceled).
///
/// Quick path vs Siril-heavy path is expressed by Lane: handlers given the same lane are
/// serialized (one at a time each) while distinct lanes run independently — so a long stack can hog
/// the "siril" lane without ever blocking instant/webcam work on the default lane.
/// </summary>
public interface ITaskHandler
{
    string Type { get; }

    /// <summary>Serialization lane; handlers sharing a lane run one at a time (the design's
    /// stack-level queue — webcam capture jumps the queue, stacks run serially).</summary>
    string? Lane => "default";

    /// <summary>
    /// The returned string is persisted as the task's result summary; null means no summary.
    /// Failure is signaled by throwing, not by the return value.
    /// </summary>
    Task<string?> ExecuteAsync(TaskContext context, CancellationToken ct);

    /// <summary>
    /// When true, the task may be run again after an interruption, so re-running the work must be
    /// acceptable.
    /// </summary>
    bool IsResumable { get; }
}
