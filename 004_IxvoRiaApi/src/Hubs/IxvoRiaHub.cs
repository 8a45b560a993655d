using IxvoRia.Api.Controllers;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Hubs;

/// <summary>
/// The real-time channel at /hubs/ixvoria. Services push through IHubContext&lt;IxvoRiaHub&gt;:
/// nearly every event goes to the "all" group, a collaborator's own changes to "collab:{id}".
/// </summary>
public class IxvoRiaHub(IxvoRiaDbContext db) : Hub
{
    public const string AllGroup = "all";

    public static string CollaboratorGroup(Guid collaboratorId) => $"collab:{collaboratorId}";

    /// <summary>
    /// Joins the "all" group when the caller passes the UI password gate: anyone while no password
    /// is set, otherwise only a connection carrying the session cookie of /api/auth/login.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        var settings = await db.UserSettings.FindAsync(1);
        var cookie = Context.GetHttpContext()?.Request.Cookies[AuthController.CookieName];
        if (string.IsNullOrEmpty(settings?.PasswordHash) || AuthController.ValidateSessionCookie(cookie, db))
            await Groups.AddToGroupAsync(Context.ConnectionId, AllGroup);
        await base.OnConnectedAsync();
    }

    /// <summary>
    /// A collaborator's page listens for its own changes. The (astroKey, returnToken) pair of the
    /// return link is the credential, as on the public collaborator routes; false when it matches
    /// no active collaborator of an active project.
    /// </summary>
    public async Task<bool> JoinCollaborator(string astroKey, string returnToken)
    {
        var collaboratorId = await db.Collaborators
            .Where(c => c.ReturnToken == returnToken && c.IsActive
                        && c.CollaborationProject.AstroKey == astroKey
                        && c.CollaborationProject.Status == CollaborationProjectStatus.Active)
            .Select(c => (Guid?)c.Id)
            .FirstOrDefaultAsync(Context.ConnectionAborted);
        if (collaboratorId is null) return false;
        await Groups.AddToGroupAsync(Context.ConnectionId, CollaboratorGroup(collaboratorId.Value), Context.ConnectionAborted);
        return true;
    }
}
