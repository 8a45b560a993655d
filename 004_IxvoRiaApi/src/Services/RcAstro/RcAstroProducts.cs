/*
 * Immutable records holding a product's status and an attention reason, message and command.
 */
namespace IxvoRia.Api.Services.RcAstro;

public sealed record RcAstroProductStatus(
    string Key,
    string Name,
    string Status,
    bool Usable,
    string Message,
    bool CanActivate);

public sealed record RcAstroAttention(
    string Reason,
    string Message,
    string Command);
