namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// Status reply from the RCAstro helper: a <c>state</c>, a message, version and
/// account details, the per-product entries, and an <c>attention</c> block.
/// </summary>
/// <param name="State">The helper's state string.</param>
/// <param name="Message">One-line status detail.</param>
/// <param name="ExecutablePath">Path to the RCAstro executable.</param>
/// <param name="CliVersion">Version of the RCAstro command-line tool.</param>
/// <param name="SchemaVersion">Version of the reply schema.</param>
/// <param name="AccountEmail">RCAstro account email.</param>
/// <param name="ActivationUrl">RCAstro on-line activation page.</param>
/// <param name="Products">Per-product entries.</param>
/// <param name="Attention">Whether the user must act, and what to do about it.</param>
/// <param name="ActivationByCode">Whether activation is done by code.</param>
/// <param name="Live">Whether the reply is live.</param>
/// <param name="Computer">
/// Name of the IxvoRia computer that supplied this reply; is <c>null</c> by default.
/// </param>
public sealed record RcAstroStatus(
    string State,
    string Message,
    string ExecutablePath,
    string CliVersion,
    double? SchemaVersion,
    string AccountEmail,
    string ActivationUrl,
    IReadOnlyList<RcAstroProductStatus> Products,
    RcAstroAttention Attention,
    bool ActivationByCode,
    bool Live = false,
    string Computer = null)
{
    /// <summary>
    /// The product whose key equals <paramref name="key"/> (case-insensitive), or
    /// <c>null</c> when the reply does not mention it.
    /// </summary>
    /// <param name="key">Case-insensitive product key.</param>
    public RcAstroProductStatus Product(string key) =>
        Products.FirstOrDefault(
            p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Thrown when RCAstro is installed but not licensed. The message is the
/// guidance to show.
/// </summary>
public sealed class RcAstroNotLicensedException(string message) : InvalidOperationException(message);
