/*
 * Buffers a stack's processing log in memory, pushes each line to SignalR clients in the "all"
 * group, and copies the accumulated text into that stack's ProcessingLog column in the database.
 * Append and AppendAsync share one StringBuilder and one sequence counter under a single lock. A
 * background loop started in the constructor writes a snapshot once a second whenever the text has
 * grown. DisposeAsync stops that loop and waits for it to finish.
 */
using System.Text;
using IxvoRia.Api.Data;
using IxvoRia.Api.DTOs;
using IxvoRia.Api.Hubs;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services;

public partial class SirilProcessingService
{
    internal partial record EntryScriptInfo
    {
        public bool IsOsc
        {
            get => _isOsc;
            init => _isOsc = value;
        }

        public Data.SeededChannels.OscExtractionPlan Extraction
        {
            get => _extraction;
            init => _extraction = value;
        }
    }

    internal record FilterRegistrationResult(string Filter, int InputFrames, int RegisteredFrames);

    // ---- Streamed process-log plumbing ----

    private sealed class StackLogWriter : IAsyncDisposable
    {
        private readonly Guid _stackId;
        private readonly IHubContext<IxvoRiaHub> _hub;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger _log;
        private readonly StringBuilder _sb = new();
        private readonly object _lock = new();
        private readonly Task _flushTask;
        private readonly CancellationTokenSource _flushCts = new();
        /// <summary>
        /// Assigned under the same lock as the append, starting at 0, so each line's number matches
        /// its order in the buffer even when sends overlap.
        /// </summary>
        private int _nextSeq;

        public StackLogWriter(Guid stackId, IHubContext<IxvoRiaHub> hub,
                              IServiceScopeFactory scopeFactory, ILogger log)
        {
            _stackId = stackId; _hub = hub; _scopeFactory = scopeFactory; _log = log;
            // Best-effort periodic flush so the DB column tracks the live SignalR
            // content. ExecuteUpdate avoids loading the whole column on every tick.
            _flushTask = Task.Run(() => FlushLoopAsync(_flushCts.Token));
        }
        public void Append(string line)
        {
            int seq;
            lock (_lock) { _sb.AppendLine(line); seq = _nextSeq++; }
            // Append returns without waiting for the send to finish, while AppendAsync awaits it.
            _ = _hub.Clients.Group("all").SendAsync("StackProcessingLog",
                new StackProcessingLogEvent(_stackId, line, seq));
        }
        public async Task AppendAsync(string line)
        {
            int seq;
            lock (_lock) { _sb.AppendLine(line); seq = _nextSeq++; }
            await _hub.Clients.Group("all").SendAsync("StackProcessingLog",
                new StackProcessingLogEvent(_stackId, line, seq));
        }
        public string Snapshot()
        {
            lock (_lock) return _sb.ToString();
        }

        private async Task FlushLoopAsync(CancellationToken ct)
        {
            string lastFlushed = string.Empty;
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                while (await timer.WaitForNextTickAsync(ct))
                {
                    string snapshot;
                    lock (_lock) { snapshot = _sb.ToString(); }
                    // The builder only ever grows, and AppendLine adds at least a newline, so
                    // equal length means nothing was appended since the last write.
                    if (snapshot.Length == lastFlushed.Length) continue;

                    // A new scope per write gives each update its own short-lived DbContext,
                    // separate from whatever the caller uses.
                    using var scope = _scopeFactory.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
                    await db.Stacks.Where(s => s.Id == _stackId)
                        .ExecuteUpdateAsync(u => u.SetProperty(s => s.ProcessingLog, snapshot), ct);
                    lastFlushed = snapshot;
                }
            }
            catch (OperationCanceledException) { /* normal shutdown */ }
            catch (Exception ex)
            {
                // Any other error ends the loop for good, so later ticks write nothing, while
                // Append keeps sending lines to clients.
                _log.LogWarning(ex, "Periodic ProcessingLog flush failed for stack {StackId}; live log continues to stream", _stackId);
            }
        }
        public async ValueTask DisposeAsync()
        {
            // Cancelling ends the timer wait with OperationCanceledException, which the loop
            // catches. Awaiting the task ensures no write is still running when the token source
            // is disposed. Lines appended after the last tick are not written here, and Snapshot
            // still returns the full text.
            try { _flushCts.Cancel(); } catch { }
            try { await _flushTask; } catch { }
            _flushCts.Dispose();
        }
    }
}
