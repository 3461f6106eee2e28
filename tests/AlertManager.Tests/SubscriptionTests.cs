/*
 * Exercises the plugin's alert subscriptions and its real-time alerts over streamed data.
 * StartAsync seeds two memory samples inside the From to To window, so RunDefaultAlertAsync over
 * that window gives countable alerts. Observers passed to the subscribe calls collect what each
 * subscription receives in Received. The streaming tests publish CPU temperature items through the
 * host and count the alerts saved in the data manager.
 */
using AlertHost;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Xunit;
using Plugin = Torritix.TechHub.Analytics.AlertManager.AlertManager;

namespace AlertManager.Tests;

/// <summary>Alert subscriptions and real-time alerts.</summary>
public class SubscriptionTests
{
    private static readonly DatatypeId Memory = ExampleHost.MemoryAlert.DatatypeId;
    private static readonly ClientAppId OtherApp = new("{8e7d6c5b-4a39-4281-9f0e-1d2c3b4a5968}");
    /// <summary>
    /// From and To frame a two-hour window ending an hour ago; the seeded samples fall one and two
    /// minutes after From.
    /// </summary>
    private static readonly DateTimeOffset From = DateTimeOffset.Now.AddHours(-3);
    private static readonly DateTimeOffset To = DateTimeOffset.Now.AddHours(-1);

    private static async Task<Plugin> StartAsync(ExampleHost host)
    {
        // srv1 reads 90 and srv2 reads 95; both alert under the default limits.
        host.Instrumentation.AddSamples(MemoryUsage.Id,
        [
            new MemoryUsage { ItemId = new("srv1"), Timestamp = From.AddMinutes(1), Value = 90 },
            new MemoryUsage { ItemId = new("srv2"), Timestamp = From.AddMinutes(2), Value = 95 },
        ]);
        return await Started.StartAsync(host);
    }

    [Fact]
    public async Task ObserversHearTheirItemsAndParametersUntilUnsubscribed()
    {
        var host = new ExampleHost();
        var plugin = await StartAsync(host);
        var (srv1, srv2, all) = (new Observer(), new Observer(), new Observer());
        // High limit 92: srv1's 90 stays under it, so this subscription should get no alert.
        await plugin.SubscribeForCustomAlertsAsync(ExampleHost.ClientApp, Memory, new ItemId("srv1"), new ThresholdParameters(0, 92), srv1, default);
        await plugin.SubscribeForDefaultAlertsAsync(ExampleHost.ClientApp, Memory, new ItemId("srv2"), srv2, default);
        await plugin.SubscribeForAlertsAsync(OtherApp, Memory, ItemId.All, all, default);

        await plugin.RunDefaultAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, To, default);
        // srv1 gets 0 because 90 is under 92, srv2 gets 1 for its own item only, and the all-items
        // observer gets 2.
        Assert.Equal((0, 1, 2), (srv1.Received.Count, srv2.Received.Count, all.Received.Count));
        Assert.Equal(new ItemId("srv2"), srv2.Received[0].ItemId);

        await plugin.UnsubscribeFromAlertsAsync(ExampleHost.ClientApp, Memory, new ItemId("srv2"), default);
        // ItemId.All ends the client's remaining srv1 subscription too, since counts stay
        // unchanged after the second run.
        await plugin.UnsubscribeFromAlertsAsync(ExampleHost.ClientApp, Memory, ItemId.All, default);
        await plugin.UnsubscribeClientAsync(OtherApp, default);
        await plugin.RunDefaultAlertAsync(ExampleHost.ClientApp, Memory, ItemId.All, From, To, default);
        Assert.Equal((0, 1, 2), (srv1.Received.Count, srv2.Received.Count, all.Received.Count));

