/*
 * Checks the alert manager plugin's computed alerts end to end. Each test builds an ExampleHost
 * and seeds three memory samples one minute apart (50 and 90 for srv1, 95 for srv2) before
 * starting the plugin. It then runs default, custom, daily or cached alerts and compares the
 * returned items with what the host's data manager stored and what a subscribed observer received.
 * From and To are static, so they are fixed once when the class is first used and shared by every
 * test. The window ends an hour in the past.
 */
using AlertHost;
using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Xunit;
using Plugin = Torritix.TechHub.Analytics.AlertManager.AlertManager;

namespace AlertManager.Tests;

/// <summary>Computed, cached and daily alerts.</summary>
public class ComputedAlertTests
{
    private static readonly DatatypeId Memory = ExampleHost.MemoryAlert.DatatypeId;
    private static readonly DateTimeOffset From = DateTimeOffset.Now.AddHours(-3);
    private static readonly DateTimeOffset To = DateTimeOffset.Now.AddHours(-1);

    /// <summary>
    /// The samples lie at sampleTime, +1 and +2 minutes, so sampleTime alone decides whether all
    /// three fall inside a window.
    /// </summary>
    private static async Task<Plugin> StartAsync(ExampleHost host, DateTimeOffset sampleTime)
    {
        // 90 and 95 lie above the default limit of 85
        host.Instrumentation.AddSamples(MemoryUsage.Id,
        [
            new MemoryUsage { ItemId = new("srv1"), Timestamp = sampleTime, Value = 50, Interval = TimeSpan.FromSeconds(2) },
            new MemoryUsage { ItemId = new("srv1"), Timestamp = sampleTime.AddMinutes(1), Value = 90, Interval = TimeSpan.FromSeconds(2) },
            new MemoryUsage { ItemId = new("srv2"), Timestamp = sampleTime.AddMinutes(2), Value = 95 },
        ]);
        return await Started.StartAsync(host);
    }

    [Fact]
    public async Task ComputedAlertIsStampedSavedAndObserved()
    {
        var host = new ExampleHost();
        // From + 30 minutes puts all three samples (From+30, +31, +32) inside [From, To].
        var plugin = await StartAsync(host, From.AddMinutes(30));
        var observer = new Observer();
        await plugin.SubscribeForDefaultAlertsAsync(ExampleHost.ClientApp, Memory, ItemId.All, observer, default);

        var items = (await plugin.RunDefaultAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, To, default)).ToList();

        // Order() makes the check independent of the order the plugin returns the items in.
        Assert.Equal([90.0, 95.0], items.Select(i => ((AlertDatatypeItem)i).Value!.Value).Order());
        // One run yields one AlertId, shared by both items.
        var alertId = Assert.Single(items.Select(i => i.AlertId).Distinct());
        Assert.All(items, i =>
        {
            Assert.Equal((From, To, AlertType.Production, 1.0), (i.FromTime, i.ToTime, i.AlertType, i.InputQuality));
            var (datatypeId, info) = Assert.Single(i.CollectionDetails);
            // The count covers all three samples, and the 4 seconds are the two 2-second intervals
            // of srv1's samples; the srv2 sample sets no Interval.
            Assert.Equal((MemoryUsage.Id, 3, TimeSpan.FromSeconds(4)), (datatypeId, info.Count, info.Duration));
        });
        // The stored alerts are the returned items, in the same order.
        Assert.Equal(items, host.DataManager.Alerts.Select(a => a.Item));
        // All three samples are stored against the alert id as collection dependencies, not just
        // the two that broke the limit.
        Assert.Equal(3, host.DataManager.AlertSamples[alertId].Count(s => s.Type == DependencyType.Collection));
        Assert.Equal(items, observer.Received);

