using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs.Procedures;
using IxvoRia.Api.Models;
using IxvoRia.Api.Models.Procedures;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// Validates and persists one of a telescope's two procedures.
/// </summary>
/// <remarks>
/// A procedure is saved as a whole — the mode, its steps and their order,
/// everything that is settled beside them — so this writes one row and saves
/// once, and a caller that changes two things cannot leave the night with one
/// of them done.
///
/// The steps a telescope is offered are worked out with the filters from
/// <c>TelescopeProcedureFilters</c>.
/// </remarks>
public sealed class TelescopeProcedureWriter
{
    private readonly IxvoRiaDbContext db;
    private readonly TelescopeProcedureResolver resolver;
    private readonly TelescopeProcedureCapabilityService capabilities;
    private readonly CustomProcedureSequenceCheck sequences;
    private readonly TimeProvider timeProvider;

    public TelescopeProcedureWriter(IxvoRiaDbContext db, TelescopeProcedureResolver resolver,
        TelescopeProcedureCapabilityService capabilities, CustomProcedureSequenceCheck sequences,
        TimeProvider timeProvider)
    {
        this.db = db;
        this.resolver = resolver;
        this.capabilities = capabilities;
        this.sequences = sequences;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Checks a request against the procedure that would result, and keeps it
    /// if that procedure is sound.
    /// </summary>
    /// <remarks>
    /// The steps are checked against the procedure rules first, then against
    /// what the capability service says the telescope's controller can do.
    /// </remarks>
    public async Task<TelescopeProcedureSaveResult> SaveAsync(Telescope telescope,
        TelescopeProcedureEvent @event, SaveTelescopeProcedureRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(telescope);
        ArgumentNullException.ThrowIfNull(request);

        if (!Enum.IsDefined(@event))
        {
            return Invalid("InvalidEvent", "A procedure belongs to Get ready or to Stand down.");
        }

        if (!Enum.IsDefined(request.Mode))
        {
            return Invalid("InvalidMode", "Choose whether this procedure runs a list of steps or a custom sequence.");
        }

        var eventName = @event.DisplayName();
        var custom = request.Mode == TelescopeProcedureMode.CustomSequence;
        // A missing step list is treated as empty, and the copy keeps later checks and the encoded
        // row from seeing any change the caller makes to the request.
        IReadOnlyList<string> steps = [.. request.Steps ?? []];

        // Rule problems are checked before the capability service is asked, so a malformed request
        // never reaches the controller.
        var problems = TelescopeProcedureRules.Validate(@event, steps);
        if (problems.Count > 0)
        {
            return Invalid("InvalidSteps", $"These steps are not a valid {eventName} procedure.", problems.Select(problem => problem.Message).ToList());
        }

        var offered = await capabilities.DescribeAsync(
            telescope, @event, ct, await TelescopeProcedureFilters.ForAsync(this.db, telescope.Id, ct));

        if (!offered.Extended)
        {
            // The steps a telescope can always be given are the legacy ones. A
            // list made only of those may be saved; a custom sequence or any
            // other step is refused.
            var keepsLegacyPrefix = !custom && !steps.Any(
                static id => !TelescopeProcedureSteps.TryGet(id, out var step) || !step.Legacy);

            if (!keepsLegacyPrefix)
            {
                return Conflict(
                    "ProceduresNotEnabled",
                    offered.ExtendedReason ?? $"Procedures are not available for '{telescope.Name}' yet.");
            }
        }

        var row = await this.db.TelescopeProcedures
            .SingleOrDefaultAsync(candidate => candidate.TelescopeId == telescope.Id && candidate.Event == @event, ct);

        // Steps that are already stored are not checked again; only the steps
        // this request adds have to be available on the controller.
        var stored = await this.StoredStepsAsync(telescope.Id, @event, row, ct);
        // Each step id is compared whole and by ordinal, argument included, so a stored step given
        // a new argument counts as added and is checked. Duplicates in the request are each
        // checked; one unavailable step is reported once per occurrence.
        var unavailable = steps.Where(id => !stored.Contains(id, StringComparer.Ordinal))
            .Select(id => Unavailable(id, offered.Options)).OfType<string>().ToArray();
        if (unavailable.Length > 0)
        {
            return Conflict(
                "StepUnavailable",
                unavailable.Length == 1
                    ? $"'{telescope.Name}' cannot be given this step right now."
                    : $"'{telescope.Name}' cannot be given these steps right now.",
                unavailable);
        }

        Guid sequenceId;
        if (custom)
        {
            // Only a custom save needs a sequence; a list save ignores any SequenceId and clears
            // the stored one.
            if (request.SequenceId is not { } chosen)
            {
                return Invalid(
                    "SequenceRequired",
                    $"Choose the sequence '{telescope.Name}' runs for {eventName}.");
            }

            sequenceId = chosen;
            var reasons = await sequences.CheckAsync(sequenceId, telescope.TelescopeController?.Type, ct);
            if (reasons.Count > 0)
            {
                return Conflict(
                    "CustomSequenceUnusable",
                    $"That sequence cannot be the {eventName} procedure of '{telescope.Name}'.",
                    reasons);
            }
        }

        var getReady = @event == TelescopeProcedureEvent.GetReady;
        // No failure policy keeps the stored one; only a defined value may replace it, and only at
        // Get ready.
        if (getReady && request.FailurePolicy is { } raw && !Enum.IsDefined(raw))
        {
            return Invalid("InvalidFailurePolicy", "Choose what a failed Get ready does: leave Projects unauthorized, or authorize them anyway.");
        }

        var standDown = @event == TelescopeProcedureEvent.StandDown;
        // No grace minutes leaves the telescope's grace period as it is.
        if (standDown && request.GraceMinutes is { } stuck && EndOfNightGrace.Validate(stuck) is { } refusal)
        {
            return Invalid("InvalidGraceMinutes", refusal);
        }

        // The polar-alignment check belongs to Get ready; at Stand down the
        // request's polar-alignment settings are ignored.
        var polarAlignment = @event == TelescopeProcedureEvent.GetReady ? request.PolarAlignment : null;
        if (polarAlignment is not null)
        {
            var polarAlignmentProblems = new[]
            {
                PolarAlignmentCheckSettings.ValidateTolerance(polarAlignment.ToleranceArcminutes),
                PolarAlignmentCheckSettings.ValidateInterval(polarAlignment.IntervalHours),
            }.OfType<string>().ToArray();

            if (polarAlignmentProblems.Length > 0)
            {
                return Invalid(
                    "InvalidPolarAlignment", "The polar alignment check cannot be set like this.", polarAlignmentProblems);
            }
        }

        // Every check above returns before this point, so a refused request never adds a row or
        // touches the telescope.
        if (row is null)
        {
            row = new TelescopeProcedure { TelescopeId = telescope.Id, Event = @event };
            this.db.TelescopeProcedures.Add(row);
        }

        row.Mode = request.Mode;
        row.StepsJson = TelescopeProcedureDocument.Encode(steps);
        // Read from the request again because sequenceId is only assigned on the custom path;
        // custom requests reached here with a non-null SequenceId.
        row.SequenceId = custom ? request.SequenceId : null;
        if (getReady && request.FailurePolicy is { } policy)
        {
            row.FailurePolicy = policy;
        }

        row.UpdatedAt = this.timeProvider.GetUtcNow();

        // The grace period belongs to the telescope rather than to the step, and
        // only a Stand down save changes it.
        var graceChanged = false;
        // graceChanged is true only when the value really differs, so saving the same grace period
        // again reports no change.
        if (standDown && request.GraceMinutes is { } grace && telescope.EndOfNightGraceMinutes != grace)
        {
            telescope.EndOfNightGraceMinutes = grace;
            graceChanged = true;
        }

        // The polar-alignment settings live on the telescope beside the step
        // that uses them, and a save that changes them names the whole block.
        if (polarAlignment is not null)
        {
            telescope.PolarAlignmentToleranceArcminutes = polarAlignment.ToleranceArcminutes;
            telescope.PolarAlignmentCheckIntervalHours = polarAlignment.IntervalHours;
        }

        // The procedure row and the telescope's grace and alignment settings go in this one
        // SaveChangesAsync, so they are stored together or not at all.
        await this.db.SaveChangesAsync(ct);
        // A null refusal marks success.
        return new TelescopeProcedureSaveResult(null, graceChanged);
    }

    /// <summary>
    /// The steps already stored in <paramref name="row"/>, or the ones the
    /// resolver works out when there is no row yet.
    /// </summary>
    /// <remarks>
    /// Steps that cannot be read count as none for a stored row, and as the
    /// event's default procedure when there is no row.
    /// </remarks>
    private async Task<IReadOnlyList<string>> StoredStepsAsync(
        Guid telescopeId, TelescopeProcedureEvent @event, TelescopeProcedure? row, CancellationToken ct)
    {
        try
        {
            return row is not null
                ? TelescopeProcedureDocument.Decode(row.StepsJson)
                : (await this.resolver.ResolveAsync(telescopeId, @event, ct)).Steps;
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException is caught here. With no row, the event's default
            // steps stand in, so default steps still skip the availability check; with a stored
            // row that cannot be read, nothing counts as stored and every requested step is
            // checked.
            return row is null ? ResolvedTelescopeProcedure.Default(@event).Steps : [];
        }
    }

    /// <summary>
    /// Why a step cannot be given to the telescope, or null when it can.
    /// </summary>
    private static string? Unavailable(string stepId, IReadOnlyList<TelescopeProcedureOptionDto> options)
    {
        var entry = TelescopeProcedureStepRef.Parse(stepId);
        var option = options.FirstOrDefault(candidate => candidate.Step == entry.Id);
        if (option is not null && option.State == TelescopeProcedureStepState.Available)
        {
            // A step with no parameter, or given no argument, passes on availability alone.
            // Otherwise the argument must match one of the option's choices exactly, case
            // included, and a null choice list accepts nothing.
            if (option.Parameter is null || entry.Argument is null
                || (option.Choices ?? Array.Empty<string>()).Contains(entry.Argument, StringComparer.Ordinal))
            {
                return null;
            }

            return option.Parameter == "Filter"
                ? $"{option.Label} — '{entry.Argument}' is not one of the filters saved for this telescope."
                : $"{option.Label} — '{entry.Argument}' is not something this step can be told.";
        }

        // A step the controller did not report keeps its catalogue label, or its raw id when the
        // catalogue does not know it, so the message still names what was refused.
        var label = option?.Label
            ?? (TelescopeProcedureSteps.TryGet(stepId, out var step) ? step.Label : stepId);
        // A reason given by the capability service wins. Otherwise an Unknown state is reported as
        // a controller that could not be asked, and any other state, or no option at all, as one
        // that cannot do the step.
        var reason = option?.Reason
            ?? (option?.State == TelescopeProcedureStepState.Unknown
                ? "The controller could not be asked whether it can do this."
                : "This telescope's controller cannot do this.");
        return $"{label} — {reason}";
    }

    /// <summary>
    /// Invalid is for a request that is wrong in itself; Conflict, below, for one the telescope,
    /// its controller or the chosen sequence cannot take as it stands.
    /// </summary>
    private static TelescopeProcedureSaveResult Invalid(string code, string message, IReadOnlyList<string>? problems = null) =>
        new(new TelescopeProcedureRefusal(code, message, TelescopeProcedureRefusalKind.Invalid, problems ?? []), false);

    private static TelescopeProcedureSaveResult Conflict(string code, string message, IReadOnlyList<string>? problems = null) =>
        new(new TelescopeProcedureRefusal(code, message, TelescopeProcedureRefusalKind.Conflict, problems ?? []), false);
}
