using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Projects.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Runs one of a telescope's procedures.
///
/// <para>
/// Two modes, both of which land in the same place:
/// </para>
///
/// <list type="bullet">
///   <item>
///     <description>
///       <b>Use the standard sequence.</b> The event's step list is handed to the sequence that
///       fills the event's role (<c>telescope-get-ready</c> / <c>project-safe-idle</c>) as its
///       <c>Settings</c> value, and that sequence runs those steps across the hardware.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Use my own sequence.</b> The configured sequence runs, unchanged. Nothing is passed
///       to it.
///     </description>
///   </item>
/// </list>
///
/// <para>
/// Either way the launch goes through <see cref="SequenceLaunchService.LaunchAsync"/> - the same
/// door as every other run - and returns the instance. The caller decides whether to wait for it.
/// </para>
/// </summary>
public sealed class TelescopeProcedureLauncher : ITelescopeProcedureLauncher
{
    private readonly IxvoRiaDbContext _db;
    private readonly TelescopeProcedureResolver _procedures;
    private readonly SequenceRoleResolver _roles;
    private readonly SequenceRoleSemanticValidatorRegistry _semantics;
    private readonly SequenceValueTypeRegistry _valueTypes;
    private readonly SequenceLaunchService _launches;

    /// <summary>The variable the standard sequences read their steps from.</summary>
    private const string SettingsInput = "Settings";

    public TelescopeProcedureLauncher(
        IxvoRiaDbContext db,
        TelescopeProcedureResolver procedures,
        SequenceRoleResolver roles,
        SequenceRoleSemanticValidatorRegistry semantics,
        SequenceValueTypeRegistry valueTypes,
        SequenceLaunchService launches)
    {
        _db          = db;
        _procedures  = procedures;
        _roles       = roles;
        _semantics   = semantics;
        _valueTypes  = valueTypes;
        _launches    = launches;
    }

    /// <inheritdoc />
    public async Task<TelescopeProcedureLaunchResult> LaunchAsync(
        Guid telescopeId,
        TelescopeProcedureEvent @event,
        Guid? instanceId = null,
        CancellationToken ct = default)
    {
        ResolvedTelescopeProcedure procedure;
        try
        {
            // Only InvalidOperationException becomes a refusal; any other exception, cancellation
            // included, reaches the caller.
            procedure = await _procedures.ResolveAsync(telescopeId, @event, ct);
        }
        catch (InvalidOperationException ex)
        {
            return Refused(
                "ProcedureUnreadable",
                ex.Message,
                summary: null);
        }

        var summary = TelescopeProcedureSummary.Describe(procedure);
        // OriginFor throws for an event other than GetReady or StandDown, so such an event fails here
        // in both modes rather than coming back as a refusal.
        var origin  = OriginFor(@event);

        // Custom mode skips the role lookup and the contract check, so the chosen sequence is
        // started without being checked against either role.
        if (procedure.Mode == TelescopeProcedureMode.CustomSequence)
        {
            if (procedure.SequenceId is not { } chosenSequence)
            {
                return Refused(
                    "NotFound",
                    @event.DisplayName() + " is set to run a custom sequence, but no sequence is " +
                    "chosen for it.",
                    summary);
            }

            // The sequence runs as configured. Nothing is handed to it.
            return await StartAsync(new SequenceLaunchRequest(
                chosenSequence,
                TelescopeId: telescopeId,
                Inputs: new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal),
                Origin: origin,
                InstanceId: instanceId), @event, summary, ct);
        }

        // Refused only when the list is empty and the rules report no problem with that. An empty
        // list the rules object to goes on to the role sequence, which then reports its own
        // refusal.
        if (procedure.Steps.Count == 0 &&
            TelescopeProcedureRules.Validate(@event, procedure.Steps).Count == 0)
        {
            return Refused(
                "NothingToRun",
                "This telescope has no " + @event.DisplayName() + " procedure, so there was nothing " +
                "to run.",
                summary);
        }

        var roleKey = RoleFor(@event);

        // Which sequence currently fills the role - and, just as importantly, whether it still
        // fits. The role's sequence may have been edited since the operator chose it.
        var sequenceId = await _roles.ResolveAsync(roleKey, ct);
        // The role is resolved before anything is loaded, so a missing role is reported on its own
        // and no sequence loading is done for it.
        if (sequenceId is null)
        {
            return Refused(
                "ProcedureRoleMissing",
                "No sequence currently fills the " + roleKey + " role.",
                summary);
        }

        // The loader is passed in so the role listing reads sequences in the same delivery shape
        // as the definition loaded next.
        var roles      = await _roles.ListAsync(LoadDefinitionAsync, ct);
        var role       = roles.SingleOrDefault(x => x.RoleKey == roleKey);
        var definition = await LoadDefinitionAsync(sequenceId.Value, ct);

        // A null definition means the resolved id points at a sequence that has since been
        // deleted. A missing role entry is reported with the same code.
        if (role is null || definition is null)
        {
            return Refused(
                "ProcedureRoleMissing",
                "The sequence selected for " + roleKey + " no longer exists.",
                summary);
        }

        // The check runs on every launch, not once at selection, so edits made after the operator
        // chose the sequence are caught before any hardware moves.
        var contract = await _semantics.CheckAsync(
            roleKey,
            new SequenceContract(role.Inputs, role.Outputs),
            definition,
            _valueTypes,
            LoadDefinitionAsync,
            ct);

        if (!contract.Ok)
        {
            return Refused(
                "ProcedureRoleIncompatible",
                $"'{definition.Name}', the sequence chosen for the {roleKey} role, can no longer " +
                $"run a {@event.DisplayName()} step list. " + string.Join(" ", contract.Problems),
                summary);
        }

