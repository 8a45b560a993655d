using IxvoRia.Api.Controllers;
using IxvoRia.Api.Data;

namespace IxvoRia.Api.Middleware;

/// <summary>
/// The UI password gate. While a password is set (UserSettings.PasswordHash), every /api call
/// must carry the session cookie that /api/auth/login issues; others get 401. Login itself, the
/// public share links and the public collaboration routes (whose token in the URL is the
/// credential) stay open. Paths outside /api (static files, /share pages, the hub) pass.
/// </summary>
public class AuthMiddleware(RequestDelegate next)
{
    private static readonly PathString[] OpenPrefixes =
    [
        "/api/auth",
        "/api/shares",
        "/api/stack-shares",
        "/api/processed-shares",
        "/api/collab",
    ];

    public async Task InvokeAsync(HttpContext context, IxvoRiaDbContext db)
    {
        var path = context.Request.Path;
        if (!path.StartsWithSegments("/api") || OpenPrefixes.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase)))
        {
            await next(context);
            return;
        }

        var settings = await db.UserSettings.FindAsync(1);
        if (string.IsNullOrEmpty(settings?.PasswordHash)
            || AuthController.ValidateSessionCookie(context.Request.Cookies[AuthController.CookieName], db))
        {
            await next(context);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { message = "Authentication required." });
    }
}
