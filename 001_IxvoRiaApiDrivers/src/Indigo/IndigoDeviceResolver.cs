using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Decides which device on the one INDIGO server should fill each of IxvoRia's roles.
/// </summary>
public sealed class IndigoDeviceResolver
{
    /// <summary>
    /// The agent that <i>hosts</i> a role and the list on it where the user's <i>device</i>
    /// is bound.
    /// </summary>
    private static readonly (IndigoRole Agent, IndigoRole Device, string List)[] Bindings =
    {
        (IndigoRole.ImagerAgent, IndigoRole.Camera,      "FILTER_CCD_LIST"),
        (IndigoRole.ImagerAgent, IndigoRole.FilterWheel, "FILTER_WHEEL_LIST"),
        (IndigoRole.ImagerAgent, IndigoRole.Focuser,     "FILTER_FOCUSER_LIST"),
        (IndigoRole.GuiderAgent, IndigoRole.GuideCamera, "FILTER_CCD_LIST"),
        (IndigoRole.GuiderAgent, IndigoRole.Guider,      "FILTER_GUIDER_LIST"),
        (IndigoRole.MountAgent,  IndigoRole.Mount,       "FILTER_MOUNT_LIST"),
    };

    private readonly IndigoClient _client;
    private readonly ILogger _log;
    private readonly IndigoDeviceSelection _stored;

    public IndigoDeviceResolver(IndigoClient client, IndigoDeviceSelection stored, ILogger log)
    {
        _client = client;
        _log = log;
        _stored = stored ?? IndigoDeviceSelection.Automatic;
    }

    /// <summary>Everything the server is known to carry, with what each one is.</summary>
    public IndigoDeviceInventory Inventory
    {
        // This is rebuilt on every access from the client's current properties. It is not cached,
        // so successive reads can differ.
        get
        {
            var devices = new List<IndigoDeviceInfo>();
            foreach (var name in _client.Devices)
            {
                var info = _client.Get(name, "INFO");
                // Devices with no INFO property are left out entirely and can never be resolved.
                if (info is null) continue;

                double bits = info["DEVICE_INTERFACE"]?.AsNumber() ?? double.NaN;
                // A missing or non-numeric DEVICE_INTERFACE yields no interface flags, so the
                // device can fill no role.
                var iface = double.IsNaN(bits) ? default : (IndigoInterface)(int)bits;

                var connection = _client.Get(name, "CONNECTION");
                // A device with no CONNECTION property counts as disconnected.
                bool connected = connection?["CONNECTED"]?.AsSwitch() ?? false;

                devices.Add(new IndigoDeviceInfo(
                    Name: name,
                    Interfaces: iface,
                    Driver: info["DEVICE_DRIVER"]?.AsText(),
                    Connected: connected));
            }
            return new IndigoDeviceInventory(devices);
        }
    }

    /// <summary>
    /// The device that should fill <paramref name="role"/>.
    /// </summary>
    /// <returns>False, with a user-presentable <paramref name="reason"/>, when there is no
    /// single answer.</returns>
    public bool TryResolve(IndigoRole role, out string device, out string? reason)
    {
        device = "";
        reason = null;

        var inventory = Inventory;
        var noun = Describe(role);
        // A stored choice, when present, always wins over automatic picking, even if other
        // candidates exist.
        var chosen = _stored.For(role);

        if (!string.IsNullOrWhiteSpace(chosen))
        {
            var match = inventory.Find(chosen);
            // The stored name must both still exist and be able to fill the role. Otherwise it is
            // reported rather than silently replaced by an automatic pick.
            if (match is not null && match.CanFill(role))
            {
                device = match.Name;
                return true;
            }

            // The two messages separate a device that is missing from the server from one that is
            // present but has the wrong kind.
            reason = match is null
                ? $"'{chosen}' is not on this INDIGO server any more — open the controller and " +
                  $"choose {noun} again."
                : $"'{chosen}' is on this INDIGO server but is not {noun} — open the controller " +
                  "and choose again.";
            return false;
        }

        // Automatic picking succeeds only with exactly one candidate. Two or more are never
        // guessed between.
        var candidates = inventory.CandidatesFor(role);
        switch (candidates.Count)
        {
            case 0:
                // A host that implements INDIGO may still carry none of a given role.
                reason = $"This INDIGO server has no {Noun(role)}.";
                return false;

            case 1:
                device = candidates[0].Name;
                _log.LogDebug("INDIGO {Role} resolved automatically to '{Device}' (the only one).", role, device);
                return true;

            default:
                reason = $"This INDIGO server has {candidates.Count} candidates for {Noun(role)} " +
                         $"({string.Join(", ", candidates.Select(c => "'" + c.Name + "'"))}). " +
                         "Open the controller and choose one.";
                return false;
        }
    }

