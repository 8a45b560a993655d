using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Resolves a stable agent-callable <see cref="SequenceRoleView.Role"/> key to the live sequence bound
/// to that role, and enumerates every agent-callable role with its editorial summary and its
/// declared I/O contract. The shipped defaults
/// (<see cref="SystemSequenceSeeder.Load"/>) declare the roles via the manifest <c>role</c> field.
/// </summary>
public sealed class SequenceRoleResolver
{
    private readonly IxvoRiaDbContext db;

    public SequenceRoleResolver(IxvoRiaDbContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// The <see cref="Sequence.Id"/> currently bound to <paramref name="roleKey"/>: an explicit
    /// <c>SequenceRoleBinding</c> row wins when its sequence still exists, else the built-in default
    /// for the shipped roles. Null when the role is unknown or unbound.
    /// </summary>
    public async Task<Guid?> ResolveAsync(string roleKey, CancellationToken ct = default)
    {
        var bound = await db.SequenceRoleBindings.AsNoTracking()
            .Where(b => b.RoleKey == roleKey)
            .Select(b => (Guid?)b.SequenceId)
            .FirstOrDefaultAsync(ct);
        // A binding whose sequence has been deleted is ignored and resolution falls through to the
        // shipped default rather than returning a dangling id.
        if (bound is { } id && await db.Sequences.AnyAsync(s => s.Id == id, ct))
        {
            return id;
        }

        // Without a binding, only roles declared in the shipped manifests can resolve; any other
        // key yields null.
        var manifest = SystemSequenceSeeder.Load().FirstOrDefault(m => m.Role == roleKey);
        if (manifest is null)
        {
            return null;
        }

        // Null when the default sequence for this manifest has not been seeded.
        return await db.Sequences.AsNoTracking()
            .Where(s => s.SystemKey == manifest.SystemKey)
            .Select(s => (Guid?)s.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Every role-bearing shipped sequence, in manifest order, each with its editorial summary and its
    /// declared I/O <see cref="SequenceContract"/>. <paramref name="load"/> returns the definition for an id.
    /// </summary>
    public async Task<IReadOnlyList<SequenceRoleView>> ListAsync(
        Func<Guid, CancellationToken, Task<SequenceDefinitionDto?>> load, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(load);

        // ToDictionaryAsync throws if two bindings share a RoleKey, so at most one binding per
        // role is assumed.
        var bindings = await db.SequenceRoleBindings.AsNoTracking()
            .Include(b => b.Sequence)
            .ToDictionaryAsync(b => b.RoleKey, ct);
        var results = new List<SequenceRoleView>();
        // Only manifests that declare a role are listed; results keep manifest order.
        foreach (var manifest in SystemSequenceSeeder.Load().Where(m => m.Role is not null))
        {
            var defaultId = await db.Sequences.AsNoTracking()
                .Where(s => s.SystemKey == manifest.SystemKey)
                .Select(s => (Guid?)s.Id)
                .FirstOrDefaultAsync(ct);
            // Missing key leaves binding null, so the role falls back to the shipped default; no
            // exception for unbound roles.
            bindings.TryGetValue(manifest.Role!, out var binding);
            // Unlike ResolveAsync, a binding wins here even if its sequence was deleted, so
            // boundId can name a sequence that no longer exists.
            var boundId = binding?.SequenceId ?? defaultId;

            // With no bound or default sequence, or when load returns null, the role is still
            // listed with an empty contract.
            SequenceDefinitionDto? def = boundId is { } id ? await load(id, ct) : null;
            var contract = def is not null
                ? SequenceContract.From(def)
                : new SequenceContract([], []);

            results.Add(new SequenceRoleView(
                manifest.Role!,
                manifest.Title,
                manifest.Summary,
                defaultId,
                boundId,
                binding?.Sequence?.Name,
                contract.Inputs,
                contract.Outputs));
        }

        return results;
    }

    /// <summary>Roles whose binding currently points at <paramref name="sequenceId"/>.</summary>
    public Task<List<string>> RolesUsingAsync(Guid sequenceId, CancellationToken ct = default) =>
        db.SequenceRoleBindings.AsNoTracking()
            .Where(b => b.SequenceId == sequenceId)
            .Select(b => b.RoleKey)
            .ToListAsync(ct);
}
