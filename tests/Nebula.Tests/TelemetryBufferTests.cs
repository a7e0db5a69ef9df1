/*
 * Tests TelemetryBuffer's eviction caps, its oldest-first draining that stops at the first failed
 * send, persistence across instances on one folder, and Clear. Each test instance gets its own
 * temporary folder, which Dispose removes, and DrainAll empties a buffer using a sender that
 * always succeeds.
 */
using Nebula.Core.Telemetry;

namespace Nebula.Tests;

public class TelemetryBufferTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "nebula-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static async Task<List<string>> DrainAll(TelemetryBuffer buffer)
    {
        var got = new List<string>();
        await buffer.DrainAsync(json => { got.Add(json); return Task.FromResult(true); });
        return got;
    }

    [Fact]
    public async Task Enqueue_past_the_count_or_byte_cap_evicts_the_oldest()
    {
        var byCount = new TelemetryBuffer(Path.Combine(_dir, "count"), maxCount: 2);
        foreach (var e in new[] { "a", "b", "c" }) byCount.Enqueue(e);
        Assert.Equal(new[] { "b", "c" }, await DrainAll(byCount));

        // Three four-byte entries total 12, which is over the 10-byte cap, so the oldest goes and
        // 8 bytes remain; the count cap of 2 above drops a in the same way.
        var byBytes = new TelemetryBuffer(Path.Combine(_dir, "bytes"), maxBytes: 10);
        foreach (var e in new[] { "aaaa", "bbbb", "cccc" }) byBytes.Enqueue(e);
        Assert.Equal(new[] { "bbbb", "cccc" }, await DrainAll(byBytes));
    }

    [Fact]
    public async Task DrainAsync_sends_oldest_first_and_keeps_the_rest_from_the_first_failure()
    {
        var buffer = new TelemetryBuffer(_dir);
        foreach (var e in new[] { "1", "2", "3" }) buffer.Enqueue(e);

        var seen = new List<string>();
        // The sender fails on 2, so draining stops there: 1 counts as sent, while 2 stays stored
        // along with 3.
        var sent = await buffer.DrainAsync(json => { seen.Add(json); return Task.FromResult(json != "2"); });

        Assert.Equal(1, sent);
        Assert.Equal(new[] { "1", "2" }, seen);
        // A new buffer on the same folder, as after a restart, drains what is left.
        Assert.Equal(new[] { "2", "3" }, await DrainAll(new TelemetryBuffer(_dir)));
        Assert.Equal(0, buffer.Count);
    }

    [Fact]
    public void Clear_empties_the_buffer_and_empty_json_is_dropped()
    {
        var buffer = new TelemetryBuffer(_dir);
        // Null and empty strings are dropped rather than stored.
        buffer.Enqueue(null!);
        buffer.Enqueue("");
        Assert.Equal(0, buffer.Count);

        buffer.Enqueue("x");
        buffer.Enqueue("y");
        Assert.Equal(2, buffer.Count);
        buffer.Clear();
        Assert.Equal(0, buffer.Count);
    }
}
