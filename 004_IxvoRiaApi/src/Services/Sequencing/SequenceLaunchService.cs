/*
 * Starts one sequence run, or returns a refusal that says why not. LaunchAsync runs its checks in
 * a fixed order: load, expand (with LoadAsync as the loader), telescope lookup, Start-mode
 * validation, inputs, then rig preflight. The first check that fails returns
 * SequenceLaunchResult.Refused with its kind, and nothing is written. Only after every check
 * passes does it take the static gate. Under the gate it repeats the busy check, saves the
 * instance and its work-task lease together, and enqueues the lease id. CheckInputs,
 * InitialVariables and DebugState shape the instance's stored JSON from the expanded definition
 * and the request.
 */
using System.Text.Json;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing.Debugging;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The one door every run goes through: it loads and expands the sequence, checks it in Start
/// mode, checks the inputs and the rig, refuses a second run of the same sequence or on the same
/// rig, then records the instance and queues its run lease.
/// </summary>
public sealed class SequenceLaunchService
{
    /// <summary>Makes the busy check and the insert one step for every launch in this process.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly IxvoRiaDbContext _db;
    private readonly SequenceGraphValidator _validator;
    private readonly SequenceRigPreflight _preflight;
    private readonly SequenceValueTypeRegistry _types;
    private readonly ITaskQueue _tasks;
    private readonly ILogger<SequenceLaunchService> _logger;

    public SequenceLaunchService(
        IxvoRiaDbContext db,
        SequenceGraphValidator validator,
        SequenceRigPreflight preflight,
        SequenceValueTypeRegistry types,
        ITaskQueue tasks,
        ILogger<SequenceLaunchService> logger)
    {
        _db = db;
        _validator = validator;
        _preflight = preflight;
        _types = types;
        _tasks = tasks;
        _logger = logger;
    }

    public async Task<SequenceLaunchResult> LaunchAsync(SequenceLaunchRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // LoadAsync yields null when no row has this id, so a deleted sequence is refused as
        // NotFound before any expansion work.
        var stored = await LoadAsync(request.DefinitionId, ct);
        if (stored is null)
            return SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.NotFound, "That sequence no longer exists.");