        // Ordinal keys, so the binding reaches the sequence only under the exact name "Settings";
        // a different casing would not match.
        var inputs = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal)
        {
            [SettingsInput] = EncodeSettings(@event, procedure.Steps, procedure.WarmsAfterwards),
        };

        return await StartAsync(new SequenceLaunchRequest(
            sequenceId.Value,
            TelescopeId: telescopeId,
            Inputs: inputs,
            Origin: origin,
            InstanceId: instanceId), @event, summary, ct);
    }

    // ---- Launch -------------------------------------------------------

    /// <summary>
    /// Launches through <see cref="SequenceLaunchService.LaunchAsync"/> - the same door as every
    /// other run - and folds the outcome into a launch result.
    /// </summary>
    private async Task<TelescopeProcedureLaunchResult> StartAsync(
        SequenceLaunchRequest request,
        TelescopeProcedureEvent @event,
        string summary,
        CancellationToken ct)
    {
        var launched = await _launches.LaunchAsync(request, ct);
        // On success the instance is returned without waiting; whether to wait is left to the
        // caller.
        if (launched.Succeeded)
        {
            return new TelescopeProcedureLaunchResult(
                true, launched.Instance.Id, FailureCode: null, Message: null, Summary: summary);
        }

        var refusal = launched.Refusal;
        // The refusal kind's enum name becomes the code, so callers see the launch service's own
        // codes next to this class's string codes.
        return Refused(refusal.Kind.ToString(), Describe(refusal, @event), summary);
    }

    private static string Describe(SequenceLaunchRefusal refusal, TelescopeProcedureEvent @event)
    {
        // The refusal's own messages carry the actionable text, so they are preferred over the
        // generic sentences below.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(refusal.Message))
        {
            parts.Add(refusal.Message.Trim());
        }

        // Errors may be null; blank messages are dropped so the joined text has no empty gaps.
        parts.AddRange((refusal.Errors ?? Array.Empty<SequenceValidationIssueDto>())
            .Select(error => error.Message)
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Select(message => message.Trim()));

        if (parts.Count > 0)
        {
            return string.Join(" ", parts);
        }

        // Reached only when the refusal carries no usable text at all. NotFound gets its own
        // sentence because the usual cause is a deleted sequence.
        return refusal.Kind != SequenceLaunchRefusalKind.NotFound
            ? "The " + @event.DisplayName() + " procedure could not be started."
            : "The sequence chosen for " + @event.DisplayName() + " no longer exists.";
    }

    /// <summary>
    /// Summary is null only when the procedure could not be read, since there is nothing to
    /// describe then.
    /// </summary>
    private static TelescopeProcedureLaunchResult Refused(string code, string message, string? summary)
        => new(false, null, code, message, summary);

    // ---- The established roles ---------------------------------------

    /// <summary>
    /// The established role each event fills.
    /// </summary>
    private static string RoleFor(TelescopeProcedureEvent @event)
        => @event switch
        {
            TelescopeProcedureEvent.GetReady  => "telescope-get-ready",
            TelescopeProcedureEvent.StandDown => "project-safe-idle",
            _ => throw new ArgumentOutOfRangeException(nameof(@event), @event, null),
        };

    /// <summary>
    /// Which run an event's hand-over is, so an operator can tell a procedure's hand-over
    /// from other runs.
    /// </summary>
    public static SequenceInstanceOrigin OriginFor(TelescopeProcedureEvent @event)
        => @event switch
        {
            TelescopeProcedureEvent.GetReady  => SequenceInstanceOrigin.TelescopeGetReady,
            TelescopeProcedureEvent.StandDown => SequenceInstanceOrigin.ProjectSafeIdle,
            _ => throw new ArgumentOutOfRangeException(nameof(@event), @event, null),
        };

    // ---- Settings -----------------------------------------------------

    private static System.Text.Json.JsonElement EncodeSettings(
        TelescopeProcedureEvent @event, IReadOnlyList<string> steps, bool warmAfterwards)
        => @event switch
        {
            TelescopeProcedureEvent.GetReady =>
                ProjectSequenceValueCodecs.EncodeGetReadySettings(TelescopeGetReadySettings.For(steps)),
            TelescopeProcedureEvent.StandDown =>
                ProjectSequenceValueCodecs.EncodeSafeIdleSettings(
                    ProjectSafeIdleSettings.For(steps, warmAfterwards)),
            _ => throw new ArgumentOutOfRangeException(nameof(@event), @event, null),
        };

    /// <summary>Loads a sequence in its delivery shape, or null when it does not exist.</summary>
    private async Task<SequenceDefinitionDto?> LoadDefinitionAsync(Guid id, CancellationToken ct)
    {
        // Read without tracking, as the definition is only mapped to a DTO and never saved.
        var entity = await _db.Sequences
            .AsNoTracking()
            .Include(x => x.Items)
            .Include(x => x.Links)
            .Include(x => x.Variables)
            .SingleOrDefaultAsync(x => x.Id == id, ct);

        if (entity is null)
        {
            return null;
        }

        // Bindings are matched through their item's sequence id, because a binding holds only its
        // item id, not the sequence's.
        var bindings = await _db.SequenceItemBindings
            .AsNoTracking()
            .Where(binding => _db.SequenceItems.Any(item =>
                item.Id == binding.SequenceItemId && item.SequenceId == id))
            .ToListAsync(ct);

        // The bindings are handed over separately because the entity's includes do not load them.
        return SequenceDtoMapper.ToDefinitionDto(entity, bindings);
    }
}
