/*
 * Writes a sequence in an older stored shape to a temporary SQLite file, then runs the five
 * SequenceDefinitionRepair passes in a fixed order. Each run uses a fresh context on that file.
 * The first run must report the expected change counts. A second run must report zero for every
 * pass, which shows the passes leave already-repaired rows alone. The rows read back afterwards
 * are then checked one by one.
 */
using IxvoRia.Api.Data;
using IxvoRia.Api.Models.Sequencing;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Sequencing.Actions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoRia.Tests.Sequencing;

/// <summary>The startup repairs HostBootstrap runs, in its order, on a database a new install creates.</summary>
public sealed class SequenceDefinitionRepairTests : IDisposable
{
    /// <summary>
    /// A file rather than an in-memory database, so each context from Open sees the same data. The
    /// GUID in the name keeps concurrent runs apart.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"ixvoria-repair-{Guid.NewGuid():N}.db");

    /// <summary>
    /// Pooling=False means no pooled connection keeps the file open after a context is disposed, so
    /// Dispose can delete it.
    /// </summary>
    private IxvoRiaDbContext Open() => new(new DbContextOptionsBuilder<IxvoRiaDbContext>()
        .UseSqlite($"Data Source={_file};Pooling=False").Options);

    public void Dispose() => File.Delete(_file);

    [Fact]
    public async Task Old_sequences_are_brought_to_the_current_shape_once()
    {
        var sequence = new Sequence { Name = "Old" };
        // Adds an item to the sequence and returns it, so later bindings and links can use its id.
        SequenceItem Add(string type, string? config = null)
        {
            var item = new SequenceItem { SequenceId = sequence.Id, ActionTypeId = type, DisplayName = type, ConfigJson = config };
            sequence.Items.Add(item);
            return item;
        }
        var start = Add("Start");
        var slew = Add("SlewToCoordinates");
        var script = Add(ScriptAction.ActionTypeId);
        script.Bindings.Add(new SequenceItemBinding { SequenceItemId = script.Id, ParameterName = "x", LiteralJson = "1" });
        // This Wait stores its variant as a kind field in its config. The repair is expected to
        // turn it into a WaitUntilTime item and drop that field.
        var wait = Add(WaitAction.ActionTypeId, """{"kind":"Time","clockTime":"22:30"}""");
        var flip = Add("PerformMeridianFlip");
        flip.Bindings.Add(new SequenceItemBinding { SequenceItemId = flip.Id, ParameterName = "Target", LiteralJson = """{"raHours":1,"decDegrees":2}""" });
        // The thresholds are stored in degrees. After conversion both must read as 10 minutes,
        // because 2.5 degrees of sky rotation takes 2.5 × 4 = 10 minutes. The before side loses
        // its minus sign.
        var watcher = Add(MeridianFlipWatcherAction.ActionTypeId, """{"beforeMeridianDegrees":-2.5,"afterMeridianDegrees":2.5}""");
        var end = Add("End");
        // An empty FromPort; after the repairs the link that leaves Start is expected to use the
        // port name Out.
        sequence.Links.Add(new SequenceLink { SequenceId = sequence.Id, FromItemId = start.Id, ToItemId = flip.Id, FromPort = "" });
        sequence.Links.Add(new SequenceLink { SequenceId = sequence.Id, FromItemId = flip.Id, ToItemId = end.Id });
        await using (var db = Open())
        {
            db.Database.EnsureCreated();
            db.Sequences.Add(sequence);
            await db.SaveChangesAsync();
        }

        var repair = new SequenceDefinitionRepair(NullLogger<SequenceDefinitionRepair>.Instance);
        // Opens a new context and runs the passes in this order, returning the count each pass
        // reports.
        async Task<int[]> RunAll()
        {
            await using var db = Open();
            return
            [
                await repair.NormalizeAsync(db, default), await repair.DropScriptBindingsAsync(db, default),
                await repair.SplitWaitItemsAsync(db, default), await repair.SplitLegacyMeridianFlipItemsAsync(db, default),
                await repair.ConvertMeridianThresholdsToMinutesAsync(db, default),
            ];
        }

        // The five numbers are the counts from each pass in call order, so reordering the passes
        // in RunAll changes which position each count lands in.
        Assert.Equal(new[] { 2, 1, 1, 1, 1 }, await RunAll());
        // new int[5] is five zeros, meaning nothing is left to repair on the second run.
        Assert.Equal(new int[5], await RunAll());

        await using var check = Open();
        var items = await check.SequenceItems.Include(i => i.Bindings).ToDictionaryAsync(i => i.Id);
        Assert.Equal(SlewToCoordinatesAction.ActionTypeId, items[slew.Id].ActionTypeId);
        Assert.Empty(items[script.Id].Bindings);
        Assert.Equal(WaitUntilTimeAction.ActionTypeId, items[wait.Id].ActionTypeId);
        Assert.DoesNotContain("kind", items[wait.Id].ConfigJson);
        // Read parses the converted config. The six-decimal precision allows for floating-point
        // rounding in the conversion.
        var minutes = MeridianFlipWatcherAction.Read(items[watcher.Id].ConfigJson);
        Assert.Equal(10, minutes.MinutesBeforeMeridian, 6);
        Assert.Equal(10, minutes.MinutesAfterMeridian, 6);

        // The inline flip left the main lane and became a watcher whose handler resumes the run.
        Assert.Equal(MeridianFlipWatcherAction.ActionTypeId, items[flip.Id].ActionTypeId);
        // The flip's old links from Start and to End are merged into one direct Start to End link
        // on Out.
        var links = await check.SequenceLinks.ToListAsync();
        Assert.Contains(links, l => l.FromItemId == start.Id && l.ToItemId == end.Id && l.FromPort == "Out");
        // Exactly one link must leave the converted flip on the triggered port. Its target is a
        // WaitToPassMeridian item that carries the flip's Target binding.
        var handler = links.Single(l => l.FromItemId == flip.Id && l.FromPort == MeridianFlipWatcherAction.TriggeredPort);
        Assert.Equal(WaitToPassMeridianAction.ActionTypeId, items[handler.ToItemId].ActionTypeId);
        Assert.Single(items[handler.ToItemId].Bindings, b => b.ParameterName == "Target");
        Assert.Contains(items.Values, i => i.ActionTypeId == ResumeSequenceAction.ActionTypeId);
    }
}
