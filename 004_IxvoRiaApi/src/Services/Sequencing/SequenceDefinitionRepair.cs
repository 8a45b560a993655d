using System.Text.Json;
using System.Text.Json.Nodes;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing.Actions;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Startup repairs that bring saved sequences written by older versions up to the current
/// shape. Each pass is idempotent, saves its own changes and returns how many rows it changed.
/// Runs' stored snapshots are never touched: a run keeps the algorithm it started with.
/// </summary>
public sealed class SequenceDefinitionRepair
{
    /// <summary>Action type ids older versions wrote, named after the action class, and their current ids.</summary>
    private static readonly IReadOnlyDictionary<string, string> RenamedActionTypes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ParkMount"] = ParkMountAction.ActionTypeId,
        ["UnparkMount"] = UnparkMountAction.ActionTypeId,
        ["GoHome"] = GoHomeAction.ActionTypeId,
        ["SetTracking"] = SetTrackingAction.ActionTypeId,
        ["SlewToCoordinates"] = SlewToCoordinatesAction.ActionTypeId,
        ["StopSlew"] = StopSlewAction.ActionTypeId,
        ["StartGuiding"] = StartGuidingAction.ActionTypeId,
        ["StopGuiding"] = StopGuidingAction.ActionTypeId,
        ["Dither"] = DitherAction.ActionTypeId,
        ["ClearGuidingCalibration"] = ClearGuidingCalibrationAction.ActionTypeId,
    };

    private readonly ILogger<SequenceDefinitionRepair> _logger;

    public SequenceDefinitionRepair(ILogger<SequenceDefinitionRepair> logger)
    {
        _logger = logger;
    }

    /// <summary>Renames old action type ids and fills in blank link ports.</summary>
    public async Task<int> NormalizeAsync(IxvoRiaDbContext db, CancellationToken ct)
    {
        var oldIds = RenamedActionTypes.Keys.ToList();
        var items = await db.SequenceItems.Where(i => oldIds.Contains(i.ActionTypeId)).ToListAsync(ct);
        foreach (var item in items)
            item.ActionTypeId = RenamedActionTypes[item.ActionTypeId];

        var links = await db.SequenceLinks.Where(l => l.FromPort == null || l.FromPort == "" || l.ToPort == null || l.ToPort == "")
            .ToListAsync(ct);
        foreach (var link in links)
        {
            if (string.IsNullOrEmpty(link.FromPort)) link.FromPort = SequenceLink.DefaultFromPort;
            if (string.IsNullOrEmpty(link.ToPort)) link.ToPort = SequenceLink.DefaultToPort;
        }

        return await SaveAsync(db, items.Count + links.Count, "normalized", ct);
    }

    /// <summary>A Script item reads its variables by name, so bindings on it are removed.</summary>
    public async Task<int> DropScriptBindingsAsync(IxvoRiaDbContext db, CancellationToken ct)
    {
        var bindings = await db.SequenceItemBindings
            .Where(b => db.SequenceItems.Any(i => i.Id == b.SequenceItemId && i.ActionTypeId == ScriptAction.ActionTypeId))
            .ToListAsync(ct);
        db.SequenceItemBindings.RemoveRange(bindings);
        return await SaveAsync(db, bindings.Count, "script binding(s) dropped", ct);
    }

    /// <summary>
    /// An old multi-mode Wait whose settings name a time of day or an altitude becomes the item that
    /// now does that job; its remaining settings carry over.
    /// </summary>
    public async Task<int> SplitWaitItemsAsync(IxvoRiaDbContext db, CancellationToken ct)
    {
        var waits = await db.SequenceItems.Where(i => i.ActionTypeId == WaitAction.ActionTypeId && i.ConfigJson != null)
            .ToListAsync(ct);
        var changed = 0;
        foreach (var item in waits)
        {
            if (ParseObject(item.ConfigJson) is not { } config) continue;
            var kind = config["kind"]?.GetValueKind() == JsonValueKind.String ? config["kind"]!.GetValue<string>().Trim() : null;
            var target = kind?.ToLowerInvariant() switch
            {
                "time" or "clocktime" or "untiltime" or "timeofday" => WaitUntilTimeAction.ActionTypeId,
                "altitude" or "untilaltitude" or "targetaltitude" => WaitUntilAltitudeAction.ActionTypeId,
                _ => null,
            };
            if (target is null) continue;
            config.Remove("kind");
            config.Remove("durationSeconds");
            item.ActionTypeId = target;
            item.ConfigJson = config.ToJsonString();
            changed++;
        }
        return await SaveAsync(db, changed, "wait(s) split", ct);
    }

    /// <summary>
    /// An inline legacy meridian flip step leaves the main lane (what led into it now leads to what
    /// followed it) and becomes a Meridian Flip watcher whose handler waits past the meridian,
    /// slews back onto the target and resumes the sequence.
    /// </summary>
    public async Task<int> SplitLegacyMeridianFlipItemsAsync(IxvoRiaDbContext db, CancellationToken ct)
    {
        var flips = await db.SequenceItems.Include(i => i.Bindings)
            .Where(i => i.ActionTypeId == LegacyPerformMeridianFlipAction.ActionTypeId)
            .ToListAsync(ct);
        foreach (var flip in flips)
        {
            var links = await db.SequenceLinks.Where(l => l.SequenceId == flip.SequenceId
                                                          && (l.FromItemId == flip.Id || l.ToItemId == flip.Id)).ToListAsync(ct);
            var next = links.FirstOrDefault(l => l.FromItemId == flip.Id);
            foreach (var incoming in links.Where(l => l.ToItemId == flip.Id))
            {
                if (next is null) db.SequenceLinks.Remove(incoming);
                else { incoming.ToItemId = next.ToItemId; incoming.ToPort = next.ToPort; }
            }
            foreach (var outgoing in links.Where(l => l.FromItemId == flip.Id))
                db.SequenceLinks.Remove(outgoing);

            var wait = Add(db, flip, WaitToPassMeridianAction.ActionTypeId, "Wait to Pass Meridian", 1);
            var slew = Add(db, flip, SlewToCoordinatesAction.ActionTypeId, "Mount: Slew to Coordinates", 2);
            var resume = Add(db, flip, ResumeSequenceAction.ActionTypeId, "Resume Sequence", 3);
            foreach (var binding in flip.Bindings.ToList())
            {
                if (binding.ParameterName == LegacyPerformMeridianFlipAction.TargetParameter)
                    wait.Bindings.Add(Copy(binding, wait.Id));
                slew.Bindings.Add(Copy(binding, slew.Id));
                if (binding.ParameterName != LegacyPerformMeridianFlipAction.TargetParameter)
                    db.SequenceItemBindings.Remove(binding);
            }
            db.SequenceLinks.AddRange(
                new SequenceLink { SequenceId = flip.SequenceId, FromItemId = flip.Id, FromPort = MeridianFlipWatcherAction.TriggeredPort, ToItemId = wait.Id },
                new SequenceLink { SequenceId = flip.SequenceId, FromItemId = wait.Id, ToItemId = slew.Id },
                new SequenceLink { SequenceId = flip.SequenceId, FromItemId = slew.Id, ToItemId = resume.Id });

            flip.ActionTypeId = MeridianFlipWatcherAction.ActionTypeId;
            flip.DisplayName = "Meridian Flip";
            flip.ConfigJson = null;
        }
        return await SaveAsync(db, flips.Count, "meridian flip item(s) split", ct);
    }

    /// <summary>Meridian watcher settings stored in degrees are rewritten in minutes.</summary>
    public async Task<int> ConvertMeridianThresholdsToMinutesAsync(IxvoRiaDbContext db, CancellationToken ct)
    {
        var watchers = await db.SequenceItems
            .Where(i => i.ActionTypeId == MeridianFlipWatcherAction.ActionTypeId && i.ConfigJson != null)
            .ToListAsync(ct);
        var changed = 0;
        foreach (var item in watchers)
        {
            if (ParseObject(item.ConfigJson) is not { } config
                || (!config.ContainsKey("beforeMeridianDegrees") && !config.ContainsKey("afterMeridianDegrees")))
                continue;
            // Read converts the degree layout; the minutes it returns are written back as the new layout.
            item.ConfigJson = JsonSerializer.Serialize(MeridianFlipWatcherAction.Read(item.ConfigJson), SequenceValueTypeRegistry.JsonOptions);
            changed++;
        }
        return await SaveAsync(db, changed, "meridian threshold record(s) converted", ct);
    }

    private static SequenceItem Add(IxvoRiaDbContext db, SequenceItem watcher, string actionTypeId, string name, int step)
    {
        var item = new SequenceItem
        {
            Id = SequenceExpansion.Derive(watcher.Id, new Guid(step, 0, 0, new byte[8])),
            SequenceId = watcher.SequenceId,
            ActionTypeId = actionTypeId,
            DisplayName = name,
            CanvasX = watcher.CanvasX,
            CanvasY = watcher.CanvasY + 140 * step,
        };
        db.SequenceItems.Add(item);
        return item;
    }

    private static SequenceItemBinding Copy(SequenceItemBinding binding, Guid itemId) => new()
    {
        Id = SequenceExpansion.Derive(itemId, binding.Id),
        SequenceItemId = itemId,
        ParameterName = binding.ParameterName,
        Direction = binding.Direction,
        VariableId = binding.VariableId,
        LiteralJson = binding.LiteralJson,
    };

    private static JsonObject? ParseObject(string? json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<int> SaveAsync(IxvoRiaDbContext db, int count, string what, CancellationToken ct)
    {
        if (count == 0) return 0;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Sequence repair: {Count} {What}", count, what);
        return count;
    }
}