    /// <summary>The resolved device, or a typed error that reads as an answer.</summary>
    /// <exception cref="IndigoException">Resolution had no single answer.</exception>
    public string Resolve(IndigoRole role)
    {
        if (TryResolve(role, out var device, out var reason))
            return device;

        // The fallback text only covers a null reason. Every failing path in TryResolve sets one.
        throw new IndigoException(role.ToString(), null,
            reason ?? $"This INDIGO server has no {Noun(role)}.");
    }

    /// <summary>
    /// Point each agent at the device the user chose.
    /// </summary>
    /// <remarks>
    /// A device that is already connected is left alone with a warning.
    /// </remarks>
    public async Task EnsureAgentBindingsAsync(CancellationToken ct = default)
    {
        // Each binding is attempted independently. A failure for one role logs at debug level and
        // moves on to the next.
        foreach (var (agentRole, deviceRole, list) in Bindings)
        {
            if (!TryResolve(agentRole, out var agent, out var agentReason))
            {
                _log.LogDebug("INDIGO: not binding {List} — {Reason}", list, agentReason);
                continue;
            }

            // The agent is resolved before the device, so a missing agent skips the binding
            // without also reporting on the device.
            if (!TryResolve(deviceRole, out var device, out var reason))
            {
                _log.LogDebug("INDIGO: leaving '{Agent}' {List} as it is — {Reason}", agent, list, reason);
                continue;
            }

            await BindAsync(agent, list, device, ct);
        }
    }

    private async Task BindAsync(string agent, string list, string device, CancellationToken ct)
    {
        var vector = _client.Get(agent, list);
        if (vector is null)
        {
            _log.LogDebug("INDIGO: '{Agent}' publishes no {List}; skipping.", agent, list);
            return;
        }

        // Already where IxvoRia wants it -> nothing to write.
        if (vector[device]?.AsSwitch() == true)
        {
            _log.LogDebug("INDIGO: '{Agent}' {List} is already '{Device}'.", agent, list, device);
            return;
        }

        // The server's own list must offer the device as a switch item. Devices from the inventory
        // that the agent does not list are never written.
        if (vector[device] is null)
        {
            _log.LogWarning("INDIGO: '{Agent}' {List} does not offer '{Device}'; not binding.", agent, list, device);
            return;
        }

        // The inventory is rebuilt here from the client's current state, so Connected reflects
        // what the server reports at bind time.
        var dev = Inventory.Find(device);
        if (dev?.Connected == true)
        {
            _log.LogWarning(
                "INDIGO: not binding '{Agent}' {List} to '{Device}' — it is already connected, " +
                "and an agent refuses a device it does not own. Disconnect it in your INDIGO " +
                "client first, or let IxvoRia bind it before anything connects it.",
                agent, list, device);
            return;
        }

        _log.LogInformation("INDIGO: binding '{Agent}' {List} to '{Device}'.", agent, list, device);
        // Only the chosen item is sent as on. The other items in the list are left to the server.
        // The 20-second timeout bounds the wait for the set.
        await _client.SetAsync(agent, list, new Dictionary<string, object?>(StringComparer.Ordinal) { [device] = true },
                          TimeSpan.FromSeconds(20), ct);
    }