        // Expansion errors carry only a code and a message, so the six trailing nulls leave every
        // location field of the issue DTOs empty.
        var expansion = await SequenceExpansion.ExpandAsync(stored, LoadAsync, ct);
        if (expansion.Definition is not { } definition)
            return SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.InvalidDefinition,
                string.Join(" ", expansion.Errors.Select(e => e.Message)),
                [.. expansion.Errors.Select(e => new SequenceValidationIssueDto(e.Code, e.Message, null, null, null, null, null, null))]);

        // With no TelescopeId the run has no rig. The validator then gets a null telescope type,
        // preflight is skipped, and the busy check matches on the sequence only.
        Models.Telescope? telescope = null;
        if (request.TelescopeId is { } telescopeId)
        {
            // The controller is included because SequencerRig.For needs it to build the rig below.
            telescope = await _db.Telescopes.AsNoTracking().Include(t => t.TelescopeController)
                .FirstOrDefaultAsync(t => t.Id == telescopeId, ct);
            if (telescope is null)
                return SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.NotFound, "That telescope no longer exists.");
        }

        // Start mode checks the expanded definition. The message quotes only the first error, but
        // every error goes back as DTOs.
        var validation = await _validator.ValidateAsync(definition, telescope?.Type, SequenceValidationMode.Start);
        if (!validation.IsValid)
            return SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.InvalidDefinition,
                $"'{stored.Name}' cannot start: {validation.Errors[0].Message}",
                SequenceDtoMapper.ToDtos(validation.Errors));

        // Null inputs become an empty ordinal map so CheckInputs still runs. For example, an input
        // "target" with no default and no supplied value is refused here.
        var inputs = request.Inputs ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (CheckInputs(definition, inputs) is { } inputProblem)
            return SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.InvalidInputs, inputProblem);

        // A telescope whose controller gives no rig is refused outright rather than run without
        // preflight.
        var rig = telescope is null ? null : SequencerRig.For(telescope.TelescopeController, telescope.Id, telescope.Name);
        if (telescope is not null && rig is null)
            return SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.RigPreflightFailed,
                $"'{telescope.Name}' has no controller address IxvoRia can reach.");
        if (rig is not null)
        {
            var refused = await _preflight.InspectAsync(definition, rig, inputs, ct);
            if (refused.Count > 0)
                return SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.RigPreflightFailed,
                    refused[0].Message, SequenceDtoMapper.ToDtos(refused));
        }

        // A ProjectExecutionId with no matching row yields null here. The instance still stores
        // the requested id; projectId only feeds the success result.
        Guid? projectId = request.ProjectExecutionId is { } executionId
            ? await _db.ProjectExecutions.Where(x => x.Id == executionId).Select(x => (Guid?)x.ProjectId).FirstOrDefaultAsync(ct)
            : null;

        // If cancellation fires while waiting, WaitAsync throws before the try, so no Release runs
        // for a slot that was never taken.
        await Gate.WaitAsync(ct);
        try
        {
            // This matches a non-terminal run of the same sequence, or of the same telescope when
            // one was requested. Because the gate is held until after SaveChangesAsync, two
            // launches in this process cannot both pass this check.
            var busy = await _db.SequenceInstances.AsNoTracking()
                .Where(i => SequenceInstanceStatuses.NonTerminal.Contains(i.Status)
                            && (i.SequenceId == stored.Id || (request.TelescopeId != null && i.TelescopeId == request.TelescopeId)))
                .Select(i => new { i.Id, i.SequenceId })
                .FirstOrDefaultAsync(ct);
            // A same-sequence match wins. Any other match can only come from the telescope clause,
            // so TelescopeId was set and telescope was loaded, which makes the null-forgiving
            // access hold.
            if (busy is not null)
                return busy.SequenceId == stored.Id
                    ? SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.DefinitionBusy,
                        $"'{stored.Name}' is already running (run {busy.Id}). Stop it before starting it again.")
                    : SequenceLaunchResult.Refused(SequenceLaunchRefusalKind.RigBusy,
                        $"'{telescope!.Name}' is busy with another sequence (run {busy.Id}).");

            // The instance records the expanded definition as compiled at launch, the inputs, and
            // the starting variables. Debug state is built only when Debug is set.
            var instance = new SequenceInstance
            {
                Id = request.InstanceId ?? Guid.NewGuid(),
                SequenceId = stored.Id,
                SequenceName = stored.Name,
                DefinitionSnapshotJson = SequenceDefinitionSnapshot.Compile(definition),
                InputValuesJson = JsonSerializer.Serialize(inputs, SequenceValueTypeRegistry.JsonOptions),
                VariablesJson = JsonSerializer.Serialize(InitialVariables(definition, inputs), SequenceValueTypeRegistry.JsonOptions),
                Origin = request.Origin,
                ProjectExecutionId = request.ProjectExecutionId,
                Status = SequenceInstanceStatus.Pending,
                DesiredState = SequenceDesiredState.Run,
                ControllerId = telescope?.TelescopeControllerId,
                TelescopeId = telescope?.Id,
                TelescopeName = telescope?.Name,
                TelescopeType = telescope?.Type,
                DebugMode = request.Debug,
                DebugStateJson = request.Debug ? DebugState(definition, request.ScriptBreakpoints) : null,
            };
            // The instance and its lease go into one SaveChangesAsync, so both rows are written
            // together. The queue is given the lease id only after that save returns.
            _db.SequenceInstances.Add(instance);
            var lease = SequenceRunTaskHandler.NewLease(instance.Id, instance.SequenceName, instance.TelescopeId);
            _db.WorkTasks.Add(lease);
            await _db.SaveChangesAsync(ct);
            await _tasks.EnqueuePersistedAsync(lease.Id, ct);

            _logger.LogInformation("Sequence {SequenceId} started as run {InstanceId} ({Origin})",
                stored.Id, instance.Id, request.Origin);
            return SequenceLaunchResult.Success(instance, projectId);
        }
        finally
        {
            // This runs on every path out of the try, including refusals and exceptions, so later
            // launches are not blocked.
            Gate.Release();
        }
    }

    private async Task<SequenceDefinitionDto?> LoadAsync(Guid id, CancellationToken ct)
    {
        // The definition is read without tracking, with items and their bindings, links and
        // variables. The bindings of all items are flattened into one sequence for the mapper.
        var sequence = await _db.Sequences.AsNoTracking()
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .FirstOrDefaultAsync(s => s.Id == id, ct);
        return sequence is null ? null : SequenceDtoMapper.ToDefinitionDto(sequence, sequence.Items.SelectMany(i => i.Bindings));
    }

    /// <summary>
    /// Every supplied value must name an input and fit its type; an input without a default must
    /// be supplied.
    /// </summary>
    private string? CheckInputs(SequenceDefinitionDto definition, IReadOnlyDictionary<string, JsonElement> inputs)
    {
        // ToDictionary throws if two input variables share a name. Ordinal keys mean "Target" and
        // "target" are different inputs.
        var declared = definition.Variables.Where(v => v.Scope == SequenceVariableScope.Input)
            .ToDictionary(v => v.Name, StringComparer.Ordinal);
        // The first unknown name or ill-typed value ends the check with that message. Complex
        // types are checked through the registry passed to TryCreate.
        foreach (var (name, value) in inputs)
        {
            if (!declared.TryGetValue(name, out var variable))
                return $"This sequence has no input called '{name}'.";
            if (!SequenceValue.TryCreate(variable.Type, value, _types, out _, out var error))
                return $"The input '{name}' is not a valid {variable.Type}: {error}";
        }
        // An input counts as required only when it has no default. For example, an input
        // "exposure" with a default may be left out, and InitialVariables then fills it.
        foreach (var variable in declared.Values)
        {
            if (!inputs.ContainsKey(variable.Name) && variable.DefaultValueJson is null)
                return $"This sequence needs a value for its input '{variable.Name}'.";
        }
        return null;
    }

    /// <summary>The run's first variable values: supplied inputs, else each variable's default.</summary>
    private static Dictionary<string, JsonElement> InitialVariables(
        SequenceDefinitionDto definition, IReadOnlyDictionary<string, JsonElement> inputs)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var variable in definition.Variables)
        {
            // Only Input-scope variables take supplied values; every other variable, and any
            // unsupplied input, falls back to its parsed default. A variable with neither is left
            // out of the map.
            if (variable.Scope == SequenceVariableScope.Input && inputs.TryGetValue(variable.Name, out var supplied))
                values[variable.Name] = supplied;
            else if (variable.DefaultValueJson is { } json)
            {
                // Clone detaches the element from the document, which the using disposes when the
                // block ends; without it the stored element would refer to freed memory.
                using var document = JsonDocument.Parse(json);
                values[variable.Name] = document.RootElement.Clone();
            }
        }
        return values;
    }

    /// <summary>
    /// Item breakpoints come from items flagged IsBreakpoint. Script breakpoints are keyed by the
    /// item id's string form, and a null map gives an empty set.
    /// </summary>
    private static string DebugState(SequenceDefinitionDto definition, Dictionary<Guid, int[]>? scriptBreakpoints) =>
        (SequenceDebugState.Empty with
        {
            ItemBreakpoints = [.. definition.Items.Where(i => i.IsBreakpoint).Select(i => i.Id)],
            ScriptBreakpoints = (scriptBreakpoints ?? []).ToDictionary(
                p => p.Key.ToString(), p => new ScriptBreakpointSet(p.Value)),
        }).Serialize();
}
