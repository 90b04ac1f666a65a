/*
 * Checks three storage rules, using temporary folders and an injected clock. An unreadable config
 * is moved aside and defaults are loaded. Browser passes expire after Lifetime, and the oldest is
 * evicted at Capacity. The print log keeps only its newest MaxEntries across a reload.
 */
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Tests;

public class StoreRulesTests
{
    [Fact]
    public void An_unreadable_config_is_moved_aside_and_defaults_load()
    {
        var dir = Directory.CreateTempSubdirectory("bratanor-config-").FullName;
        File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");

        var store = new ConfigStore(dir);

        // The default port shows that the defaults loaded, and the bad text survives intact in a
        // renamed config.unreadable-*.json file.
        Assert.Equal(AgentConfig.DefaultPort, store.Config.ServerPort);
        Assert.False(File.Exists(Path.Combine(dir, "config.json")));
        Assert.Equal("{ not json", File.ReadAllText(Directory.GetFiles(dir, "config.unreadable-*.json").Single()));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Browser_passes_expire_and_the_oldest_is_evicted_at_capacity()
    {
        var now = DateTimeOffset.UnixEpoch;
        // The clock is a closure over now, so the test moves time by assigning to it.
        var passes = new BrowserPasses(() => now);
        var first = passes.Issue();
        now += TimeSpan.FromSeconds(1);
        var second = passes.Issue();
        // After this loop, Capacity passes are live: first, second and Capacity - 2 more.
        for (var i = 2; i < BrowserPasses.Capacity; i++) passes.Issue();

        Assert.True(passes.IsLive(first));
        // One pass over Capacity evicts first, the oldest, and not second, issued a second later.
        passes.Issue();
        Assert.False(passes.IsLive(first));
        Assert.True(passes.IsLive(second));
        Assert.Equal(BrowserPasses.Capacity, passes.Count);

        // second was issued at epoch + 1s; now becomes epoch + 1s + Lifetime, exactly Lifetime
        // after issue, and the pass is already dead.
        now += BrowserPasses.Lifetime;
        Assert.False(passes.IsLive(second));
    }

    [Fact]
    public void The_print_log_keeps_the_newest_200_across_restarts()
    {
        var dir = Directory.CreateTempSubdirectory("bratanor-log-").FullName;
        var log = new PrintLogStore(dir);
        // Five more entries than MaxEntries are appended.
        for (var i = 0; i < PrintLogStore.MaxEntries + 5; i++)
            log.Append(new PrintLogEntry { JobId = $"job-{i}", LabelType = "auspost" });

        var reloaded = new PrintLogStore(dir).Entries;
        Assert.Equal(PrintLogStore.MaxEntries, reloaded.Count);
        // Read back from disk, the newest is first and the last is job-5, so the five oldest,
        // job-0 to job-4, were dropped.
        Assert.Equal($"job-{PrintLogStore.MaxEntries + 4}", reloaded[0].JobId);
        Assert.Equal("job-5", reloaded[^1].JobId);
        Directory.Delete(dir, true);
    }
}