    private static string Noun(IndigoRole role) => role switch
    {
        IndigoRole.Camera => "camera",
        IndigoRole.Mount => "mount",
        IndigoRole.FilterWheel => "filter wheel",
        IndigoRole.Focuser => "focuser",
        IndigoRole.Guider => "guider output",
        IndigoRole.GuideCamera => "guide camera",
        IndigoRole.ImagerAgent => "imager agent",
        IndigoRole.GuiderAgent => "guider agent",
        IndigoRole.MountAgent => "mount agent",
        IndigoRole.AstrometryAgent => "astrometry agent",
        _ => role.ToString()
    };

    /// <summary>
    /// "an" is used for nouns starting with a vowel sound, for example "an imager agent" but "a
    /// mount agent".
    /// </summary>
    private static string Describe(IndigoRole role)
        => role is IndigoRole.ImagerAgent or IndigoRole.AstrometryAgent
            ? $"an {Noun(role)}"
            : $"a {Noun(role)}";
}

/// <summary>One INDIGO device as found by GetProperties — the bits that decide its fate.</summary>
public sealed record IndigoDeviceInfo(
    string Name,
    IndigoInterface Interfaces,
    string? Driver,
    bool Connected)
{
    /// <summary>An agent process rather than a piece of hardware.</summary>
    public bool IsAgent => Interfaces.HasFlag(IndigoInterface.Agent);

    /// <summary>
    /// Hardware roles exclude agents even when an agent advertises the same interface bit. Agent
    /// roles need an exact, case-sensitive driver name.
    /// </summary>
    public bool CanFill(IndigoRole role) => role switch
    {
        // Camera and guide camera keyed off the same interface bit.
        IndigoRole.Camera      => !IsAgent && Interfaces.HasFlag(IndigoInterface.Ccd),
        IndigoRole.GuideCamera => !IsAgent && Interfaces.HasFlag(IndigoInterface.Ccd),
        IndigoRole.Mount       => !IsAgent && Interfaces.HasFlag(IndigoInterface.Mount),
        IndigoRole.FilterWheel => !IsAgent && Interfaces.HasFlag(IndigoInterface.Wheel),
        IndigoRole.Focuser     => !IsAgent && Interfaces.HasFlag(IndigoInterface.Focuser),
        IndigoRole.Guider      => !IsAgent && Interfaces.HasFlag(IndigoInterface.Guider),

        // An agent is matched by its exact driver name.
        IndigoRole.ImagerAgent    => IsAgent && Driver == "indigo_agent_imager",
        IndigoRole.GuiderAgent    => IsAgent && Driver == "indigo_agent_guider",
        IndigoRole.MountAgent     => IsAgent && Driver == "indigo_agent_mount",
        IndigoRole.AstrometryAgent => IsAgent && Driver == "indigo_agent_astrometry",
        _ => false
    };
}

/// <summary>What one INDIGO server was found to carry.</summary>
public sealed record IndigoDeviceInventory(IReadOnlyList<IndigoDeviceInfo> Devices)
{
    /// <summary>
    /// This is a shared instance holding an empty list. Nothing in this class uses it, but Find and
    /// CandidatesFor on it return null and empty.
    /// </summary>
    public static IndigoDeviceInventory Empty { get; } = new(Array.Empty<IndigoDeviceInfo>());

    public IReadOnlyList<IndigoDeviceInfo> CandidatesFor(IndigoRole role)
        => [.. Devices.Where(d => d.CanFill(role))];

    /// <summary>
    /// Names are compared ordinally, so case differences make a stored choice count as missing.
    /// </summary>
    public IndigoDeviceInfo? Find(string name)
        => Devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.Ordinal));
}
