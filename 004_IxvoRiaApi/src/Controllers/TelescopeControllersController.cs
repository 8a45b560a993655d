using IxvoRia.Api.Data;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.AsiAir;
using IxvoRia.Api.Drivers.Indigo;
using IxvoRia.Api.Drivers.Nina;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Mapping;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Projects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/telescope-controllers")]
public class TelescopeControllersController(
    IxvoRiaDbContext db,
    ISmbConnectionManager smbManager,
    ITelescopeDriverRegistry driverRegistry,
    IEnumerable<ITelescopeDetector> detectors,
    IServiceScopeFactory scopeFactory,
    LicenseService licenseService,
    IHubContext<IxvoRiaHub> hubContext,
    ILogger<TelescopeControllersController> logger,
    IProjectRigCapabilityProbe? projectProbes = null,
    ProjectEligibilityInvalidator? projectEligibility = null) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        var controllers = await db.TelescopeControllers
            .Include(c => c.Telescopes)
            .OrderBy(c => c.Name)
            .ToListAsync();

        return Ok(controllers.Select(c => c.ToControllerResponse(driverRegistry)).ToList());
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var controller = await db.TelescopeControllers
            .Include(c => c.Telescopes)
            .FirstOrDefaultAsync(c => c.Id == id);

        return controller is null ? NotFound() : Ok(controller.ToControllerResponse(driverRegistry));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateTelescopeControllerRequest request)
    {
        // Creating a telescope controller is gated by the license: with a telescope limit of zero, none can be added.
        if (licenseService.GetTelescopeLimit() == 0)
        {
            // 402 lets the client tell a licensing refusal apart from a validation error.
            return StatusCode(StatusCodes.Status402PaymentRequired,
                new { error = "A valid license is required to add telescope controllers." });
        }

        // Hostname is the unique identity — it is what the operator types and what "test" resolves through.
        // An IP address works here exactly as a hostname does.
        var hostname = string.IsNullOrWhiteSpace(request.Hostname) ? null : request.Hostname.Trim().ToLower();

        if (hostname is null)
            return BadRequest(new { error = "A telescope controller requires a hostname or IP address." });

        // Stored hostnames are lowercased before comparison, so a match does not depend on how a
        // row was cased.
        var exists = await db.TelescopeControllers.AnyAsync(c => c.Hostname != null && c.Hostname.ToLower() == hostname);
        if (exists)
            return Conflict(new { error = $"Telescope controller with hostname '{request.Hostname}' already exists" });

        var controller = new TelescopeController
        {
            Name = request.Name,
            // Defaulted from the name so it is present from the first save; a caller that already has one
            // supplies it.
            Alias = request.Alias ?? ToAlias(request.Name),
            Hostname = hostname,
            ShareName = request.ShareName ?? string.Empty,
            Type = request.Type ?? TelescopeType.Unknown,
            JsonRpcPort = request.Port ?? DefaultPortFor(request.Type),
            SmbWriteAccess = request.SmbWriteAccess,
            SmbUsername = string.IsNullOrWhiteSpace(request.SmbUsername) ? null : request.SmbUsername.Trim(),
            SmbPassword = string.IsNullOrWhiteSpace(request.SmbPassword) ? null : request.SmbPassword
        };

        db.TelescopeControllers.Add(controller);
        await db.SaveChangesAsync();

        await Emit(controller);

        // Only an unspecified type is something detection should decide; an explicit choice is taken as
        // stated, whatever the box guesses.
        if (request.Type is null)
            DetectTypeInBackgroundAsync(controller.Id, hostname);

        return CreatedAtAction(nameof(GetById), new { id = controller.Id }, controller.ToControllerResponse(driverRegistry));
    }

    /// <summary>
    /// Checks that a controller at this address can be reached and identifies what answers — before a
    /// single thing is saved. Nothing here reads through SMB, so this works on a host that offers no shares
    /// at all.
    /// </summary>
    [HttpPost("test")]
    public async Task<IActionResult> TestConnection([FromBody] TestControllerConnectionRequest request)
    {
        var hostname = request.Hostname?.Trim().ToLower();

        if (string.IsNullOrWhiteSpace(hostname))
            return BadRequest(new { error = "A hostname or IP address is required." });

        var ip = await ResolveAsync(hostname);
        if (ip is null)
            return Ok(new TestControllerConnectionResponse(false, null, null, $"Host '{hostname}' not found on the network."));

        // One 10-second budget covers both the port check and the detector probe, or the full
        // detection when no type is stated.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // Either a type the operator has stated, or — when they have not — the type that answers, found by
        // detection. The result names the type either way, so the form can say what it found.
        if (request.Type is { } type and not TelescopeType.Unknown)
        {
            var driver = driverRegistry.GetDriver(type);
            // With no port given, the driver's heartbeat port is used here. Create instead falls
            // back to DefaultPortFor.
            var port = request.Port ?? driver.HeartbeatPort;

            // First, does anything answer there at all — that separates "nothing listening" from
            // "something there, but not this".
            if (!await IsPortOpenAsync(ip, port, cts.Token))
            {
                var message = type switch
                {
                    TelescopeType.Nina =>
                        $"Nothing is listening on {hostname}:{port} — is the machine awake and NINA running?",
                    TelescopeType.Indigo =>
                        $"Nothing is listening on {hostname}:{port} — is indigo_server running, and is " +
                        "this the port it was started with?",
                    _ => $"Nothing is listening on {hostname}:{port}."
                };
                return Ok(new TestControllerConnectionResponse(false, null, null, message));
            }

            // A type with no detector cannot be probed — the port-listening result above is all that can be
            // said.
            var detector = detectors.FirstOrDefault(d => d.Type == type);
            // Reaching this point means the port answered.
            if (detector is null)
                return Ok(new TestControllerConnectionResponse(true, type, null, null));

            var confirmed = await detector.ProbeAsync(ip, port, cts.Token);
            if (confirmed)
                return Ok(new TestControllerConnectionResponse(true, type, null, null));

            var ident = type switch
            {
                TelescopeType.Nina =>
                    $"Something is listening on {hostname}:{port}, but it did not answer as the NINA " +
                    "Advanced API — is the plugin installed and enabled, and is this the port it uses?",
                TelescopeType.Indigo =>
                    $"Something is listening on {hostname}:{port}, but it did not answer as an INDIGO " +
                    "server. A plain INDI server uses this port too; check that indigo_server is what is running.",
                _ => $"Something is listening on {hostname}:{port}, but it did not answer as {TelescopeTypeNames.WithArticle(type)}."
            };
            return Ok(new TestControllerConnectionResponse(false, null, null, ident));
        }

        // With no type stated, or Unknown, the registry's detection decides. A result of Unknown
        // is reported as a failed test.
        var detected = await driverRegistry.DetectAsync(ip, cts.Token);
        return Ok(detected != TelescopeType.Unknown
            ? new TestControllerConnectionResponse(true, detected, null, null)
            : new TestControllerConnectionResponse(false, null, null,
                "Reached the host, but nothing there answered like a supported controller."));
    }

    // The conventional default port for each type — used when the operator states a type but no port.
    private static int DefaultPortFor(TelescopeType? type) => type switch
    {
        TelescopeType.Nina => NinaDriver.DefaultApiPort,
        TelescopeType.Indigo => IndigoDriver.DefaultPort,
        _ => AsiAirPorts.Guider
    };

    /// <summary>
    /// The hostname resolved to an IPv4 address: as given, and then as a <c>.local</c> name. An IP address
    /// is returned as it is. Returns null if it resolves to nothing.
    /// </summary>
    private static async Task<string?> ResolveAsync(string hostname)
    {
        // A literal IP address is returned without any DNS lookup. This also covers IPv6 literals,
        // even though lookups only ask for IPv4.
        if (System.Net.IPAddress.TryParse(hostname, out _))
            return hostname;

        // The bare name is tried first, then the ".local" name. The first candidate that yields an
        // IPv4 address wins, and only its first address is used.
        foreach (var candidate in new[] { hostname, hostname + ".local" })
        {
            try
            {
                var addresses = await System.Net.Dns.GetHostAddressesAsync(candidate, System.Net.Sockets.AddressFamily.InterNetwork, CancellationToken.None);
                if (addresses.Length > 0)
                    return addresses[0].ToString();
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Whether something is accepting connections on the given port — the cheap question asked first, so
    /// an unreachable host fails in two seconds rather than waiting out a different request's timeout.
    /// </summary>
    private static async Task<bool> IsPortOpenAsync(string ip, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            // The 2-second limit is linked to the caller's token, so whichever runs out first
            // cancels the connect.
            await tcp.ConnectAsync(ip, port, timeout.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateTelescopeControllerRequest request)
    {
        var controller = await db.TelescopeControllers
            .Include(c => c.Telescopes)
            .FirstOrDefaultAsync(c => c.Id == id);

        if (controller is null)
            return NotFound();

        // Hostname is the identity — required, and unique against every other controller.
        var hostname = string.IsNullOrWhiteSpace(request.Hostname) ? null : request.Hostname.Trim().ToLower();

        if (hostname is null)
            return BadRequest(new { error = "A telescope controller requires a hostname or IP address." });

        var hostnameExists = await db.TelescopeControllers
            .AnyAsync(c => c.Hostname != null && c.Hostname.ToLower() == hostname && c.Id != id);

        if (hostnameExists)
            return Conflict(new { error = $"A telescope controller with hostname '{request.Hostname}' already exists" });

        var nameExists = await db.TelescopeControllers
            .AnyAsync(c => c.Name.ToLower() == request.Name.ToLower() && c.Id != id);

        if (nameExists)
            return Conflict(new { error = $"A telescope controller named '{request.Name}' already exists" });

        // If the hostname changed, the old address is no longer this box — the resolved IP is stale.
        var hostnameChanged = !string.Equals(controller.Hostname, hostname, StringComparison.OrdinalIgnoreCase);

        controller.Name = request.Name;
        controller.Alias = request.Alias ?? controller.Alias;
        controller.Hostname = hostname;

        if (hostnameChanged)
        {
            // An IP typed as the hostname is adopted as the address; otherwise the address is cleared until
            // the hostname is resolved again.
            controller.IpAddress = System.Net.IPAddress.TryParse(hostname, out _) ? hostname : null;
            // The online state belonged to the old address, so it is reset along with the IP.
            controller.IsOnline = false;
            controller.OnlineSince = null;
        }

        controller.ShareName = request.ShareName ?? controller.ShareName;

        if (request.SmbShareConfigured.HasValue)
            controller.SmbShareConfigured = request.SmbShareConfigured.Value;

        if (request.JsonRpcEnabled.HasValue)
            controller.JsonRpcEnabled = request.JsonRpcEnabled.Value;

        if (request.JsonRpcPort.HasValue)
            controller.JsonRpcPort = request.JsonRpcPort.Value;

        if (request.SmbWriteAccess.HasValue)
            controller.SmbWriteAccess = request.SmbWriteAccess.Value;

        // Credentials — the username is editable; the password is only replaced when supplied, so a re-save
        // that echoes back nothing does not wipe the stored one. Clearing the username clears the password
        // too: a password with no username is meaningless to keep.
        if (request.SmbUsername is not null)
            controller.SmbUsername = string.IsNullOrWhiteSpace(request.SmbUsername) ? null : request.SmbUsername.Trim();

        if (!string.IsNullOrEmpty(request.SmbPassword))
            controller.SmbPassword = request.SmbPassword;

        if (controller.SmbUsername is null)
        {
            controller.SmbPassword = null;
            // Without credentials there is nothing left to write with — don't leave the flag claiming a
            // capability that is gone.
            controller.SmbWriteAccess = false;
        }

        if (request.RemoteAccessEnabled.HasValue)
        {
            controller.RemoteAccessEnabled = request.RemoteAccessEnabled.Value;
        }

        if (request.Type.HasValue)
        {
            controller.Type = request.Type.Value;
        }

        // The INDIGO device selection, when supplied, is stored whole.
        if (request.IndigoDevices is not null)
            controller.IndigoDevicesJson = request.IndigoDevices.ToJson();

        await db.SaveChangesAsync();

        // An edit can change what this controller's rigs are capable of, so cached capability and
        // eligibility results for it are dropped.
        projectProbes?.InvalidateController(controller.Id);

        if (projectEligibility is not null)
            await projectEligibility.InvalidateControllerAsync(controller.Id);

        await Emit(controller);
        // The linked telescopes carry controller details in their events, so they are re-announced
        // after the controller's own event.
        await EmitLinkedTelescopesAsync(controller.Id);

        return Ok(controller.ToControllerResponse(driverRegistry));
    }

    [HttpGet("{id:guid}/indigo-devices")]
    public async Task<IActionResult> GetIndigoDevices(Guid id, CancellationToken ct)
    {
        var controller = await db.TelescopeControllers.FirstOrDefaultAsync(c => c.Id == id, ct);

        if (controller is null)
            return NotFound();

        if (controller.Type != TelescopeType.Indigo)
            return Conflict(new { error = $"'{controller.Name}' is not an INDIGO server." });

        // The controller's address, falling back to its hostname when no IP is known.
        var address = controller.IpAddress ?? controller.Hostname;
        if (string.IsNullOrWhiteSpace(address))
            return Conflict(new { error = $"'{controller.Name}' has no hostname or IP address yet." });

        await using var indigo = new Drivers.Indigo.IndigoClient(address, controller.JsonRpcPort, logger);

        indigo.Start();
        // The client gets up to 10 seconds to become ready before the endpoint reports it
        // unreachable.
        if (!await indigo.WaitUntilReadyAsync(TimeSpan.FromSeconds(10), ct))
            return Conflict(new
            {
                error = $"Could not reach the INDIGO server at {address}:{controller.JsonRpcPort}. " +
                        "Check that it is switched on and that indigo_server is running."
            });

        // Wait for the inventory to settle rather than reading it the instant the first response lands.
        await indigo.WaitForQuietAsync(TimeSpan.FromMilliseconds(400), TimeSpan.FromSeconds(10), ct);

        var resolver = new Drivers.Indigo.IndigoDeviceResolver(indigo,
            Drivers.Indigo.IndigoDeviceSelection.FromJson(controller.IndigoDevicesJson), logger);

        var devices = resolver.Inventory.Devices
            .OrderBy(d => d.IsAgent)
            .ThenBy(d => d.Name, StringComparer.Ordinal)
            .Select(d => new IndigoDeviceResponse(
                d.Name, d.Driver, d.Connected, d.IsAgent,
                // The interfaces the device declares, and every role it can be bound to.
                Enum.GetValues<Drivers.Indigo.IndigoInterface>()
                    .Where(f => f != Drivers.Indigo.IndigoInterface.None && d.Interfaces.HasFlag(f))
                    .Select(f => f.ToString()).ToList(),
                Enum.GetValues<Drivers.Indigo.IndigoRole>().Where(d.CanFill)
                    .Select(r => r.ToString()).ToList()))
            .ToList();

        // For every role: the device it resolves to today (or null), and — where it does not resolve — the
        // reason, when the resolver gives one.
        var currentByRole = new Dictionary<string, string?>(StringComparer.Ordinal);
        var unusable = new Dictionary<string, string?>(StringComparer.Ordinal);
        // These are declared once and passed as out, so each TryResolve call overwrites them.
        string? device = null, reason = null;
        foreach (var role in Enum.GetValues<Drivers.Indigo.IndigoRole>())
        {
            if (resolver.TryResolve(role, out device, out reason))
                currentByRole[role.ToString()] = device;
            else
            {
                // A role that does not resolve is still listed, with a null device. It appears in
                // the unusable map only when the resolver gives a reason.
                currentByRole[role.ToString()] = null;
                if (reason is not null)
                    unusable[role.ToString()] = reason;
            }
        }

        return Ok(new IndigoInventoryResponse(devices, currentByRole, unusable));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var controller = await db.TelescopeControllers
            .Include(c => c.Telescopes)
            .FirstOrDefaultAsync(c => c.Id == id);

        if (controller is null)
            return NotFound();

        // Don't delete history with the controller. Detach rather than cascade so old sessions keep their
        // records.
        var linkedSessions = await db.Sessions.Where(s => s.TelescopeControllerId == id).ToListAsync();
        foreach (var session in linkedSessions)
            session.TelescopeControllerId = null;

        // Read before the controller goes, so its telescopes can be invalidated and announced afterwards.
        var telescopeIds = controller.Telescopes.Select(t => t.Id).ToList();

        // The detached sessions are saved first, so that no session still points at the controller
        // when it is removed in the second save.
        await db.SaveChangesAsync();

        db.TelescopeControllers.Remove(controller);

        await db.SaveChangesAsync();

        projectProbes?.InvalidateController(id);

        // The controller's telescopes go with it, so a stale eligibility result for any of them is dropped.
        if (projectEligibility is not null)
            foreach (var telescopeId in telescopeIds)
                await projectEligibility.InvalidateTelescopeAsync(telescopeId);

        // Tell every client, so the deletion reaches wherever the list or its options are held.
        await hubContext.Clients.Group("all").SendAsync("TelescopeControllerDeleted", new TelescopeControllerDeletedEvent(id));

        // And this controller's telescopes — each one carries its own event.
        foreach (var telescopeId in telescopeIds)
            await EmitTelescopeAsync(telescopeId);

        return NoContent();
    }

    [HttpGet("{id:guid}/smb-shares")]
    public async Task<IActionResult> ListShares(Guid id)
    {
        var controller = await db.TelescopeControllers.FindAsync(id);

        if (controller is null) return NotFound();
        // Listing shares needs a resolved IP. Unlike the INDIGO inventory endpoint, this one does
        // not fall back to the hostname.
        if (string.IsNullOrEmpty(controller.IpAddress)) return BadRequest(new { error = "Telescope controller is offline or has no IP address" });

        var driver = driverRegistry.GetDriver(controller.Type);
        var shares = await smbManager.ListSharesAsync(controller.IpAddress, driver.GetSmbAuth(controller.SmbUsername, controller.SmbPassword));

        if (shares is null) return StatusCode(503, new { error = "Could not connect to SMB on this controller. Check it is online." });

        return Ok(new
        {
            Shares = shares.Where(s => !s.EndsWith('$')).ToList(),
            AllShares = shares
        });
    }

    // Every mutation emits here, so a controller edit reaches every connected client.
    private Task Emit(TelescopeController c) =>
        hubContext.Clients.Group("all").SendAsync("TelescopeControllerChanged", c.ToControllerChangedEvent(driverRegistry));

    /// <summary>
    /// Announces a change to every telescope linked to the given controller.
    /// </summary>
    private async Task EmitLinkedTelescopesAsync(Guid controllerId)
    {
        var telescopes = await db.Telescopes
            .Where(t => t.TelescopeControllerId == controllerId)
            .Include(t => t.TelescopeController)
            .ToListAsync();

        foreach (var telescope in telescopes)
            await hubContext.Clients.Group("all").SendAsync("TelescopeChanged", telescope.ToChangedEvent(driverRegistry));
    }

    /// <summary>
    /// Announces a change to a single telescope, if it still exists.
    /// </summary>
    private async Task EmitTelescopeAsync(Guid telescopeId)
    {
        var telescope = await db.Telescopes.Include(t => t.TelescopeController)
            .FirstOrDefaultAsync(t => t.Id == telescopeId);

        // The telescope may already have been removed along with its controller. In that case no
        // event is sent for it.
        if (telescope is not null)
            await hubContext.Clients.Group("all").SendAsync("TelescopeChanged", telescope.ToChangedEvent(driverRegistry));
    }

    /// <summary>
    /// Detects the type of a newly saved controller and stores it when it differs from what was saved.
    /// Runs in its own scope after the request has returned; a failure here must never fail the save.
    /// </summary>
    private async Task DetectTypeInBackgroundAsync(Guid controllerId, string hostname)
    {
        try
        {
            var ip = hostname;
            // Unlike ResolveAsync, this path does not retry with a ".local" suffix. A name that
            // only resolves that way leaves the type as it was saved.
            if (!System.Net.IPAddress.TryParse(hostname, out _))
            {
                try
                {
                    var addresses = await System.Net.Dns.GetHostAddressesAsync(hostname, System.Net.Sockets.AddressFamily.InterNetwork, CancellationToken.None);
                    // When the name resolves to nothing or the lookup throws, detection simply
                    // stops. The controller keeps the type it was saved with.
                    if (addresses.Length == 0)
                        return;
                    ip = addresses[0].ToString();
                }
                catch
                {
                    return;
                }
            }

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var detected = await driverRegistry.DetectAsync(ip, cts.Token);
            if (detected == TelescopeType.Unknown)
                return;

            // This step uses a fresh scope and its own context, because it may run after the
            // request that started it has ended and the request's scoped services have been
            // disposed.
            using var scope = scopeFactory.CreateScope();
            var scopedDb = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
            var controller = await scopedDb.TelescopeControllers.FirstOrDefaultAsync(c => c.Id == controllerId);
            // The type is left alone if the controller was deleted in the meantime, or if it
            // already has the detected type. Then nothing is saved and no event is sent.
            if (controller is null || controller.Type == detected)
                return;

            // A port that was only the default for the saved type follows the detected type's default.
            if (controller.JsonRpcPort == DefaultPortFor(controller.Type))
                controller.JsonRpcPort = DefaultPortFor(detected);
            controller.Type = detected;
            await scopedDb.SaveChangesAsync();

            projectProbes?.InvalidateController(controllerId);

            // The invalidator is taken from this scope and not from the constructor, for the same
            // reason. If none is registered, the step is skipped.
            var eligibility = scope.ServiceProvider.GetService<ProjectEligibilityInvalidator>();
            if (eligibility is not null)
                await eligibility.InvalidateControllerAsync(controllerId);

            logger.LogInformation("Telescope controller {Id} detected as {Type}", controllerId, detected);

            await hubContext.Clients.Group("all").SendAsync("TelescopeControllerChanged", controller.ToControllerChangedEvent(driverRegistry));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Background type detection failed for telescope controller {Id}", controllerId);
        }
    }

    private static string ToAlias(string name)
    {
        // Every character that is not a letter or digit becomes '-'. For example, "Main Rig
        // (East)" becomes "main-rig--east-", then "main-rig-east-" after collapsing, then
        // "main-rig-east" after trimming. A name with no letters or digits gives an empty alias.
        var alias = new string(name.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        // Collapse runs of separators, then trim the ends.
        while (alias.Contains("--"))
            alias = alias.Replace("--", "-");
        return alias.Trim('-');
    }
}
