using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Writes a definition's items, links, variables and bindings onto a tracked
/// <see cref="Sequence"/> row. Rows are updated in place by id, so a rewrite that changes nothing
/// leaves the change tracker clean. The caller saves.
/// </summary>
public static class SequenceDefinitionWriter
{
    /// <summary>
    /// A Script item finds the sequence's variables by name, so bindings on it are dropped.
    /// </summary>
    public static IReadOnlyList<SequenceItemBindingDto> WithoutScriptBindings(
        IReadOnlyList<SequenceItemDto> items, IReadOnlyList<SequenceItemBindingDto> bindings)
    {
        var scripts = items.Where(i => i.ActionTypeId == "Script").Select(i => i.Id).ToHashSet();
        return scripts.Count == 0 ? bindings : [.. bindings.Where(b => !scripts.Contains(b.SequenceItemId))];
    }

    /// <summary>
    /// Makes the sequence's children exactly the given ones. The children must be loaded
    /// (Items with their Bindings, Links, Variables).
    /// </summary>
    public static async Task ReplaceAsync(
        IxvoRiaDbContext db,
        Sequence sequence,
        IReadOnlyList<SequenceItemDto> items,
        IReadOnlyList<SequenceLinkDto> links,
        IReadOnlyList<SequenceVariableDto> variables,
        IReadOnlyList<SequenceItemBindingDto> bindings,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(sequence);
        var entry = db.Entry(sequence);
        if (entry.State != EntityState.Added)
        {
            await entry.Collection(s => s.Items).Query().Include(i => i.Bindings).LoadAsync(ct);
            await entry.Collection(s => s.Links).LoadAsync(ct);
            await entry.Collection(s => s.Variables).LoadAsync(ct);
        }

        Sync(db, sequence.Variables, variables, v => v.Id, d => d.Id,
            d => new SequenceVariable { Id = d.Id, SequenceId = sequence.Id },
            (row, d) =>
            {
                row.Name = d.Name;
                row.Scope = d.Scope;
                row.Type = d.Type;
                row.DisplayName = d.DisplayName;
                row.DefaultValueJson = d.DefaultValueJson;
                row.Description = d.Description;
            });

        Sync(db, sequence.Items, items, i => i.Id, d => d.Id,
            d => new SequenceItem { Id = d.Id, SequenceId = sequence.Id },
            (row, d) =>
            {
                row.ActionTypeId = d.ActionTypeId;
                row.DisplayName = d.DisplayName;
                row.CanvasX = d.CanvasX;
                row.CanvasY = d.CanvasY;
                row.ConfigJson = d.ConfigJson;
                row.OnError = d.OnError;
                row.RetryCount = d.RetryCount;
                row.RetryDelaySeconds = d.RetryDelaySeconds;
                row.IsBreakpoint = d.IsBreakpoint;
            });

        foreach (var item in sequence.Items)
        {
            Sync(db, item.Bindings, bindings.Where(b => b.SequenceItemId == item.Id).ToList(), b => b.Id, d => d.Id,
                d => new SequenceItemBinding { Id = d.Id, SequenceItemId = item.Id },
                (row, d) =>
                {
                    row.ParameterName = d.ParameterName;
                    row.Direction = d.Direction;
                    row.VariableId = d.VariableId;
                    row.LiteralJson = d.LiteralJson;
                });
        }

        Sync(db, sequence.Links, links, l => l.Id, d => d.Id,
            d => new SequenceLink { Id = d.Id, SequenceId = sequence.Id },
            (row, d) =>
            {
                row.FromItemId = d.FromItemId;
                row.FromPort = string.IsNullOrEmpty(d.FromPort) ? SequenceLink.DefaultFromPort : d.FromPort;
                row.ToItemId = d.ToItemId;
                row.ToPort = string.IsNullOrEmpty(d.ToPort) ? SequenceLink.DefaultToPort : d.ToPort;
            });
    }

    private static void Sync<TRow, TDto>(
        IxvoRiaDbContext db,
        ICollection<TRow> rows,
        IReadOnlyList<TDto> wanted,
        Func<TRow, Guid> rowId,
        Func<TDto, Guid> dtoId,
        Func<TDto, TRow> create,
        Action<TRow, TDto> copy) where TRow : class
    {
        var byId = wanted.GroupBy(dtoId).ToDictionary(g => g.Key, g => g.First());
        foreach (var row in rows.Where(r => !byId.ContainsKey(rowId(r))).ToList())
        {
            rows.Remove(row);
            db.Remove(row);
        }
        foreach (var (id, dto) in byId)
        {
            var row = rows.FirstOrDefault(r => rowId(r) == id);
            if (row is null)
            {
                row = create(dto);
                rows.Add(row);
                // Tracked as Added: a new row with a preset key would otherwise be taken for an
                // existing one and updated.
                db.Add(row);
            }
            copy(row, dto);
        }
    }
}
