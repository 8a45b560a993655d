/*
 * Lists the observatory's sequence roles with a per-sequence eligibility verdict, and binds or
 * resets which sequence a role runs. Listing asks SequenceRoleResolver for the roles, then runs
 * the semantic validator registry over every pair of role and the observatory's own sequence.
 * Binding finds the role's shipped manifest and sequence, derives the contract from that sequence,
 * and checks the candidate before adding or updating a SequenceRoleBinding row. Both paths turn
 * entities into definition DTOs through AsDto, and LoadAsync fetches referenced definitions by id
 * on demand.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Middleware;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Controllers;

/// <summary>
/// Which sequence plays each part of the observatory's routine.
///
/// A role is a word an engine looks for — "meridian-flip", "pointing-check" —
/// and this is where that word is decided, per observatory rather than per
/// machine.
/// </summary>
[ApiController]
[Route("api/sequence-roles")]
[ServiceFilter(typeof(SequencerFeatureGate))]
public class SequenceRolesController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly SequenceValueTypeRegistry _valueTypes;
    private readonly SequenceRoleSemanticValidatorRegistry _semanticValidators;
    private readonly ILogger<SequenceRolesController> _logger;

    public SequenceRolesController(
        IxvoRiaDbContext db,
        SequenceValueTypeRegistry valueTypes,
        SequenceRoleSemanticValidatorRegistry semanticValidators,
        ILogger<SequenceRolesController> logger)
    {
        _db = db;
        _valueTypes = valueTypes;
        _semanticValidators = semanticValidators;
        _logger = logger;
    }

    /// <summary>
    /// Every role, what each contract requires of an acquisition, and which of
    /// this observatory's sequences each one would run — with whether a sheet
    /// is eligible before anyone assigns it.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        // Lives for one request only and is shared by the resolver and every validation below, so
        // a sequence referenced by several roles or candidates is mapped once.
        var cache = new Dictionary<Guid, SequenceDefinitionDto?>();

        async Task<SequenceDefinitionDto?> DefinitionAsync(Guid id, CancellationToken token)
        {
            if (cache.TryGetValue(id, out var cached)) return cached;
            var loaded = await LoadAsync(id, token);
            // Misses are not cached, so an id with no sequence is queried again each time it is
            // asked for.
            if (loaded is not null) cache[id] = loaded;
            return loaded;
        }

        // The resolver gets the caching loader rather than LoadAsync, so definitions it loads are
        // reused by the validators later.
        var roles = await new SequenceRoleResolver(_db).ListAsync(DefinitionAsync, ct);

        // Only sequences without a SystemKey (the observatory's own) are candidates, and ordering
        // by name gives each role's candidate list that order.
        var mine = await _db.Sequences
            .AsNoTracking()
            .Where(s => s.SystemKey == null)
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);

        // Overwrites whatever the resolver cached, which guarantees an entry for every candidate
        // and makes the null-forgiving lookup at the CheckAsync call hold.
        foreach (var s in mine) cache[s.Id] = AsDto(s);

        var answer = new List<SequenceRoleResponse>(roles.Count);
        foreach (var role in roles)
        {
            var candidates = new List<SequenceRoleCandidate>(mine.Count);
            // Here the contract comes from the inputs and outputs the resolver reports for the
            // role, whereas Bind derives it from the shipped sequence.
            var contract = new SequenceContract(role.Inputs, role.Outputs);
            foreach (var s in mine)
            {
                // Checks run one after another, roles times candidates: 5 roles and 8 sequences
                // make 40 awaited checks in one request.
                var verdict = await _semanticValidators.CheckAsync(
                    role.RoleKey, contract, cache[s.Id]!, _valueTypes, DefinitionAsync, ct);
                candidates.Add(new SequenceRoleCandidate(s.Id, s.Name, verdict.Ok, verdict.Problems));
            }

            answer.Add(new SequenceRoleResponse(
                role.RoleKey,
                role.Title,
                role.Summary,
                role.DefaultSequenceId,
                role.ResolvedSequenceId,
                role.BoundSequenceName,
                role.Inputs,
                role.Outputs,
                candidates));
        }

        return Ok(answer);
    }

    /// <summary>
    /// Point a role at one of this observatory's own sequences, or send it back
    /// to the sequence IxvoRia shipped (`sequenceId: null`).
    ///
    /// The sequence has to pass the role's contract, and what it is compared
    /// against is the sequence IxvoRia itself ships under that role.
    /// </summary>
    [HttpPut("{roleKey}")]
    public async Task<IActionResult> Bind(
        string roleKey,
        [FromBody] BindSequenceRoleRequest? request,
        CancellationToken ct)
    {
        // A role key exists only if a shipped manifest declares it; any other key is a 404 before
        // the database is touched.
        var manifest = SystemSequenceSeeder.Load().FirstOrDefault(m => m.Role == roleKey);
        if (manifest is null) return NotFound();

        var existing = await _db.SequenceRoleBindings
            .FirstOrDefaultAsync(b => b.RoleKey == roleKey, ct);

        // A missing body and an explicit null sequenceId both reset the role, and the answer is
        // 204 whether or not a binding existed, so repeating a reset changes nothing.
        if (request?.SequenceId is not { } sequenceId)
        {
            if (existing is not null)
            {
                _db.SequenceRoleBindings.Remove(existing);
                await _db.SaveChangesAsync(ct);
                _logger.LogInformation("Sequence role '{Role}' reset to the shipped default", roleKey);
            }

            return NoContent();
        }

        var candidate = await _db.Sequences
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sequenceId, ct);

        if (candidate is null) return NotFound();

        // Shipped sequences cannot be bound; a role returns to its shipped sequence only by reset.
        if (candidate.SystemKey is not null)
        {
            return BadRequest(new ErrorResponse(
                "That is a sequence IxvoRia ships. Pick one of your own, or leave the role on its default."));
        }

        var shipped = await _db.Sequences
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.SystemKey == manifest.SystemKey, ct);

        // A 409 rather than a 404, because the role itself is known from the manifest but its
        // defining sequence is absent from the database.
        if (shipped is null)
        {
            return Conflict(new ErrorResponse("The sequence that defines this role is not installed."));
        }

        var contract = SequenceContract.From(AsDto(shipped));
        // LoadAsync is passed uncached, so every definition the validator follows costs its own
        // query.
        var verdict = await _semanticValidators.CheckAsync(
            roleKey, contract, AsDto(candidate), _valueTypes, LoadAsync, ct);
        if (!verdict.Ok)
        {
            return BadRequest(new ErrorResponse(
                $"'{candidate.Name}' cannot stand in for {manifest.Title}. {string.Join(" ", verdict.Problems)}"));
        }

        // The binding was loaded with tracking, so the assignments in the else branch are saved by
        // the single SaveChangesAsync below.
        if (existing is null)
        {
            _db.SequenceRoleBindings.Add(new SequenceRoleBinding { RoleKey = roleKey, SequenceId = sequenceId });
        }
        else
        {
            existing.SequenceId = sequenceId;
            // Rebinding refreshes the timestamp; a new row gets no BoundAt from this method.
            existing.BoundAt = DateTimeOffset.UtcNow;
        }

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation(
            "Sequence role '{Role}' now runs '{Name}' ({SequenceId})", roleKey, candidate.Name, sequenceId);

        return NoContent();
    }

    /// <summary>
    /// Bindings hang off individual items, so they are flattened across all items and handed to the
    /// mapper as one sequence.
    /// </summary>
    private static SequenceDefinitionDto AsDto(Sequence s) =>
        SequenceDtoMapper.ToDefinitionDto(s, s.Items.SelectMany(i => i.Bindings));

    private async Task<SequenceDefinitionDto?> LoadAsync(Guid id, CancellationToken ct)
    {
        var sequence = await _db.Sequences
            .AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Bindings)
            .Include(x => x.Links)
            .Include(x => x.Variables)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        // Null when no sequence has the id, which the caching loader leaves uncached.
        return sequence is null ? null : AsDto(sequence);
    }
}
