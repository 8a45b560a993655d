using IxvoRia.Api.Models.Sequencing;
namespace IxvoRia.Api.Services.Sequencing;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Reflection;
using System.Text.Json.Serialization;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;

/// <summary>
/// Installs and keeps up to date the sequences IxvoRia ships in the
/// Marketplace.
/// </summary>
/// <remarks>
/// <para>
/// The sequences are read from JSON manifests embedded in the assembly.
/// </para>
/// <para>
/// <b>Identity is derived, not random.</b> Every id is a pure function of
/// <see cref="SystemSequenceManifest.SystemKey">the manifest's key</see>: the
/// sequence's id is <see cref="ScopeFor"/> it, and every <i>item</i>, <i>link</i>,
/// <i>variable</i> and <i>binding</i> id inside it is
/// <see cref="Derive">a hash of that sequence's id and its own authored id</see>.
/// So two sequences that use the same authored id each get their own row, and
/// the ids are the same on every run and every install.
/// </para>
/// <para>
/// Re-running is the <i>upgrade</i> path: the row the last run wrote is found by
/// its system key, and its steps, links, variables and bindings are replaced with
/// what the manifest now says.
/// </para>
/// </remarks>
public sealed class SystemSequenceSeeder
{
    /// <summary>
    /// Embedded resource names are the default namespace plus the folder path, joined by dots. Only
    /// names under this prefix that end in .json count as manifests.
    /// </summary>
    private const string ResourcePrefix = "IxvoRia.Api.SystemSequences.";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. The converter reads enums
    /// by name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly SequenceGraphValidator _graphValidator;
    private readonly ILogger<SystemSequenceSeeder> _logger;

    public SystemSequenceSeeder(SequenceGraphValidator validator, ILogger<SystemSequenceSeeder> logger)
    {
        _graphValidator = validator;
        _logger = logger;
    }

    /// <summary>
    /// Installs every shipped sequence, or brings an installed one up to date
    /// with its manifest.
    /// </summary>
    /// <returns>How many of them were installed or changed this time.</returns>
    public async Task<int> SeedAsync(IxvoRiaDbContext db, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        int changed = 0;
        // Load runs outside the per-manifest try, so an unreadable resource throws before any
        // manifest is applied.
        foreach (SystemSequenceManifest manifest in Load())
        {
            // One sequence's failure must not keep the rest of them from being
            // installed.
            try
            {
                // A manifest that fails validation returns false without throwing. Only exceptions
                // reach the log below.
                if (await ApplyAsync(db, manifest, ct))
                {
                    changed++;
                }
            }
            catch (Exception ex)
            {
                db.ChangeTracker.Clear();
                _logger.LogError(ex,
                    "The shipped sequence '{SystemKey}' could not be installed. It will be missing from the Marketplace until this is fixed.",
                    manifest.SystemKey);
            }
        }

        return changed;
    }

    /// <summary>
    /// Every manifest embedded in the assembly, in a fixed order.
    /// </summary>
    public static IReadOnlyList<SystemSequenceManifest> Load()
    {
        Assembly assembly = typeof(SystemSequenceSeeder).Assembly;

        List<SystemSequenceManifest> manifests = [];
        // Ordinal, so every machine that runs this applies them in the same order
        // — and in particular is not decided by whatever culture it happens to run in.
        foreach (string name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                             && n.EndsWith(".json", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            using Stream stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"Embedded resource '{name}' could not be opened.");

            SystemSequenceManifest manifest = JsonSerializer.Deserialize<SystemSequenceManifest>(stream, Json)
                ?? throw new InvalidOperationException($"Embedded resource '{name}' is not a manifest.");

            manifests.Add(manifest);
        }

        return manifests;
    }

    /// <summary>
    /// The <see cref="SequenceDefinitionDto"/> the manifest means, with every id
    /// re-minted under IxvoRia's own scope.
    /// </summary>
    public static SequenceDefinitionDto Materialise(SystemSequenceManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        Guid scope = ScopeFor(manifest.SystemKey);
        SequenceDefinitionDto authored = manifest.Definition;

        // Name and description come from the manifest, never from the authored definition.
        SequenceDefinitionDto sequence = authored with { Id = scope, Name = manifest.Title, Description = manifest.Summary };

        // Every reference below is minted under the same scope, so link and binding item ids match
        // the item ids minted here.
        sequence = sequence with { Items = [.. authored.Items.Select(i => i with { Id = Mint(scope, i.Id) })] };
        // A link's id is hashed from its minted source item and its port name, with a null port
        // treated as "". The link's own authored id plays no part.
        sequence = sequence with { Links = [.. authored.Links.Select(
            l => l with
            {
                Id = Derive(scope, [.. Mint(scope, l.FromItemId).ToByteArray(), .. Encoding.UTF8.GetBytes(l.FromPort ?? "")]),
                FromItemId = Mint(scope, l.FromItemId),
                ToItemId = Mint(scope, l.ToItemId)
            })] };
        sequence = sequence with { Variables = [.. authored.Variables.Select(v => v with { Id = Mint(scope, v.Id) })] };
        // A binding with no variable keeps a null VariableId.
        sequence = sequence with { Bindings = [.. authored.Bindings.Select(b => b with
        {
            Id = Mint(scope, b.Id),
            SequenceItemId = Mint(scope, b.SequenceItemId),
            VariableId = b.VariableId is { } vId ? Mint(scope, vId) : null
        })] };
        return sequence;
    }

