using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Services.Projects;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// One selectable step of a telescope procedure, as the Capabilities endpoint
/// reports it: <see cref="State"/> tells the browser whether the option can be
/// offered to the user, kept but locked, or could not be checked.
/// <see cref="Choices"/> on a Filter step holds the filter names passed through
/// <see cref="TelescopeProcedureCapabilityService.DescribeAsync"/>.
/// </summary>
public sealed record TelescopeProcedureOptionDto(
    string Step,
    string Label,
    string? Description,
    string Group,
    TelescopeProcedureStepState State,
    string? Reason,
    IReadOnlyList<string>? After = null,
    string? Parameter = null,
    IReadOnlyList<string>? Choices = null);

/// <summary>
/// What the wizard on a telescope's procedure page is allowed to offer and to
/// say: the per-driver feature flag, and the steps of the procedure with each
/// one's state. A telescope without a controller cannot run procedures at all,
/// so every step is <see cref="TelescopeProcedureStepState.Unsupported"/>; and
/// while the flag is down only the legacy steps are reported.
/// </summary>
/// <param name="Extended">Whether the controller has the procedures flag.</param>
/// <param name="ExtendedReason">
/// Why <paramref name="Extended"/> is false; null when <paramref name="Extended"/> is true.
/// </param>
/// <param name="Options">
/// The considered steps, in procedure order, each with its own state and reason.
/// A Filter option reports as Choices the filter names the consumer passed
/// through <see cref="TelescopeProcedureCapabilityService.DescribeAsync"/>; if
/// none are passed it is reported unsupported with
/// <see cref="TelescopeProcedureCapabilityService.NoFiltersReason"/>.
/// </param>
public sealed record TelescopeProcedureCapabilities(
    bool Extended,
    string? ExtendedReason,
    IReadOnlyList<TelescopeProcedureOptionDto> Options);

/// <summary>
/// Reports what may be offered for one telescope's procedure: which steps the
/// controller supports, which of those the expert may actually choose right now,
/// and why. The "is the feature on?" decision is the driver's
/// <c>TelescopeProceduresAvailable</c>; beneath it each step's operation is
/// checked against <c>SequencerCapabilities</c> and probed on the controller.
/// </summary>
public sealed class TelescopeProcedureCapabilityService
{
    internal const string NoControllerReason =
        "This telescope has no controller, so IxvoRia cannot command it.";

    internal const string OfflineReason =
        "The controller is offline, so this could not be checked.";

    // Reported on a Filter step when the telescope has no saved filters, so
    // the enabled Filter step is never an empty picker.
    internal const string NoFiltersReason =
        "No filters are saved for this telescope yet. Map its filters to "
        + "channels on the Telescopes page, and they can be chosen here.";

    /// <summary>How long an offline telescope's probes get before they are given up.</summary>
    internal TimeSpan OfflineProbeBudget { get; init; } = TimeSpan.FromSeconds(1);

    private readonly SequencerCapabilities _capabilities;
    private readonly IProjectRigCapabilityProbe _probes;
    private readonly ITelescopeDriverRegistry _drivers;

    public TelescopeProcedureCapabilityService(
        SequencerCapabilities capabilities,
        IProjectRigCapabilityProbe probes,
        ITelescopeDriverRegistry drivers)
    {
        _capabilities = capabilities;
        _probes = probes;
        _drivers = drivers;
    }

    /// <summary>
    /// What <paramref name="telescope"/> may be offered for the
    /// <paramref name="event"/>'s procedure. Pass the telescope's saved filter
    /// names as <paramref name="filters"/> so an enabled Filter step can be
    /// choosable; with none, a Filter step is reported unsupported.
    /// </summary>
    public async Task<TelescopeProcedureCapabilities> DescribeAsync(
        Telescope telescope,
        TelescopeProcedureEvent @event,
        CancellationToken ct = default,
        IReadOnlyList<string>? filters = null)
    {
        // A null telescope throws; a null filter list is treated as empty, so a Filter step then
        // reports NoFiltersReason.
        ArgumentNullException.ThrowIfNull(telescope);
        filters ??= [];

        var steps = TelescopeProcedureSteps.For(@event);
        var legacySteps = steps.Where(step => step.Legacy).ToArray();

        var controller = telescope.TelescopeController;
        // An Unknown controller type is handled like no controller, so the driver registry is
        // never asked about Unknown. Only legacy steps are listed here, all of them Unsupported.
        if (controller is null || controller.Type == TelescopeType.Unknown)
        {
            return new TelescopeProcedureCapabilities(
                Extended: false,
                ExtendedReason: NoControllerReason,
                Options: [.. legacySteps.Select(step => Option(step, TelescopeProcedureStepState.Unsupported, NoControllerReason))]);
        }

        var type = controller.Type;
        // This flag decides both Extended and which steps are considered. When it is false, the
        // non-legacy steps are left out entirely, not reported as locked.
        var extended = _drivers.GetDriver(type).TelescopeProceduresAvailable;

        // With the procedures flag down only the legacy steps are considered.
        var considered = extended ? steps : legacySteps;

        // May be null when the controller has no network address; such steps
        // are reported as unknown rather than probed.
        var rig = SequencerRig.For(controller, telescope.Id, telescope.Name);

        // An offline controller gets a short drop-dead budget on top of the
        // caller's token, and what it can't answer reads as unknown.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The online flag is read only once, so every step in this call sees the same value, both
        // for the budget and for the reason chosen on an unknown verdict.
        var online = controller.IsOnline;
        if (!online)
        {
            // Only an offline controller is held to the budget. An online controller's probes run
            // for as long as the caller's token allows.
            budget.CancelAfter(OfflineProbeBudget);
        }

        // All steps are probed at once, so an offline controller costs about one budget in total
        // rather than one per step. Task.WhenAll keeps the order of the considered steps, so the
        // options come back in procedure order.
        var options = await Task.WhenAll(considered.Select(async step =>
        {
            if (step.Parameter != "Filter")
            {
                return await DescribeStepAsync(step, type, controller, rig, online, budget.Token, ct);
            }

            // The empty-filter check comes before any probe. With no filters, a Filter step never
            // reaches the controller and never shows an empty picker.
            if (filters.Count == 0)
            {
                return Option(step, TelescopeProcedureStepState.Unsupported, NoFiltersReason);
            }

            var option = await DescribeStepAsync(step, type, controller, rig, online, budget.Token, ct);
            // Choices are added after the verdict. A Filter step that turns out Unsupported or
            // Unknown still carries the filter names.
            return option with { Choices = filters }; // keep every verdict, add the choices
        }));

        return new TelescopeProcedureCapabilities(
            Extended: extended,
            ExtendedReason: extended
                ? null
                : "Step ordering, flat panel steps, Get ready procedures and custom sequences are "
                    + "not available for " + TelescopeTypeNames.Display(type) + " controllers yet.",
            Options: options);
    }

