using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using HybridAd.Web.Settings;
using Microsoft.Extensions.Hosting;

namespace HybridAd.Web.Audit;

public sealed record AuditEntry(
    DateTimeOffset At,
    string         Actor,
    string         Method,      // local | ad | entra | token | setup | -
    string?        SessionId,
    string         Action,
    string?        Target,
    string         Result,
    int?           DurationMs,
    string?        ClientIp,
    string?        Detail);

/// <summary>
/// Append-trail, no DB: one JSONL file per UTC day, date-named so retention is
/// a file delete. Writes go through an unbounded channel drained by a single
/// background task so request threads never block on the disk and lines never
/// interleave.
/// </summary>
public sealed class AuditLog : IHostedService, IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
        { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// SingleReader matches the one PumpAsync loop; with a single writer task, appended lines from
    /// concurrent requests cannot interleave.
    /// </summary>
    private readonly Channel<AuditEntry> _queue = Channel.CreateUnbounded<AuditEntry>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly SettingsStore _settings;
    private readonly ILogger<AuditLog> _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _writer;
    private int _disposed;

    public string Dir { get; }

    public AuditLog(SettingsStore settings, ILogger<AuditLog> log)
    {
        _settings = settings;
        _log      = log;
        Dir       = Path.Combine(settings.DataDir, "audit");
        System.IO.Directory.CreateDirectory(Dir);
    }

    /// <summary>
    /// On an unbounded channel TryWrite only fails once the writer is completed, so entries written
    /// after StopAsync are dropped silently.
    /// </summary>
    public void Write(AuditEntry e) => _queue.Writer.TryWrite(e);

    public void Event(string actor, string method, string? sessionId,
                      string action, string result, string? target = null,
                      string? detail = null, string? ip = null)
        => Write(new(DateTimeOffset.UtcNow, actor, method, sessionId,
                     action, target, result, null, ip, detail));

    /// <summary>Every sorted day that has a file, newest first.</summary>
    public IEnumerable<DateOnly> Days() =>
        System.IO.Directory.EnumerateFiles(Dir, "*.jsonl")
            .Select(f => DateOnly.TryParseExact(
                Path.GetFileNameWithoutExtension(f), "yyyy-MM-dd", out var d) ? d : (DateOnly?)null)
            .Where(d => d is not null).Select(d => d!.Value).OrderByDescending(d => d);

    /// <summary>Stream one day's entries, optionally filtered to one actor. Bounded by <paramref name="max"/> so a huge day can't wedge the response.</summary>
    public async IAsyncEnumerable<AuditEntry> ReadAsync(
        DateOnly day, string? actorFilter = null, int max = 5000)
    {
        // The file is chosen by UTC day, matching how PumpAsync names files from e.At.UtcDateTime.
        var path = FileFor(day);
        if (!File.Exists(path)) yield break;

        var seen = 0;
        // Opened sharing writes, so the writer can go on appending to today's file while it is read.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.Length == 0) continue;
            AuditEntry? e;
            // A malformed or partially written line is skipped rather than ending the read.
            try { e = JsonSerializer.Deserialize<AuditEntry>(line, Json); } catch { continue; }
            if (e is null) continue;
            if (actorFilter is not null &&
                !string.Equals(e.Actor, actorFilter, StringComparison.OrdinalIgnoreCase)) continue;
            yield return e;
            // The cap counts only entries that pass the actor filter, so a filtered read may scan
            // the whole file.
            if (++seen >= max) break;
        }
    }

    private string FileFor(DateOnly day) => Path.Combine(Dir, $"{day:yyyy-MM-dd}.jsonl");

    public Task StartAsync(CancellationToken ct)
    {
        _writer = Task.Run(PumpAsync);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _queue.Writer.TryComplete();
        // Shutdown waits at most three seconds for the queue to drain; entries still queued after
        // that are lost.
        if (_writer is not null) await Task.WhenAny(_writer, Task.Delay(3000, ct));
    }

    private async Task PumpAsync()
    {
        var lastPrune = DateOnly.MinValue;
        // Cancelling _cts in Dispose ends this loop by throwing OperationCanceledException out of
        // ReadAllAsync, outside the try below.
        await foreach (var e in _queue.Reader.ReadAllAsync(_cts.Token))
        {
            try
            {
                var day = DateOnly.FromDateTime(e.At.UtcDateTime);
                await File.AppendAllTextAsync(FileFor(day), JsonSerializer.Serialize(e, Json) + "\n");

                // Pruning runs on the first write and again when the UTC day changes, not on every
                // entry.
                if (day != lastPrune) { Prune(day); lastPrune = day; }
            }
            catch (Exception ex)
            {
                // A failed entry is logged and dropped so one disk error does not stop the writer.
                _log.LogError(ex, "audit write failed");
            }
        }
    }

    private void Prune(DateOnly today)
    {
        var keep = _settings.Current.Audit.RetentionDays;
        // With RetentionDays 30 and today numbered N, days up to N-31 are deleted, so today plus
        // 30 earlier days remain.
        foreach (var d in Days().Where(d => today.DayNumber - d.DayNumber > keep))
        {
            // A file that is locked or already gone is left for the next prune.
            try { File.Delete(FileFor(d)); } catch { /* best effort */ }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _cts.Dispose();
    }
}
