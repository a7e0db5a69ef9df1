using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Nebula.Core.Telemetry;

/// <summary>
/// A small, bounded, file-backed queue of events that could not be delivered.
///
/// Why a custom file buffer instead of System.Threading.Channels: we need the
/// queue to survive a process restart (the shim is killed/restarted constantly)
/// and to be bounded in BOTH events and bytes. One JSON file per event in a
/// dedicated directory gives us: cheap atomic-ish append (write tmp + rename,
/// and we sequence-stamp the name so ordering is chronological without a
/// manifest), trivial bounded eviction (delete the oldest files), and replay by
/// simply enumerating the directory. It is NOT a performance-critical hot path:
/// telemetry volume is a handful of events per run, so simplicity and durability
/// win over throughput here.
///
/// Oldest-eviction policy: when a cap would be exceeded we drop the OLDEST
/// events (files). The newest events are the most valuable — they describe how
/// the run is currently going — and a long outage that queued thousands of
/// events is exactly when we must not blow up the disk/RAM. We also enforce
/// the caps on every enqueue so a buffer that was filled while offline cannot
/// grow without bound between successful drains.
/// </summary>
public sealed class TelemetryBuffer
{
    // Defaults chosen to absorb a multi-minute regional outage: a handful of
    // events per round is a few KB, so 512 events / 1 MiB covers roughly a day
    // of offline rounds while bounding disk/RAM on a tiny machine.
    public const int DefaultMaxCount = 512;
    public const long DefaultMaxBytes = 1024 * 1024; // 1 MiB
    private const string FileExtension = ".json";

    private readonly string _dir;
    private readonly int _maxCount;
    private readonly long _maxBytes;
    private long _seq;
    private readonly object _gate = new();

    public TelemetryBuffer(string directory, int maxCount = DefaultMaxCount, long maxBytes = DefaultMaxBytes)
    {
        _dir = directory;
        // Both caps are clamped to at least 1, so zero or negative arguments still leave room for
        // one event.
        _maxCount = Math.Max(1, maxCount);
        _maxBytes = Math.Max(1, maxBytes);
    }

    /// <summary>Number of buffered events currently on disk (for diagnostics/tests).</summary>
    public int Count
    {
        get
        {
            lock (_gate) { return ListOldestFirst().Count; }
        }
    }

    /// <summary>
    /// Persist one already-serialized event. Best effort: a failure to write
    /// the buffer (disk full, permission) is swallowed because losing one
    /// telemetry event must never fail the run.
    /// </summary>
    public void Enqueue(string json)
    {
        // Null or empty payloads are dropped without touching the disk.
        if (string.IsNullOrEmpty(json)) { return; }
        try
        {
            Directory.CreateDirectory(_dir);
            lock (_gate)
            {
                // Sequence-stamped, zero-padded timestamp prefix keeps files
                // chronologically sortable and avoids any clock-collision issue
                // within a single process.
                var name = DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture) + "-" +
                           (_seq++).ToString("D6", CultureInfo.InvariantCulture);
                var path = Path.Combine(_dir, name + FileExtension);
                // Write to a temp file then rename so a crash mid-write never
                // leaves a half-written event that poisons replay.
                var tmp = path + ".tmp";
                // The ".json.tmp" name does not match the "*.json" listing, so a temp file left by
                // a crash is never counted, replayed or evicted.
                File.WriteAllText(tmp, json);
                // File.Move without overwrite throws when the target exists, so any earlier file
                // with the same name is removed first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
                EnforceCaps();
            }
        }
        catch
        {
            // Intentionally swallowed — see class docs.
        }
    }

    /// <summary>
    /// Replay buffered events oldest-first through <paramref name="send"/>.
    /// Each event is handed to the caller (which applies retry/backoff); the
    /// file is deleted ONLY after the caller reports success. Delivery stops at
    /// the first failure so ordering is preserved and we do not hammer a
    /// still-down endpoint — the rest stay queued for the next drain.
    /// </summary>
    public async Task<int> DrainAsync(Func<string, Task<bool>> send, CancellationToken ct = default)
    {
        List<string> paths;
        // Only the listing is taken under the lock, because the awaited send cannot run inside it.
        // Events enqueued during the drain wait for the next one, and files evicted meanwhile fail
        // to read and are skipped.
        lock (_gate) { paths = ListOldestFirst(); }

        var sent = 0;
        foreach (var path in paths)
        {
            // Cancellation is checked only between events and is not passed to send.
            if (ct.IsCancellationRequested) { break; }
            string json;
            try { json = File.ReadAllText(path); }
            catch { continue; } // unreadable file: skip, leave for a later drain

            bool ok;
            try { ok = await send(json).ConfigureAwait(false); }
            catch { ok = false; }

            if (!ok)
            {
                break; // stop on first failure; keep everything from here on queued
            }
            // A failed delete still counts as sent, and that file is sent again on the next drain.
            try { File.Delete(path); } catch { /* delete best-effort */ }
            sent++;
        }
        return sent;
    }

    /// <summary>Remove every buffered event (used when telemetry is disabled).</summary>
    public void Clear()
    {
        try
        {
            lock (_gate)
            {
                foreach (var p in ListOldestFirst())
                {
                    try { File.Delete(p); } catch { /* best effort */ }
                }
            }
        }
        catch { /* best effort */ }
    }

    private List<string> ListOldestFirst()
    {
        try
        {
            // A missing directory or any listing error yields an empty list, so that round evicts,
            // drains and clears nothing.
            if (!Directory.Exists(_dir)) { return new List<string>(); }
            var files = Directory.GetFiles(_dir, "*" + FileExtension);
            // The seq-stamped name is zero-padded so lexicographic == chronological.
            Array.Sort(files, StringComparer.Ordinal);
            return new List<string>(files);
        }
        catch { return new List<string>(); }
    }

    private void EnforceCaps()
    {
        var files = ListOldestFirst();

        // 1) count cap: evict oldest down to _maxCount.
        var overflow = files.Count - _maxCount;
        for (var i = 0; i < overflow; i++)
        {
            try { File.Delete(files[i]); } catch { /* best effort */ }
        }
        if (overflow > 0)
        {
            files = files.GetRange(overflow, files.Count - overflow);
        }

        // 2) byte cap: evict oldest until the remaining set fits.
        var sizes = new long[files.Count];
        long total = 0;
        for (var i = 0; i < files.Count; i++)
        {
            // A size that cannot be read counts as zero toward the byte total.
            try { sizes[i] = new FileInfo(files[i]).Length; } catch { sizes[i] = 0; }
            total += sizes[i];
        }
        var idx = 0;
        // An event larger than the byte cap is itself evicted, together with everything older.
        while (idx < files.Count && total > _maxBytes)
        {
            total -= sizes[idx];
            try { File.Delete(files[idx]); } catch { /* best effort */ }
            idx++;
        }
    }
}