        // the client's own parameters; the observer subscribed with others hears nothing
        var custom = await plugin.RunCustomAlertAsync(ExampleHost.ClientApp, Memory, new ItemId("srv2"), From, To, new ThresholdParameters(0, 92), default);
        // Only srv2 is asked for, and its 95 is above the custom limit of 92.
        Assert.Equal(95.0, ((AlertDatatypeItem)Assert.Single(custom)).Value);
        Assert.Equal(2, observer.Received.Count);
    }

    [Fact]
    public async Task WindowsWithoutAlertsAndReversedWindows()
    {
        var host = new ExampleHost();
        // A day before From places every sample outside the window.
        var plugin = await StartAsync(host, From.AddDays(-1));

        // The window ends an hour after now: the result is empty and nothing is stored.
        Assert.Empty(await plugin.RunDefaultAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, DateTimeOffset.Now.AddHours(1), default));
        Assert.Empty(host.DataManager.Alerts);

        // A closed window with no breaking samples still gives one item, an empty no-issues
        // result, which is stored.
        var noIssues = Assert.Single(await plugin.RunDefaultAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, To, default));
        Assert.True(noIssues.IsEmpty());
        Assert.Same(noIssues, Assert.Single(host.DataManager.Alerts).Item);

        // A window whose start is after its end is refused by both the direct and the cached call.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.RunDefaultAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, To, From, default));
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.GetCachedComputedAlertResultAsync(ExampleHost.ClientApp, Memory, ItemId.All, To, From, default));
    }

    [Fact]
    public async Task DailyAlertOfAPastDateRunsOnce()
    {
        // Two days back, so the whole day lies in the past; the samples fall at 12:00, 12:01 and
        // 12:02 that day.
        var date = DateOnly.FromDateTime(DateTime.Now).AddDays(-2);
        var host = new ExampleHost();
        var plugin = await StartAsync(host, new DateTimeOffset(date.ToDateTime(new TimeOnly(12, 0))));

        // Two concurrent runs for the same date.
        var first = await Task.WhenAll(plugin.RunDefaultDailyAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, date, default),
                                       plugin.RunDefaultDailyAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, date, default));
        // Only the 90 and 95 alerts are stored, so the day was run once despite the two calls.
        Assert.Equal(2, host.DataManager.Alerts.Count);
        Assert.Equal(first[0], first[1]);
        // The DateTimeOffset(DateTime) constructor gives an unspecified DateTime the local offset,
        // so FromTime is local midnight of the date.
        Assert.All(first[0], i => Assert.Equal(new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue)), i.FromTime));
        var srv1 = await plugin.RunDefaultDailyAlertAsync(ExampleHost.ClientApp, Memory, new ItemId("srv1"), date, default);
        // srv1's 50 is within the limit, leaving only 90.
        Assert.Equal([90.0], srv1.Select(i => ((AlertDatatypeItem)i).Value!.Value));

        // answered from the cache, then by a new plugin from the stored alerts
        Assert.Equal(first[0], await plugin.GetDailyAlertResultAsync(ExampleHost.ClientApp, Memory, ItemId.All, date, default));
        plugin.OnStopPlugin();
        var restarted = host.Start();
        // The new plugin returns the same alert ids, and the stored count below stays 2, so the
        // day was not run again.
        Assert.Equal(first[0].Select(i => i.AlertId), (await restarted.RunDefaultDailyAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, date, default)).Select(i => i.AlertId));
        Assert.Equal(2, host.DataManager.Alerts.Count);

        // the stored alerts of other parameters do not answer
        var custom = Assert.Single(await restarted.RunCustomDailyAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, date, new ThresholdParameters(0, 92), default));
        Assert.Equal(95.0, ((AlertDatatypeItem)custom).Value);
    }

    [Fact]
    public async Task CachedWindowAlertsRunOnceWithTheGivenOrDefaultParameters()
    {
        var host = new ExampleHost();
        var plugin = await StartAsync(host, From.AddMinutes(30));

        // Cached and direct default runs return the same two items here: 90 and 95.
        var first = (await plugin.GetCachedComputedAlertResultAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, To, default)).ToList();
        Assert.Equal(2, first.Count);
        // Against 0..92 only the 95 sample breaks the limit.
        Assert.Single(await plugin.GetCachedAlertRequestResultAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, To, new ThresholdParameters(0, 92), default));

        // a later sample in the window is not seen: the window's alerts come from the cache, by item
        host.Instrumentation.AddSamples(MemoryUsage.Id, [new MemoryUsage { ItemId = new("srv3"), Timestamp = From.AddMinutes(40), Value = 99 }]);
        Assert.Equal(first, await plugin.GetCachedComputedAlertResultAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, To, default));
        // Filtering by the second item's ItemId gives back just that cached item.
        Assert.Equal([first[1]], await plugin.GetCachedComputedAlertResultAsync(ExampleHost.ClientApp, Memory, first[1].ItemId, From, To, default));
        // Two from the default run plus one from the custom request; the repeated cached calls
        // stored nothing new.
        Assert.Equal(3, host.DataManager.Alerts.Count);
    }
}