        // unsubscribed everywhere, so subscribing again is allowed
        await plugin.SubscribeForCustomAlertsAsync(ExampleHost.ClientApp, Memory, new ItemId("srv1"), new ThresholdParameters(0, 92), srv1, default);
        await plugin.SubscribeForAlertsAsync(OtherApp, Memory, ItemId.All, all, default);
    }

    [Fact]
    public async Task AClientWatchingTwoItemsHearsEachOfThem()
    {
        var host = new ExampleHost();
        var plugin = await StartAsync(host);
        var (srv1, srv2) = (new Observer(), new Observer());
        await plugin.SubscribeForDefaultAlertsAsync(ExampleHost.ClientApp, Memory, new ItemId("srv1"), srv1, default);
        await plugin.SubscribeForDefaultAlertsAsync(ExampleHost.ClientApp, Memory, new ItemId("srv2"), srv2, default);

        // The run is made by OtherApp, yet ClientApp's observers still hear it; both items alert
        // and both alerts are saved.
        Assert.Equal(2, (await plugin.RunDefaultAlertAsync(OtherApp, Memory, ItemId.All, From, To, default)).Count());
        Assert.Equal((1, 1, 2), (srv1.Received.Count, srv2.Received.Count, host.DataManager.Alerts.Count));
    }

    [Fact]
    public async Task SubscriptionsThatCannotBeMadeAreRefused()
    {
        var host = new ExampleHost();
        var plugin = await StartAsync(host);
        await plugin.SubscribeForDefaultAlertsAsync(ExampleHost.ClientApp, Memory, ItemId.All, new Observer(), default);

        // Same client, datatype and item as the subscription above, so it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => plugin.SubscribeForAlertsAsync(ExampleHost.ClientApp, Memory, ItemId.All, new Observer(), default));
        // Parameters of a type other than ThresholdParameters are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.SubscribeForCustomAlertsAsync(OtherApp, Memory, ItemId.All, new OtherParameters(), new Observer(), default));
        // No subscription exists for srv9.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.UnsubscribeFromAlertsAsync(ExampleHost.ClientApp, Memory, new ItemId("srv9"), default));
        // The client has no subscription for the disk datatype.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.UnsubscribeFromAlertsAsync(ExampleHost.ClientApp, ExampleHost.DiskUsageAlert.DatatypeId, ItemId.All, default));

        await plugin.SetDatatypeStateAsync(Memory, DatatypeState.AdminDisabled, UserRole.Administrator, default);
        // An administrator-disabled datatype refuses new subscriptions, even for another client
        // and item.
        await Assert.ThrowsAsync<DisabledDatatypeException>(() => plugin.SubscribeForDefaultAlertsAsync(OtherApp, Memory, new ItemId("srv1"), new Observer(), default));
    }

    [Fact]
    public async Task StreamedDataRunsTheRealTimeAlertsOfEachRequest()
    {
        var host = new ExampleHost();
        var crash = ExampleHost.ServiceCrashAlert.DatatypeId;
        // An active profile enables the service crash alert at start.
        host.DataManager.Profiles.Add(new ConfigurationProfile(Guid.NewGuid(), "Servers", ProfileState.Active, [crash]));
        var plugin = await StartAsync(host);
        Assert.True(await ExampleHost.WaitUntilAsync(async () => await plugin.GetDatatypeStateAsync(crash, default) == DatatypeState.Enabled, TimeSpan.FromSeconds(5)));
        var cpu = ExampleHost.CpuTemperatureAlert.DatatypeId;
        var observer = new Observer();
        await plugin.SubscribeForDefaultAlertsAsync(ExampleHost.ClientApp, cpu, ItemId.All, observer, default);
        var warnings = new List<string>();
        // Captures log lines so the test can check that no alert run failed.
        DtpLog.Sink = line => { lock (warnings) warnings.Add(line); };

        // data addressed to the analytics app itself, and data within every client's limits, are not saved
        host.Streaming.Publish(CpuTemperature.Id, [new ItemAndAppIds<ICollectionDatatypeItem>(new CpuTemperature { Value = 99 }, new ClientAppId("{6f1d2b4e-7c3a-4f0e-9b8d-2a5c1e7f9d30}"))]);
        // 40 is within every client's limits, so nothing is saved.
        host.Streaming.Publish(CpuTemperature.Id, [new ItemAndAppIds<ICollectionDatatypeItem>(new CpuTemperature { Value = 40 })]);
        // cpu0 at 50 stays within the limits and cpu1 at 95 does not, so only cpu1 alerts.
        host.Streaming.Publish(CpuTemperature.Id,
        [
            new ItemAndAppIds<ICollectionDatatypeItem>(new CpuTemperature { ItemId = new("cpu0"), Value = 50 }),
            new ItemAndAppIds<ICollectionDatatypeItem>(new CpuTemperature { ItemId = new("cpu1"), Value = 95 }),
        ]);

        // the default request and the observer's client each get the alert of cpu1
        Assert.True(await ExampleHost.WaitUntilAsync(() => Task.FromResult(host.DataManager.Alerts.Count == 2), TimeSpan.FromSeconds(5)));
        // Waits a little longer to confirm no further alerts arrive.
        await Task.Delay(200);
        Assert.Equal(2, host.DataManager.Alerts.Count);
        var item = Assert.Single(observer.Received);
        Assert.Equal((new ItemId("cpu1"), 95.0), (item.ItemId, ((AlertDatatypeItem)item).Value));
        // The alert the observer received has two samples stored under its alert id.
        Assert.Equal(2, host.DataManager.AlertSamples[item.AlertId].Count);
        // the profile-enabled service crash alert does not depend on CPU temperatures and is not run on them
        DtpLog.Sink = Console.Error.WriteLine;
        Assert.DoesNotContain(warnings, w => w.Contains("Failed to process alerts"));
    }

    [Fact]
    public async Task StreamedDataRunsTheRequestsOfARequestedDatatype()
    {
        var host = new ExampleHost();
        var plugin = await StartAsync(host);
        var cpu = ExampleHost.CpuTemperatureAlert.DatatypeId;
        // A consumer may move the datatype to Ready, unlike the administrator states.
        await plugin.SetDatatypeStateAsync(cpu, DatatypeState.Ready, UserRole.Consumer, default);
        await plugin.RegisterCustomAlertRequestAsync(new(ExampleHost.ClientApp, cpu, ItemId.All, new ThresholdParameters(5, 50), Timeout.InfiniteTimeSpan), default);
        Assert.Equal(DatatypeState.Requested, await plugin.GetDatatypeStateAsync(cpu, default));
        // the client also watches with the limits another client requests: its own request's limits count
        await plugin.RegisterCustomAlertRequestAsync(new(OtherApp, cpu, ItemId.All, new ThresholdParameters(0, 92), Timeout.InfiniteTimeSpan), default);
        await plugin.SubscribeForCustomAlertsAsync(ExampleHost.ClientApp, cpu, ItemId.All, new ThresholdParameters(0, 92), new Observer(), default);

        // 60 lies within the default limits and above the client's
        host.Streaming.Publish(CpuTemperature.Id, [new ItemAndAppIds<ICollectionDatatypeItem>(new CpuTemperature { Value = 60 })]);
        // Exactly one alert: ClientApp's 5–50 request trips on 60, while OtherApp's 0–92 request
        // and the observer's 0–92 subscription do not add one.
        Assert.True(await ExampleHost.WaitUntilAsync(() => Task.FromResult(host.DataManager.Alerts.Count == 1), TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// Parameters that are not ThresholdParameters, used to check that
    /// SubscribeForCustomAlertsAsync refuses them.
    /// </summary>
    private sealed record OtherParameters(double? LowValue = null, double? HighValue = null) : IAlertParameters;
}
