namespace IxvoRia.Api.Models;

/// <summary>
/// Stateless helpers that keep the controller's identity fields consistent with its connection.
/// </summary>
public static class TelescopeOnlineStatus
{
    /// <summary>
    /// Identity is confirmed when a telescope id is known and the frame that set it arrived
    /// at or after the start of the current connection.
    /// </summary>
    public static bool HasConfirmedIdentity(TelescopeController controller) =>
        controller.LastTelescopeId.HasValue &&
        controller.OnlineSince is { } onlineSince &&
        controller.LastTelescopeFrameObservedAt is { } observedAt &&
        observedAt >= onlineSince;

    /// <summary>
    /// Decides whether a Telescope frame should update the controller's last-known Telescope
    /// identity. Frames whose capture timestamp is not newer than the last accepted one are
    /// dropped.
    /// Returns true when the controller's confirmed identity changed.
    /// </summary>
    public static bool ObserveFrame(
        TelescopeController controller,
        Guid telescopeId,
        DateTimeOffset capturedAt,
        DateTimeOffset arrivedAt)
    {
        // Read before the stale check so a change can be measured against the identity confirmed
        // before this frame.
        var oldId = HasConfirmedIdentity(controller) ? controller.LastTelescopeId : null;
        // A capture time equal to the last accepted one also counts as stale, so a repeated frame
        // changes nothing.
        if (controller.LastTelescopeFrameCapturedAt is { } prevCap && prevCap >= capturedAt) return false;

        controller.LastTelescopeId = telescopeId;
        controller.LastTelescopeFrameCapturedAt = capturedAt;
        // The arrival instant, not the capture time, is compared to OnlineSince, so a frame from
        // before a reconnect cannot confirm identity.
        controller.LastTelescopeFrameObservedAt = arrivedAt;

        var newId = HasConfirmedIdentity(controller) ? controller.LastTelescopeId : null;
        // Reports a change when confirmation appears or disappears, or when the confirmed id
        // switches to another telescope.
        return (oldId is null) != (newId is null) || oldId != newId;
    }

    /// <summary>
    /// Online means the controller says it's connected AND, once identity is confirmed,
    /// the last confirmed Telescope frame belongs to this Telescope.
    ///
    /// <paramref name="controller"/> may be passed in to avoid a second DB hit; it must be the
    /// same TelescopeController that the telescope's TelescopeControllerId points to. Pass null
    /// and we'll fall back to telescope.TelescopeController (or treat the telescope as offline
    /// if that's also null).
    /// </summary>
    public static bool IsOnline(Telescope telescope, TelescopeController? controller = null)
    {
        // A controller passed in wins over the navigation property, which may not be loaded.
        controller ??= telescope.TelescopeController;
        // Null controller and offline controller both give false; manual telescopes are never
        // online.
        if (controller?.IsOnline != true) return false;

        // Controller is online but hasn't confirmed which Telescope it's sending from yet;
        // treat all of its telescopes as online until it does.
        if (!HasConfirmedIdentity(controller)) return true;
        // Once identity is confirmed only the matching telescope is online; the rest on that
        // controller are offline.
        return controller.LastTelescopeId == telescope.Id;
    }
}
