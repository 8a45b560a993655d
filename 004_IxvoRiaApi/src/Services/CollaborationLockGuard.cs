using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Services;

/// <summary>
/// Null-safe shared guard for rejecting user mutations on a <see cref="Session"/> or
/// <see cref="PhotoBucket"/> whose <c>IsExternallyManaged</c> flag is set — i.e. data belonging
/// to a connected collaboration project that no local user is allowed to edit. Keeps the check
/// and the 409 message in one place.
/// </summary>
public static class CollaborationLockGuard
{
    /// <summary>
    /// A null entity counts as unlocked, so callers must handle "not found" before or apart from
    /// this check.
    /// </summary>
    public static bool IsLocked(Session? s) => s?.IsExternallyManaged == true;
    public static bool IsLocked(PhotoBucket? b) => b?.IsExternallyManaged == true;

    /// <summary>The 409 any mutation guard returns when it finds one of the above locked.</summary>
    public static IActionResult LockedResult() =>
        new ObjectResult(new { error = "This data is managed by a connected IxvoRia and is locked until the contributor submits it." })
        {
            // 409 rather than 403 signals that the data's state blocks the edit, not the user's
            // permissions.
            StatusCode = StatusCodes.Status409Conflict
        };
}
