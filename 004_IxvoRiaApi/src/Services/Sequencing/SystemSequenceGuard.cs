using IxvoRia.Api.Models.Sequencing;
namespace IxvoRia.Api.Services.Sequencing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

/// <summary>
/// The one place that decides a sequence is IxvoRia's and not the user's.
/// </summary>
/// <remarks>
/// <para>
/// A sequence with a <c>SystemKey</c> shipped with the product and may not be
/// changed; the user edits a copy of it instead.
/// </para>
/// <para>
/// <b>HTTP 409, not 400, because what is wrong is the resource's state, not the
/// request's shape.</b> The body is valid; it is aimed at a row the product owns.
/// </para>
/// </remarks>
public static class SystemSequenceGuard
{
    /// <summary>
    /// Whether <paramref name="sequence"/> is one IxvoRia shipped rather than one
    /// the user authored.
    /// </summary>
    public static bool IsSystem(Sequence? sequence) => sequence?.SystemKey is not null;

    /// <summary>
    /// The refusal returned for a write aimed at a shipped sequence.
    /// </summary>
    /// <remarks>
    /// The message is meant for the user, and names the only way out — a shipped
    /// sequence is edited by editing its copy.
    /// </remarks>
    public static IActionResult SystemResult() => new ObjectResult(new
    {
        error = "This sequence ships with IxvoRia and cannot be changed. Add it to your Catalog "
              + "to get a copy you can edit."
    })
    { StatusCode = StatusCodes.Status409Conflict };
}
