using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Drivers;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Models;
using IxvoRia.Api.Services;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Sequencing.Scripting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// The visual sequencer, started by hand. Designs are listed, saved, validated,
/// copied and started on a telescope.
///
/// This controller holds no run state of its own. A run is owned by the
/// SequenceLaunchService, which decides whether it may start and records it.
/// </summary>
[ApiController]
[Route("api/sequences")]
[ServiceFilter(typeof(SequencerFeatureGate))]
public class SequencesController(
    IxvoRiaDbContext db,
    SequenceActionRegistry actions,
    SequenceValueTypeRegistry valueTypes,
    SequenceGraphValidator validator,
    SequenceRigPreflight preflight,
    SequenceLaunchService launcher,
    ILogger<SequencesController> logger,
    PythonDetector? python = null,
    ScriptSyntaxChecker? syntax = null) : ControllerBase
{
    /// <summary>
    /// What the editor needs to draw its tools: the action descriptors, the field
    /// schemas of the value types, and whether Python scripting is available.
    /// </summary>
    [HttpGet("actions")]
    public IActionResult GetActions()
    {
        // Falls back to the shared detector when none was injected, so the catalog always reports
        // a scripting runtime, available or not.
        var runtime = (python ?? PythonDetector.Shared).Detect();
        return Ok(new SequenceActionCatalogDto(
            actions.Descriptors.Where(x => x.TypeId != "PerformMeridianFlip").ToList(),
            valueTypes.GetFieldSchemas(),
            new SequenceScriptingSupportDto(runtime.Available, runtime.Version)));
    }

    /// <summary>
    /// Check a script's source as it is being written, without starting anything
    /// and without there being a sequence to save it into.
    /// </summary>
    [HttpPost("scripts/validate")]
    public async Task<IActionResult> ValidateScript([FromBody] ValidateScriptRequest request, CancellationToken ct)
    {
        // No syntax checker is registered in this host, so 503 tells the editor checking is
        // unavailable rather than that the script is wrong.
        if (syntax is null) return StatusCode(503);

        var source = request?.Source;
        if (source is null)
            return BadRequest(new { title = "A script needs a source to check." });

        // The limit counts UTF-8 bytes, not characters: 262144 bytes is 256 KB. For example,
        // 100,000 characters that each take 3 bytes come to 300,000 bytes and are refused.
        if (System.Text.Encoding.UTF8.GetByteCount(source) > 262144)
            return BadRequest(new
            {
                title = "That script is larger than 256 KB. " +
                        "The whole item travels inside every sequence save and inside the snapshot pinned when a run starts, " +
                        "so a script this size is a problem worth solving now rather than at the telescope.",
            });

        // A missing language means "js". Trimming and lowercasing first means " Python " is
        // accepted as "python".
        var language = (request?.Language ?? "js").Trim().ToLowerInvariant();
        if (language is not ("js" or "python"))
            return BadRequest(new { title = $"'{language}' is not a language this build can check." });

        var result = await syntax.CheckAsync(language, source, ct);

        // Any status other than Ok or Errors becomes "unavailable" and still returns 200, so the
        // editor can show that the check could not run.
        var status = result.Status switch
        {
            ScriptSyntaxStatus.Ok => "ok",
            ScriptSyntaxStatus.Errors => "errors",
            _ => "unavailable",
        };

        return Ok(new ValidateScriptResponse(
            status,
            result.Errors.Select(e => new ScriptSyntaxErrorDto(e.Line, e.Column, e.Message)).ToList(),
            result.EngineName,
            result.EngineVersion));
    }

    /// <summary>
    /// The effective parameter descriptors for one type, resolved against the
    /// given configuration. Used to seed a newly added item.
    /// </summary>
    [HttpPost("actions/{typeId}/parameters")]
    public IActionResult ResolveActionParameters(
        string typeId,
        [FromBody] ResolveActionParametersRequest request)
    {
        // An unknown type id gives 404 rather than 400.
        if (!actions.TryGet(typeId, out var action))
            return NotFound(new { title = $"'{typeId}' is not an action type this version of IxvoRia has. " +
                                          $"It may belong to a sequence written by a newer version." });

        return Ok(new ResolvedActionParametersDto(
            action.Descriptor.TypeId,
            action.ResolveParameters(request?.ConfigJson),
            action.GetEffectiveRestartPolicy(request?.ConfigJson)));
    }

    /// <summary>
    /// Only the user's own library is listed here; Marketplace rows have a SystemKey.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
        => Ok(await SummariesAsync(s => s.SystemKey == null, ct));

    /// <summary>
    /// Items IxvoRia ships, for the Marketplace tab — the same summary shape as the
    /// user's own library, with each item's category attached.
    /// Kept apart from GetAll rather than mixed in: "System" items would otherwise sort
    /// among the user's own sequences.
    /// </summary>
    [HttpGet("marketplace")]
    public async Task<IActionResult> Marketplace(CancellationToken ct)
    {
        var rows = await SummariesAsync(s => s.SystemKey != null, ct);
        // Categories are looked up by exact, ordinal SystemKey. A shipped row with no entry in the
        // seeder's list gets a null category rather than an error.
        var categories = SystemSequenceSeeder.Load().ToDictionary(m => m.SystemKey, m => m.Category, StringComparer.Ordinal);
        // Sorting by name, ignoring case, replaces the newest-first order the summaries come back
        // in.
        return Ok(rows.Select(r => r with { SystemCategory = r.SystemKey != null && categories.TryGetValue(r.SystemKey, out var c) ? c : null })
                      .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                      .ToList());
    }

    /// <summary>
    /// Summaries of the sequences matching the filter, newest first.
    /// </summary>
    private async Task<List<SequenceSummaryDto>> SummariesAsync(
        System.Linq.Expressions.Expression<Func<Sequence, bool>> where, CancellationToken ct)
    {
        // This is a read-only query, so nothing loaded here is tracked or saved.
        var sequences = await db.Sequences.AsNoTracking()
            .Where(where)
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .OrderByDescending(s => s.UpdatedAt)
            .ToListAsync(ct);

        return sequences.Select(s =>
        {
            // Bindings belong to items, so the flat list is gathered from the loaded graph.
            var bindings = new List<SequenceItemBinding>();
            // Bindings are copied into a separate list because the mapper takes them separately
            // from the sequence.
            bindings.AddRange(s.Items.SelectMany(i => i.Bindings));
            return new SequenceSummaryDto(
                s.Id, s.Name, s.Description, s.SchemaVersion, s.Items.Count, s.CreatedAt, s.UpdatedAt,
                SequenceCardFactsReader.For(SequenceDtoMapper.ToDefinitionDto(s, bindings), actions),
                s.SystemKey, s.OriginSystemKey, s.SystemVersion);
        }).ToList();
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id, CancellationToken ct)
    {
        var sequence = await LoadDefinitionDtoAsync(id, ct);
        return sequence is null ? NotFound() : Ok(sequence);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateSequenceRequest request, CancellationToken ct)
    {
        var name = request.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            return BadRequest(new { title = "A sequence needs a name." });

        var sequence = new Sequence
        {
            Name = name,
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim(),
        };

        // Every new sequence starts with its Start and End items.
        sequence.Items.Add(new SequenceItem
        {
            SequenceId = sequence.Id,
            ActionTypeId = "Start",
            DisplayName = "Start",
            CanvasX = 0,
            CanvasY = 0,
        });
        sequence.Items.Add(new SequenceItem
        {
            SequenceId = sequence.Id,
            ActionTypeId = "End",
            DisplayName = "End",
            CanvasX = 600,
            CanvasY = 0,
        });

        db.Sequences.Add(sequence);
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Sequence {SequenceId} '{Name}' created", sequence.Id, sequence.Name);

        // Return what GetById would, so the two can never disagree in shape.
        db.ChangeTracker.Clear();
        // This is read back after the tracker is cleared, so the response reflects the stored
        // rows, including database defaults.
        var created = await LoadDefinitionDtoAsync(sequence.Id, ct);
        return CreatedAtAction(nameof(GetById), new { id = sequence.Id }, created);
    }

    /// <summary>
    /// Replaces a sequence's entire definition with what the editor sends —
    /// items, links, variables and bindings alike.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Save(Guid id, [FromBody] SaveSequenceDefinitionRequest request, CancellationToken ct)
    {
        var sequence = await db.Sequences
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .FirstOrDefaultAsync(s => s.Id == id, ct);

        if (sequence is null)
            return NotFound();

        // System sequences are refused before the name or body is looked at, so they can only be
        // copied, never edited.
        if (SystemSequenceGuard.IsSystem(sequence))
            return SystemSequenceGuard.SystemResult();

        var name = request.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            return BadRequest(new { title = "A sequence needs a name." });

        // Missing collections count as empty. An omitted Items list therefore fails below for
        // lacking Start and End, rather than wiping the sequence.
        var items = request.Items ?? [];
        var links = request.Links ?? [];
        var variables = request.Variables ?? [];
        var bindings = request.Bindings ?? [];

        // Script bindings are removed before validation, so the structural checks and the
        // duplicate-id lookup see only what will be written.
        bindings = SequenceDefinitionWriter.WithoutScriptBindings(items, bindings);

        // Structural checks first — duplicate ids, dangling links, dangling
        // bindings, duplicated names.
        var structureError = Validate(items, links, variables, bindings);
        if (structureError is not null)
            return BadRequest(new { title = structureError });

        // Refuse ids that already belong to another sequence.
        var borrowed = await FindBorrowedIdAsync(id, items, links, variables, bindings, ct);
        if (borrowed is not null)
            return BadRequest(new { title = borrowed });

        // The definition replacement and the header update commit together. If anything throws
        // before the commit, disposing the transaction in finally rolls both back.
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            await SequenceDefinitionWriter.ReplaceAsync(db, sequence,
                items, links, variables, bindings, ct);

            sequence.Name = name;
            sequence.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
            sequence.CanvasJson = request.CanvasJson;
            sequence.UpdatedAt = DateTimeOffset.UtcNow;

            // This save also writes the changes ReplaceAsync made to the tracked graph.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // Drop every tracked instance before reading back, so the response
            // describes what is in the database.
            db.ChangeTracker.Clear();

            var saved = await LoadDefinitionDtoAsync(id, ct);
            logger.LogInformation("Sequence {SequenceId} saved — {Items} items, {Links} links, {Variables} variables, {Bindings} bindings",
                id, items.Count, links.Count, variables.Count, bindings.Count);

            // Validated after the commit, deliberately: a sequence that cannot run
            // yet must still be savable. Validation reports; it does not gate.
            var validation = await validator.ValidateAsync(saved, null, SequenceValidationMode.Design);

            return Ok(new SaveSequenceDefinitionResponse(
                saved,
                SequenceDtoMapper.ToDtos(validation.Errors),
                SequenceDtoMapper.ToDtos(validation.Warnings)));
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Design-time validation of the stored sequence without starting anything.
    ///
    /// With a telescope chosen, this also inspects that telescope's rig, unless
    /// the telescope is offline, in which case a warning is added instead.
    /// </summary>
    [HttpPost("{id:guid}/validate")]
    public async Task<IActionResult> ValidateGraph(Guid id, [FromQuery] Guid? telescopeId, CancellationToken ct)
    {
        var definition = await LoadDefinitionDtoAsync(id, ct);
        if (definition is null)
            return NotFound();

        TelescopeType? telescopeType = null;
        SequencerRunContext? rig = null;
        string? offlineWarning = null;

        // The telescope is optional. Without one, only the definition itself is validated.
        if (telescopeId is { } chosen)
        {
            var telescope = await db.Telescopes.AsNoTracking()
                .Include(t => t.TelescopeController)
                .FirstOrDefaultAsync(t => t.Id == chosen, ct);
            if (telescope is null)
                return BadRequest(new { title = "That telescope no longer exists." });

            telescopeType = telescope.Type;

            // An offline telescope is not a validation error: the user is told, and
            // the preflight is skipped.
            if (telescope.TelescopeController is { IsOnline: true } &&
                TelescopeOnlineStatus.HasConfirmedIdentity(telescope.TelescopeController) &&
                !TelescopeOnlineStatus.IsOnline(telescope, null))
            {
                offlineWarning = "This telescope is offline: its controller is currently " +
                                 "capturing with another telescope.";
            }
            else
            {
                // The rig is only built for the preflight. Nothing is started.
                rig = SequencerRig.For(telescope.TelescopeController, telescope.Id, telescope.Name);
            }
        }

        // The telescope type is still passed when the telescope is offline, so type-specific rules
        // apply either way.
        var validation = await validator.ValidateAsync(
            definition, telescopeType, SequenceValidationMode.Design);

        var warnings = validation.Warnings.ToList();
        if (offlineWarning is not null)
        {
            warnings.Add(new SequenceValidationIssue(
                "telescope-offline", offlineWarning,
                null, null, null, null, null, null));
        }
        if (rig is not null)
            warnings.AddRange(await preflight.InspectAsync(
                definition, rig, new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal), ct));

        return Ok(new SequenceValidationResponse(
            SequenceDtoMapper.ToDtos(validation.Errors),
            SequenceDtoMapper.ToDtos(warnings)));
    }

    /// <summary>
    /// Starts a sequence on a telescope and returns immediately; the run continues
    /// in the background. The launch service either refuses or records the run.
    /// </summary>
    [HttpPost("{id:guid}/start")]
    public async Task<IActionResult> Start(Guid id,
        [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)]
        StartSequenceRequest? request, CancellationToken ct)
    {
        // A missing body is allowed; it leaves the telescope, inputs and breakpoints null and
        // debug off, and the launch service decides what that means.
        var launched = await launcher.LaunchAsync(new SequenceLaunchRequest(
            DefinitionId: id,
            TelescopeId: request?.TelescopeId,
            Inputs: request?.Inputs,
            Debug: request?.Debug ?? false,
            ScriptBreakpoints: request?.ScriptBreakpoints,
            Origin: SequenceInstanceOrigin.User), ct);

        if (launched.Instance is not null)
            return Accepted(SequenceRunDtoMapper.ToDto(launched.Instance, launched.ProjectId));

        // When the launch service returns no Instance, it is expected to set a Refusal; this line
        // relies on that.
        var refusal = launched.Refusal!;
        // NotFound carries a body only when the refusal has a message.
        return refusal.Kind switch
        {
            SequenceLaunchRefusalKind.NotFound
                => refusal.Message is null ? NotFound() : NotFound(new { title = refusal.Message }),

            SequenceLaunchRefusalKind.InvalidDefinition or SequenceLaunchRefusalKind.RigPreflightFailed =>
                BadRequest(new StartSequenceRefusedResponse(refusal.Message, refusal.Errors ?? [])),

            // A busy sequence and a busy rig are the same refusal on 409.
            SequenceLaunchRefusalKind.DefinitionBusy or SequenceLaunchRefusalKind.RigBusy
                => Conflict(new { title = refusal.Message }),

            _ => BadRequest(new { title = refusal.Message }),
        };
    }

    /// <summary>
    /// Copies a sequence under a fresh id, with ids derived for every row and a
    /// name that does not collide. A Marketplace item is added to the library this way.
    /// </summary>
    [HttpPost("{id:guid}/copy")]
    public async Task<IActionResult> Copy(Guid id, CancellationToken ct)
    {
        var source = await db.Sequences.AsNoTracking()
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .FirstOrDefaultAsync(s => s.Id == id, ct);
        if (source is null)
            return NotFound();

        // Each row's id is derived from the copy's id and its original id, so links
        // and bindings can be remapped without a lookup.
        var newId = Guid.NewGuid();
        // Derive combines the copy's id with an original id. The same original always maps to the
        // same new id, so links and bindings can use Derive on their references instead of looking
        // them up.
        Guid Derive(Guid original) => SequenceExpansion.Derive(newId, original);

        var copy = new Sequence
        {
            Id = newId,
            Name = await UniqueNameAsync(source.Name, ct),
            Description = source.Description,
            CanvasJson = source.CanvasJson,
            SchemaVersion = source.SchemaVersion,
            // The copy is the user's own work even when it came from the
            // Marketplace; OriginSystemKey remembers where it came from.
            SystemKey = null,
            SystemVersion = 0,
            OriginSystemKey = source.SystemKey,
        };

        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            db.Sequences.Add(copy);

            foreach (var item in source.Items)
                db.SequenceItems.Add(new SequenceItem
                {
                    Id = Derive(item.Id), SequenceId = newId, ActionTypeId = item.ActionTypeId,
                    DisplayName = item.DisplayName, CanvasX = item.CanvasX, CanvasY = item.CanvasY,
                    ConfigJson = item.ConfigJson, OnError = item.OnError,
                    RetryCount = item.RetryCount, RetryDelaySeconds = item.RetryDelaySeconds,
                    IsBreakpoint = item.IsBreakpoint,
                });

            foreach (var variable in source.Variables)
                db.SequenceVariables.Add(new SequenceVariable
                {
                    Id = Derive(variable.Id), SequenceId = newId, Name = variable.Name,
                    DisplayName = variable.DisplayName, Scope = variable.Scope, Type = variable.Type,
                    DefaultValueJson = variable.DefaultValueJson, Description = variable.Description,
                });

            // Items and variables are saved first, so the rows that links and bindings point at
            // already exist when those are inserted.
            await db.SaveChangesAsync(ct);

            foreach (var link in source.Links)
                db.SequenceLinks.Add(new SequenceLink
                {
                    Id = Derive(link.Id), SequenceId = newId,
                    FromItemId = Derive(link.FromItemId), FromPort = link.FromPort,
                    ToItemId = Derive(link.ToItemId), ToPort = link.ToPort,
                });

            foreach (var binding in source.Items.SelectMany(i => i.Bindings))
                db.SequenceItemBindings.Add(new SequenceItemBinding
                {
                    Id = Derive(binding.Id), SequenceItemId = Derive(binding.SequenceItemId),
                    Direction = binding.Direction, ParameterName = binding.ParameterName,
                    VariableId = binding.VariableId is { } v ? Derive(v) : null,
                    LiteralJson = binding.LiteralJson,
                });

            // Both saves sit inside one transaction, so a failure here leaves no partial copy.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            logger.LogInformation("Sequence {SourceId} '{Name}' copied to {NewId}{Origin}",
                id, source.Name, copy.Id,
                source.SystemKey is { } key ? $" (from the Marketplace item '{key}')" : "");

            // The item count is taken from the source, which holds the same number of rows as the
            // copy.
            return Ok(new SequenceSummaryDto(
                copy.Id, copy.Name, copy.Description, copy.SchemaVersion, source.Items.Count,
                copy.CreatedAt, copy.UpdatedAt,
                // The copy holds the same rows under new ids — same facts either way.
                SequenceCardFactsReader.For(
                    SequenceDtoMapper.ToDefinitionDto(source, source.Items.SelectMany(i => i.Bindings).ToList()), actions),
                null, copy.OriginSystemKey, 0));
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>Finds "name (2)" rather than colliding — a re-copy of a sequence should not fail.</summary>
    private async Task<string> UniqueNameAsync(string name, CancellationToken ct)
    {
        // Only user-library names that start with the source name are loaded, so Marketplace names
        // never force a suffix. For example, with "M31" and "M31 (2)" taken, the result is "M31
        // (3)".
        var taken = await db.Sequences
            .Where(s => s.SystemKey == null && s.Name.StartsWith(name)).Select(s => s.Name)
            .ToListAsync(ct);
        if (!taken.Contains(name, StringComparer.Ordinal)) return name;
        // The taken list is finite, so this loop always ends.
        for (var n = 2; ; n++)
        {
            var candidate = $"{name} ({n.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
            if (!taken.Contains(candidate, StringComparer.Ordinal)) return candidate;
        }
    }

    /// <summary>
    /// Checks the ids the save is about to write against what the database holds:
    /// a row that already belongs to another sequence refuses the whole save.
    /// </summary>
    private async Task<string?> FindBorrowedIdAsync(
        Guid sequenceId,
        IReadOnlyList<SequenceItemDto> items,
        IReadOnlyList<SequenceLinkDto> links,
        IReadOnlyList<SequenceVariableDto> variables,
        IReadOnlyList<SequenceItemBindingDto> bindings,
        CancellationToken ct)
    {
        // Empty ids are not checked; they cannot match a stored row.
        var itemIds = items.Select(x => x.Id).Where(x => x != Guid.Empty).ToList();
        if (await db.SequenceItems.AnyAsync(x => itemIds.Contains(x.Id) && x.SequenceId != sequenceId, ct))
            return "One of these items already belongs to another sequence.";

        var linkIds = links.Select(x => x.Id).Where(x => x != Guid.Empty).ToList();
        if (await db.SequenceLinks.AnyAsync(x => linkIds.Contains(x.Id) && x.SequenceId != sequenceId, ct))
            return "One of these links already belongs to another sequence.";

        var variableIds = variables.Select(x => x.Id).Where(x => x != Guid.Empty).ToList();
        if (await db.SequenceVariables.AnyAsync(x => variableIds.Contains(x.Id) && x.SequenceId != sequenceId, ct))
            return "One of these variables already belongs to another sequence.";

        var bindingIds = bindings.Select(x => x.Id).Where(x => x != Guid.Empty).ToList();
        // Bindings carry no sequence id, so ownership is found through their item. A binding
        // counts as borrowed when its stored item is not in this sequence.
        if (await db.SequenceItemBindings.AnyAsync(x =>
                bindingIds.Contains(x.Id) &&
                !db.SequenceItems.Any(i => i.Id == x.SequenceItemId && i.SequenceId == sequenceId), ct))
            return "One of these bindings already belongs to another sequence.";

        return null;
    }

    /// <summary>
    /// What the editor needs to draw a sequence: the canvas layout, every item
    /// with its position and configuration, the links, variables and bindings.
    /// </summary>
    private async Task<SequenceDefinitionDto?> LoadDefinitionDtoAsync(Guid id, CancellationToken ct)
    {
        var sequence = await db.Sequences
            .AsNoTracking()
            .Include(s => s.Items)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .FirstOrDefaultAsync(s => s.Id == id, ct);

        if (sequence is null)
            return null;

        // Bindings belong to items, so they are read for every item of this sequence.
        var bindings = await db.SequenceItemBindings
            .AsNoTracking()
            .Where(b => db.SequenceItems.Any(i => i.Id == b.SequenceItemId && i.SequenceId == id))
            .ToListAsync(ct);

        return SequenceDtoMapper.ToDefinitionDto(sequence, bindings);
    }

    /// <summary>
    /// Structural validity of a definition, checked before anything is written.
    /// </summary>
    private static string? Validate(
        IReadOnlyList<SequenceItemDto> items,
        IReadOnlyList<SequenceLinkDto> links,
        IReadOnlyList<SequenceVariableDto> variables,
        IReadOnlyList<SequenceItemBindingDto> bindings)
    {
        // Empty ids are never reported as duplicates here, because FirstDuplicateId skips them.
        if (FirstDuplicateId(items.Select(x => x.Id)) is { } dupItem)
            return $"Two items were sent with the same id ({dupItem}).";
        if (FirstDuplicateId(links.Select(x => x.Id)) is { } dupLink)
            return $"Two links were sent with the same id ({dupLink}).";
        if (FirstDuplicateId(variables.Select(x => x.Id)) is { } dupVariable)
            return $"Two variables were sent with the same id ({dupVariable}).";
        if (FirstDuplicateId(bindings.Select(x => x.Id)) is { } dupBinding)
            return $"Two bindings were sent with the same id ({dupBinding}).";

        if (items.Any(i => string.IsNullOrWhiteSpace(i.ActionTypeId)))
            return "Every item needs an action type.";

        // Exactly one Start and one End.
        if (items.Count(i => i.ActionTypeId == "Start") == 0)
            return "A sequence must keep its Start item — it cannot be deleted.";
        if (items.Count(i => i.ActionTypeId == "Start") > 1)
            return "A sequence can only have one Start item.";
        if (items.Count(i => i.ActionTypeId == "End") == 0)
            return "A sequence must keep its End item — it cannot be deleted.";
        if (items.Count(i => i.ActionTypeId == "End") > 1)
            return "A sequence can only have one End item.";

        // Empty ids are left out, so a link or binding that points at Guid.Empty is always
        // rejected as dangling.
        var itemIds = items.Select(x => x.Id).Where(x => x != Guid.Empty).ToHashSet();
        var variableIds = variables.Select(x => x.Id).Where(x => x != Guid.Empty).ToHashSet();

        foreach (var link in links)
        {
            if (!itemIds.Contains(link.FromItemId))
                return $"A link starts at an item that isn't part of this sequence ({link.FromItemId}).";
            if (!itemIds.Contains(link.ToItemId))
                return $"A link ends at an item that isn't part of this sequence ({link.ToItemId}).";
        }

        // One connection per out-port.
        var outLinks = new HashSet<(Guid ItemId, string Port)>();
        foreach (var link in links)
        {
            // An empty port is treated as "Out", so a link with "" and a link with "Out" from the
            // same item collide.
            var port = string.IsNullOrEmpty(link.FromPort) ? "Out" : link.FromPort;
            if (!outLinks.Add((link.FromItemId, port)))
                return $"Two links leave the same '{port}' port — an out-port can only lead to one item.";
        }

        foreach (var variable in variables)
        {
            // Each name is checked on its own before duplicates are looked for, so a malformed
            // name is reported first.
            if (SequenceVariableNames.Explain(variable.Name) is { } problem)
                return problem;
        }

        // Duplicate names would be ambiguous everywhere a binding, script or
        // condition refers to a variable. Ordinal: 'Inputs' and 'inputs' differ.
        var nameSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var variable in variables)
        {
            if (!nameSet.Add(variable.Name))
                return $"Two variables are named '{variable.Name}'. Variable names must be unique within a sequence.";
        }

        // The key includes direction, so one item may have both an input and an output binding for
        // the same parameter.
        var bindingKeys = new HashSet<(Guid ItemId, SequenceBindingDirection Direction, string Parameter)>();
        foreach (var binding in bindings)
        {
            if (!itemIds.Contains(binding.SequenceItemId))
                return $"A binding belongs to an item that isn't part of this sequence ({binding.SequenceItemId}).";
            if (binding.VariableId is { } bound && !variableIds.Contains(bound))
                return $"The '{binding.ParameterName}' binding points at a variable that isn't part of this sequence ({bound}).";

            if (!bindingKeys.Add((binding.SequenceItemId, binding.Direction, binding.ParameterName)))
                return $"An item has two {binding.Direction} bindings for the parameter '{binding.ParameterName}'.";
        }

        return null;
    }

    /// <summary>
    /// Returns the first id seen twice, or null. Guid.Empty is ignored, so several new rows may all
    /// share it.
    /// </summary>
    private static Guid? FirstDuplicateId(IEnumerable<Guid> ids)
    {
        var seen = new HashSet<Guid>();
        foreach (var id in ids)
            if (id != Guid.Empty && !seen.Add(id))
                return id;
        return null;
    }
}