    /// <summary>
    /// Inserts <paramref name="manifest"/>, or replaces the shipped rows it
    /// already put there with what it now says — <c>true</c> when the install
    /// happened or anything changed.
    /// </summary>
    /// <remarks>
    /// The shipped row is always rewritten from the manifest; whether that
    /// counts as a change is decided by what the change tracker saw.
    /// </remarks>
    private async Task<bool> ApplyAsync(IxvoRiaDbContext db, SystemSequenceManifest manifest, CancellationToken ct)
    {
        SequenceDefinitionDto definition = Materialise(manifest);

        // Validated the same way a save is validated, so that a shipped graph the
        // engine refuses is never installed.
        SequenceValidationResult validation = await _graphValidator.ValidateAsync(
            definition, telescopeType: null, SequenceValidationMode.Design);
        if (!validation.IsValid)
        {
            _logger.LogError(
                "The shipped sequence '{SystemKey}' does not validate and was not installed: {Problems}",
                manifest.SystemKey,
                string.Join(" ", validation.Errors.Select(e => e.Message)));
            return false;
        }

        // Found by system key, not id. The children are loaded so the writer replaces the rows
        // already present.
        Sequence? existing = await db.Sequences
            .Include(s => s.Items).ThenInclude(i => i.Bindings)
            .Include(s => s.Links)
            .Include(s => s.Variables)
            .FirstOrDefaultAsync(s => s.SystemKey == manifest.SystemKey, ct);

        bool installing = existing is null;

        if (existing is null)
        {
            // This row is saved before the transaction opens. If a later step throws, the row
            // stays, and the next run takes the upgrade path for it.
            existing = new Sequence { Id = definition.Id, SystemKey = manifest.SystemKey };
            db.Sequences.Add(existing);
            await db.SaveChangesAsync(ct);
        }

        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);

        // The children and the fields below are written inside one transaction, so a failure rolls
        // them back together.
        await SequenceDefinitionWriter.ReplaceAsync(
            db, existing, definition.Items, definition.Links, definition.Variables, definition.Bindings, ct);

        existing.Name = manifest.Title;
        existing.Description = manifest.Summary;
        existing.CanvasJson = definition.CanvasJson;
        existing.SystemVersion = manifest.Version;

        // Decided before SaveChangesAsync, because a save clears what the
        // tracker saw. A reseed that changed nothing is not counted.
        bool touched = installing || db.ChangeTracker.HasChanges();
        if (touched)
        {
            // The timestamp is set only when something changed, so a reseed that changes nothing
            // leaves it alone.
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        if (installing)
        {
            _logger.LogInformation(
                "Installed the shipped sequence '{SystemKey}' v{Version} — {Title}",
                manifest.SystemKey, manifest.Version, manifest.Title);
        }
        else if (touched)
        {
            _logger.LogInformation(
                "Updated the shipped sequence '{SystemKey}' to v{Version}",
                manifest.SystemKey, manifest.Version);
        }

        // A fresh install counts as a change even when the tracker saw nothing further.
        return touched;
    }

    /// <summary>
    /// The id a manifest's sequence gets, and — equivalently — one of the
    /// two inputs to every id derived inside it.
    /// </summary>
    /// <remarks>
    /// <b>Deterministic, by design.</b> A seeded row's id is what two runs and two
    /// installs have in common: it is what makes reseeding an upgrade instead of a
    /// duplicate.
    /// </remarks>
    public static Guid ScopeFor(string systemKey)
        => Derive(Guid.Empty, Encoding.UTF8.GetBytes(systemKey));

    /// <summary>
    /// The id an authored id becomes, under a sequence's scope.
    /// </summary>
    private static Guid Mint(Guid scope, Guid authored)
        => Derive(scope, authored.ToByteArray());

    /// <summary>
    /// A UUID that is a pure function of <paramref name="scope"/> and
    /// <paramref name="discriminator"/>.
    /// </summary>
    private static Guid Derive(Guid scope, ReadOnlySpan<byte> discriminator)
    {
        // The input is 16 bytes of scope followed by the discriminator; for a Guid discriminator
        // that is 32 bytes.
        Span<byte> input = stackalloc byte[16 + discriminator.Length];
        scope.TryWriteBytes(input[..16]);
        discriminator.CopyTo(input[16..]);

        Span<byte> hash = stackalloc byte[32];
        // SHA-256 always yields 32 bytes, and the id takes the first half.
        SHA256.HashData(input, hash);

        // The first 16 bytes of the hash become the id.
        return new Guid(hash[..16]);
    }
}
