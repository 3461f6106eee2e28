using AlertHost;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Xunit;

// The host agent is process-wide (AgentInstance.Current), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlertManager.Tests;

public class StartTests
{
    [Fact]
    public async Task StartRestoresRequestsAppliesProfilesAndStopUnsubscribes()
    {
        var host = new ExampleHost();
        var dm = host.DataManager;
        var cpu = ExampleHost.CpuTemperatureAlert.DatatypeId;
        var disk = ExampleHost.DiskUsageAlert.DatatypeId;
        var limits = new ThresholdParameters(20, 70);
        await dm.SaveCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, cpu, new ItemId("cpu0"), limits, TimeSpan.FromHours(1)), default);
        await dm.SaveCustomAlertRequestAsync(CustomAlertRequestData.Create(ExampleHost.ClientApp, cpu, new ItemId("cpu1"), limits, CustomAlertRequestId.New(),
                                                                           DateTimeOffset.UtcNow.AddHours(-2), TimeSpan.FromHours(1)), default);
        await dm.SaveCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, disk, ItemId.All, limits, TimeSpan.Zero), default);
        dm.Profiles.Add(new ConfigurationProfile(Guid.NewGuid(), "Servers", ProfileState.Active, [ExampleHost.ServiceCrashAlert.DatatypeId, disk]));

        var plugin = host.Create();
        var notified = new TaskCompletionSource<InitializationState>();
        plugin.InitializationStateNotification += (_, e) => notified.TrySetResult(e.CurrentState);
        plugin.OnStartPlugin();

        Assert.Equal(InitializationState.Initialized, await notified.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(InitializationState.Initialized, await plugin.GetCurrentInitializationStateAsync());
        Assert.Equal("Alert Manager Plugin", plugin.GetAgentPluginInfo().PluginName);
        Assert.True(await ExampleHost.WaitUntilAsync(async () => dm.CustomAlertRequests.Count == 1
            && await plugin.GetDatatypeStateAsync(ExampleHost.ServiceCrashAlert.DatatypeId, default) == DatatypeState.Enabled
            && await plugin.GetDatatypeStateAsync(disk, default) == DatatypeState.Requested, TimeSpan.FromSeconds(10)));

        // the expired request and the one of a datatype that is not enabled are gone from the store
        Assert.Equal(new ItemId("cpu0"), Assert.Single(dm.CustomAlertRequests).ItemId);
        // each datatype's default state was stored; the profile's changes are not an administrator's, so they stay in memory
        Assert.Equal(ExampleHost.Metadata.ToDictionary(m => m.DatatypeId, m => m.DefaultState), dm.DatatypeStates);
        Assert.Equal(DatatypeState.Enabled, await plugin.GetDatatypeStateAsync(cpu, default));
        Assert.Equal(DatatypeState.Ready, await plugin.GetDatatypeStateAsync(ExampleHost.MemoryAlert.DatatypeId, default));
        // the expired request is not held either, so the client may make it again
        await plugin.SubmitCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, cpu, new ItemId("cpu1"), limits, TimeSpan.FromHours(1)), default);
        // the restored request is held again: cancelling it removes it from the store
        await plugin.CancelCustomAlertRequestAsync(ExampleHost.ClientApp, cpu, new ItemId("cpu0"), default);
        Assert.Empty(dm.CustomAlertRequests);

        Assert.Equal([CpuTemperature.Id], host.Streaming.SubscribedDatatypes);
        plugin.OnStopPlugin();
        Assert.Empty(host.Streaming.SubscribedDatatypes);
    }
}
