/*
 * Positional records describing remote-access status and update payloads: the NetBird and
 * Tailscale route-sync parts share one shape of state, message, routed count, telescope list and
 * last sync time, and the update request carries settings for both providers together.
 */
namespace IxvoRia.Api.Controllers;

public record NetBirdRouteSyncPart(
    string State,
    string Message,
    int RoutedCount,
    List<RoutedTelescopePart> Telescopes,
    DateTimeOffset? LastSyncedAt);

public record TailscaleConfigPart(
    string? LoginServer,
    string? Tailnet,
    bool HasAuthKey,
    bool HasApiToken,
    TailscaleStatusPart Status,
    TailscaleRouteSyncPart? RouteSync);

public record TailscaleStatusPart(
    string State,
    string Message,
    string? EffectiveLoginServer,
    DateTimeOffset? StartedAt);

public record TailscaleRouteSyncPart(
    string State,
    string Message,
    int RoutedCount,
    List<RoutedTelescopePart> Telescopes,
    DateTimeOffset? LastSyncedAt);

public record RoutedTelescopePart(
    string Name,
    string Ip,
    bool RouteConfigured);

/// <summary>
/// ConnectionLevel defaults to null, so callers may leave it out.
/// </summary>
public record UpdateRemoteAccessRequest(
    string Provider,
    NetBirdUpdate NetBird,
    TailscaleUpdate Tailscale,
    string? ConnectionLevel = null);
