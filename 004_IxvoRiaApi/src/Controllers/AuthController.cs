using IxvoRia.Api.Data;
using BCrypt.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Simple password-gate for the UI. We are not running multi-user, so a single cookie-based secret is
/// all that's needed to stop casual LAN visitors. While enabled, protected /api calls must carry the
/// cookie issued by /login.
/// </summary>
[ApiController]
[Route("api/auth")]
public class AuthController(IxvoRiaDbContext db) : ControllerBase
{
    /// <summary>
    /// Shared with the middleware, so renaming it here renames the cookie it reads; existing
    /// browsers then lose their session.
    /// </summary>
    internal const string CookieName = "ixvoria_session";

    /// <summary>Reports whether a password is configured and whether the caller's cookie is still valid.</summary>
    [HttpGet("status")]
    public IActionResult GetStatus()
    {
        var settings = db.UserSettings.Find(1);
        bool enabled = !string.IsNullOrEmpty(settings?.PasswordHash);
        string? cookie = Request.Cookies[CookieName];
        // With no password set every caller counts as authenticated. Otherwise the cookie must be
        // non-empty and equal the single stored token, so an empty cookie never matches a null
        // token.
        bool authenticated = !enabled || (!string.IsNullOrEmpty(cookie) && cookie == settings?.SessionToken);
        return Ok(new { enabled, authenticated });
    }

    /// <summary>Validates the password and, on success, sets an HttpOnly session cookie.</summary>
    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        var settings = db.UserSettings.Find(1);

        if (settings == null || string.IsNullOrEmpty(settings.PasswordHash))
            return BadRequest(new { message = "Password protection is not enabled." });

        if (!BCrypt.Net.BCrypt.Verify(request.Password, settings.PasswordHash))
            return Unauthorized(new { message = "Incorrect password." });

        // One token is stored for the whole app, so logging in on a second device overwrites it
        // and logs the first device out.
        string token = Guid.NewGuid().ToString("N");
        settings.SessionToken = token;
        // The token is saved before the cookie is sent, so a failed save returns an error instead
        // of handing out a cookie that would never validate.
        await db.SaveChangesAsync();

        Response.Cookies.Append(CookieName, token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            MaxAge   = TimeSpan.FromDays(30),
            Path     = "/",
        });

        return Ok(new { message = "Authenticated." });
    }

    /// <summary>Invalidates the active session and clears the cookie.</summary>
    [HttpPost("logout")]
    public async Task<IActionResult> Logout()
    {
        var settings = db.UserSettings.Find(1);
        if (settings != null)
        {
            settings.SessionToken = null;
            await db.SaveChangesAsync();
        }

        // Path must match the "/" used when appending, or the browser keeps the cookie.
        Response.Cookies.Delete(CookieName, new CookieOptions { Path = "/" });
        return Ok(new { message = "Logged out." });
    }

    /// <summary>
    /// Called by the middleware on every protected request. Cheap: a single indexed PK lookup returning
    /// the same cached EF entity most of the time.
    /// </summary>
    internal static bool ValidateSessionCookie(string? token, IxvoRiaDbContext db)
    {
        // Rejecting empty input first keeps a missing cookie from matching a null token, since
        // null == null would be true.
        if (string.IsNullOrEmpty(token)) return false;
        var settings = db.UserSettings.Find(1);
        return settings?.SessionToken == token;
    }
}

public record LoginRequest(string Password);