    /// <summary>
    /// One step's state for the controller: a step without an operation is
    /// always available; otherwise the capability table is checked first and
    /// the controller is then probed for the operation.
    /// </summary>
    private async Task<TelescopeProcedureOptionDto> DescribeStepAsync(
        TelescopeProcedureStep step,
        TelescopeType type,
        TelescopeController controller,
        SequencerRunContext? rig,
        bool online,
        CancellationToken budget,
        CancellationToken ct)
    {
        var operation = step.Operation;
        // A step with no operation is never gated or probed. The MountDisposition reason is only a
        // note, and the step stays Available.
        if (operation is null)
        {
            return Option(
                step,
                TelescopeProcedureStepState.Available,
                step.Group == "MountDisposition" && !_capabilities.Supports(type, "Mount.SetTracking")
                    ? "Tracking cannot be switched off on this controller, so the mount is left exactly as it is; guiding still stops."
                    : null);
        }

        // The operation is the hard gate, checked before any probe.
        if (!_capabilities.Supports(type, operation))
        {
            // The capability table is checked before the address and before the probe. A step the
            // table rules out stays Unsupported even for an offline controller or one with no
            // address.
            return Option(step, TelescopeProcedureStepState.Unsupported, _capabilities.ExplainUnsupported(type, operation));
        }

        if (rig is null)
        {
            return Option(step, TelescopeProcedureStepState.Unknown, $"Controller '{controller.Name}' has no hostname or IP address, so this could not be checked.");
        }

        RigOperationVerdict verdict;
        try
        {
            // The probe gets the budget token, which is linked to the caller's token, so
            // cancelling either one stops it.
            verdict = await _probes.ProbeOperationAsync(rig, operation, budget);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the offline budget ran out - there is no knowing whether the
            // controller handles this command.
            return Option(step, TelescopeProcedureStepState.Unknown, OfflineReason);
        }

        // Any support value other than Supported or Unsupported counts as Unknown. When offline,
        // the probe's own reason is replaced by OfflineReason.
        return verdict.Support switch
        {
            RigOperationSupport.Supported => Option(step, TelescopeProcedureStepState.Available, null),
            RigOperationSupport.Unsupported => Option(step, TelescopeProcedureStepState.Unsupported, verdict.Reason),
            _ => Option(step, TelescopeProcedureStepState.Unknown, online ? verdict.Reason : OfflineReason),
        };
    }

    /// <summary>
    /// The After list defaults to an empty list and Choices always starts empty. Only the Filter
    /// path in DescribeAsync fills Choices.
    /// </summary>
    private static TelescopeProcedureOptionDto Option(TelescopeProcedureStep step, TelescopeProcedureStepState state, string? reason) =>
        new(
            step.Id,
            step.Label,
            step.Description,
            step.Group,
            state,
            reason,
            step.After ?? [],
            step.Parameter,
            []);
}

/// <summary>
/// Reads a telescope's saved filter names from its filter mappings, so
/// consumers can show only the filters someone could actually pick.
/// </summary>
public static class TelescopeProcedureFilters
{
    /// <summary>
    /// The telescope's filter names, one per distinct (ordinal) name, blank
    /// names skipped, ordered case-insensitively with ties broken ordinally.
    /// An empty list when the telescope has no mappings, which a Filter step
    /// reports Unsupported with
    /// <see cref="TelescopeProcedureCapabilityService.NoFiltersReason"/>.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ForAsync(IxvoRia.Api.Data.IxvoRiaDbContext db, Guid telescopeId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Blank names, duplicates and ordering are handled in memory after the query, so they
        // follow .NET string comparers rather than the database collation.
        var mappings = await db.TelescopeFilterMappings.Where(mapping => mapping.TelescopeId == telescopeId).Select(mapping => mapping.FilterName).ToListAsync(ct);

        // Distinct uses ordinal comparison, so "Ha" and "HA" both survive. The ordinal tie-break
        // then gives them a fixed order. For example, "b", "HA", "Ha", "a" sorts to "a", "HA",
        // "Ha", "b".
        return [.. mappings
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)];
    }
}
