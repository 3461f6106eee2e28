/*
 * Exercises the alert manager plugin against an ExampleHost. Each test builds alert metadata with
 * Alert, then registers and raises it on a TechHubAlerter through Register. It seeds the host's
 * data manager, starts the plugin and waits for it to initialize. It then calls the plugin's
 * evaluation, profile or custom-request methods and checks the returned alert ids, the alerter's
 * recorded resets and the data manager's stored state. Metadata is registered and the data manager
 * seeded before the plugin starts, and every test ends with OnStopPlugin.
 */
using AlertHost;
using Torritix.TechHub.Analytics.Common.Extensions;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.DataManager.Interfaces.ApiContracts.Contracts;
using Torritix.TechHub.DataManager.Interfaces.DataModels;
using Torritix.TechHub.Metadata.Constants;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Metadata;
using Xunit;
using Plugin = Torritix.TechHub.Analytics.AlertManager.AlertManager;

namespace AlertManager.Tests;

public class TechHubEvaluationTests
{
    /// <summary>
    /// Builds metadata with a single dependency rule that watches CpuTemperature with the given
    /// retrieval option. The id is the explicit one if given, else the tech base's guid, else a
    /// fresh id. For example, techBase: TechBase.dAgent with no id gives dAgent's guid as both the
    /// alert's id and the rule's dependent id. With no tech base, the dependent id is Empty.
    /// </summary>
    private static AlertDatatypeMetadata Alert(AlertType type, RetrievalOptions retrieval, DatatypeId? id = null, TechBase? techBase = null) => new()
    {
        DatatypeId = id ?? (techBase is { } tb ? tb.GetTechBaseGuid() : DatatypeId.New()),
        Name = $"{type} alert",
        AlertType = type,
        DependencyRules = [new DependencyRule { DatatypeType = typeof(CpuTemperature), RetrievalOptions = retrieval, DependentDatatypeId = techBase is { } t ? t.GetTechBaseGuid() : DatatypeId.Empty }],
        AlertParametersType = typeof(ThresholdParameters),
    };

    /// <summary>
    /// Wraps all metadata in one new alerter, registers it with the host agent, then raises every
    /// alert so each has an active state the evaluations can report. ActiveStateResets and Clear on
    /// the returned alerter are what the tests inspect and change later.
    /// </summary>
    private static TechHubAlerter Register(ExampleHost host, params IAlertDatatypeMetadata[] metadata)
    {
        var alerter = new TechHubAlerter(DatatypeId.New(), "Device alerter", [TargetConstants.Dashboard], metadata);
        host.Agent.Register(alerter);
        foreach (var m in metadata)
        {
            alerter.Raise(m.AlertDatatypeId);
        }

        return alerter;
    }

    /// <summary>
    /// Starts the plugin with the given datatypes marked as hardware the device lacks, then polls
    /// its initialization state for up to ten seconds. The Assert turns a timeout into a failed
    /// test instead of running evaluations against a plugin that is not ready.
    /// </summary>
    private static async Task<Plugin> StartAsync(ExampleHost host, params DatatypeId[] lackingHardware)
    {
        var plugin = host.StartWithServices(lackingHardware);
        Assert.True(await ExampleHost.WaitUntilAsync(async () => await plugin.GetCurrentInitializationStateAsync() == InitializationState.Initialized, TimeSpan.FromSeconds(10)));
        return plugin;
    }

    /// <summary>
    /// Projects triggered alerts to their alert datatype ids in the order returned, so Assert.Equal
    /// on the result checks both membership and order.
    /// </summary>
    private static DatatypeId[] Ids(IEnumerable<Torritix.TechHub.Common.PluginInterfaces.Output.AlertTriggered> alerts)
        => alerts.Select(a => a.Alert!.AlertMetadata.AlertDatatypeId).ToArray();

    [Fact]
    public async Task EvaluationsReturnTheRaisedAlertsOfEachKind()
    {
        var host = new ExampleHost();
        var autoGen = Alert(AlertType.AutoGen, RetrievalOptions.Subscription);
        // Its id is the plugin's event log alerter id, which is why auto-gen evaluation below
        // records a reset of that id on the alerter.
        var eventLog = Alert(AlertType.AutoGen, RetrievalOptions.Subscription, Plugin.EventlogAlerterDatatypeId);
        var support = Alert(AlertType.Support, RetrievalOptions.Subscription);
        var agentTechBase = Alert(AlertType.TechBase, RetrievalOptions.TechBase, techBase: TechBase.dAgent);
        var alerter = Register(host, autoGen, eventLog, support, agentTechBase);
        var plugin = await StartAsync(host);

        Assert.True(await plugin.PluginsInitializedAsync(default));
        // No tech base evaluation has run yet, so no refresh time is stored.
        Assert.Null(await plugin.GetTechBaseRefreshDatetimeAsync(default));

        var autoGenAlerts = await plugin.EvaluateAutoGenAlertsAsync(default);
        // Only the two AutoGen alerts come back; the support and tech base alerts are reported by
        // their own evaluation methods.
        Assert.Equal([autoGen.DatatypeId, eventLog.DatatypeId], Ids(autoGenAlerts));
        Assert.Equal([Plugin.EventlogAlerterDatatypeId], alerter.ActiveStateResets);
        Assert.Equal([support.DatatypeId], Ids(await plugin.EvaluateCustomAlertsAsync(default)));
        Assert.Equal([agentTechBase.DatatypeId], Ids(await plugin.EvaluateTechBasesAsync(default)));
        // the first evaluation found no refresh and stamped one
        Assert.NotNull(await plugin.GetTechBaseRefreshDatetimeAsync(default));

        // a later evaluation does not change what an earlier one returned
        alerter.Clear(autoGen.DatatypeId);
        // With autoGen cleared on the alerter, only the event log alert is returned.
        Assert.Equal([eventLog.DatatypeId], Ids(await plugin.EvaluateAutoGenAlertsAsync(default)));
        Assert.Equal(2, autoGenAlerts.Length);

        // the data manager's active alerts become state changes of the alerters
        host.DataManager.ActiveAlerts.Add(new ActiveAlert(support.DatatypeId, true));
        // Marking support active in the data manager and then updating makes the alerter record a
        // reset for support.
        await plugin.UpdateActiveAlertersAsync(default);
        Assert.Contains(support.DatatypeId, alerter.ActiveStateResets);

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task AlertsOfHardwareTheDeviceLacksNeitherRunNorChangeState()
    {
        var host = new ExampleHost();
        var autoGen = Alert(AlertType.AutoGen, RetrievalOptions.Subscription);
        var lackingAutoGen = Alert(AlertType.AutoGen, RetrievalOptions.Subscription);
        var lackingEventLog = Alert(AlertType.AutoGen, RetrievalOptions.Subscription, Plugin.EventlogAlerterDatatypeId);
        // This alert is not lacking but uses Historical retrieval, so auto-gen evaluation still
        // skips it.
        var historical = Alert(AlertType.AutoGen, RetrievalOptions.Historical);
        var lackingSupport = Alert(AlertType.Support, RetrievalOptions.Subscription);
        var lackingTechBase = Alert(AlertType.TechBase, RetrievalOptions.TechBase, techBase: TechBase.dBios);
        var alerter = Register(host, autoGen, lackingAutoGen, lackingEventLog, historical, lackingSupport, lackingTechBase);
        // Four of the six datatypes are reported lacking, leaving autoGen and historical as the
        // only ones the device has.
        var plugin = await StartAsync(host, lackingAutoGen.DatatypeId, lackingEventLog.DatatypeId, lackingSupport.DatatypeId, lackingTechBase.DatatypeId);

        // only subscription rules of allowed datatypes run; the lacking event log alerter is not restarted
        Assert.Equal([autoGen.DatatypeId], Ids(await plugin.EvaluateAutoGenAlertsAsync(default)));
        // lackingSupport and lackingTechBase are the only alerts of their kinds, so both
        // evaluations come back empty.
        Assert.Empty(await plugin.EvaluateCustomAlertsAsync(default));
        Assert.Empty(await plugin.EvaluateTechBasesAsync(default));
        // No alerter was reset at all, including the lacking event log one.
        Assert.Empty(alerter.ActiveStateResets);

        host.DataManager.ActiveAlerts.AddRange([new ActiveAlert(autoGen.DatatypeId, true), new ActiveAlert(lackingAutoGen.DatatypeId, true)]);
        await plugin.UpdateActiveAlertersAsync(default);
        // Both ids are active in the data manager, yet only autoGen produces a reset because
        // lackingAutoGen's datatype is lacking.
        Assert.Equal([autoGen.DatatypeId], alerter.ActiveStateResets);

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task ChangeRequestedProfilesMoveToAddingOrSettingAndAreStored()
    {
        var host = new ExampleHost();
        var autoGen = Alert(AlertType.AutoGen, RetrievalOptions.Subscription);
        Register(host, autoGen);
        var newCollection = new DataTypeCollectionProfile { DatatypeId = autoGen.DatatypeId, State = ProfileState.ChangeRequested };
        // This profile has the same datatype as newCollection but carries a ProfileId, which is
        // what separates Setting from Adding in the assertions below.
        var existingCollection = new DataTypeCollectionProfile { DatatypeId = autoGen.DatatypeId, ProfileId = Guid.NewGuid(), State = ProfileState.ChangeRequested };
        var activeCollection = new DataTypeCollectionProfile { DatatypeId = autoGen.DatatypeId, State = ProfileState.Active };
        var security = new DataTypeAlerterProfile { ProfileId = Guid.NewGuid(), State = ProfileState.ChangeRequested, Settings = new Dictionary<string, object> { ["AlertCategory"] = "SECURITY" } };
        // It shares security's settings dictionary but has no ProfileId, so it is expected to go
        // to Adding.
        var newSecurity = new DataTypeAlerterProfile { State = ProfileState.ChangeRequested, Settings = security.Settings };
        // The same category in lower case is left ChangeRequested and is not stored, so the
        // category match is case-sensitive as far as this test shows.
        var lowerCase = new DataTypeAlerterProfile { State = ProfileState.ChangeRequested, Settings = new Dictionary<string, object> { ["AlertCategory"] = "security" } };
        host.DataManager.Profiles.AddRange([newCollection, existingCollection, activeCollection, security, newSecurity, lowerCase]);
        var plugin = await StartAsync(host);

        // Profile processing happens as part of auto-gen evaluation; no separate call is made.
        await plugin.EvaluateAutoGenAlertsAsync(default);

        Assert.Equal(ProfileState.Adding, newCollection.State);
        Assert.Equal(ProfileState.Setting, existingCollection.State);
        Assert.Equal(ProfileState.Setting, security.State);
        Assert.Equal(ProfileState.Active, activeCollection.State);
        Assert.Equal(ProfileState.ChangeRequested, lowerCase.State);
        // StoredProfileStates pairs each profile with the state it was stored in. These checks
        // show the data manager was written to, not just that the objects were changed.
        Assert.Contains((newCollection, ProfileState.Adding), host.DataManager.StoredProfileStates);
        Assert.Contains((existingCollection, ProfileState.Setting), host.DataManager.StoredProfileStates);
        Assert.Contains((security, ProfileState.Setting), host.DataManager.StoredProfileStates);
        Assert.Contains((newSecurity, ProfileState.Adding), host.DataManager.StoredProfileStates);

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task TechBaseEvaluationPassesOverACollectionProfileOfAnOrdinaryDatatype()
    {
        var host = new ExampleHost();
        var config = Alert(AlertType.TechBase, RetrievalOptions.TechBase, techBase: TechBase.dConfig);
        Register(host, config);
        // The profile uses a fresh id that no registered alert uses, yet it still moves to Adding
        // during tech base evaluation.
        var profile = new DataTypeCollectionProfile { DatatypeId = DatatypeId.New(), State = ProfileState.ChangeRequested };
        host.DataManager.Profiles.Add(profile);
        var plugin = await StartAsync(host);

        Assert.Equal([config.DatatypeId], Ids(await plugin.EvaluateTechBasesAsync(default)));
        Assert.Equal(ProfileState.Adding, profile.State);

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task TechBasesRunWhenFixedChangedOrDueForRefresh()
    {
        var host = new ExampleHost();
        var agent = Alert(AlertType.TechBase, RetrievalOptions.TechBase, techBase: TechBase.dAgent);
        var changeList = Alert(AlertType.TechBase, RetrievalOptions.TechBase, techBase: TechBase.dChangeList);
        var config = Alert(AlertType.TechBase, RetrievalOptions.TechBase, techBase: TechBase.dConfig);
        // This is a tech base alert with Subscription retrieval, and it appears in none of the
        // tech base results below.
        var subscription = Alert(AlertType.TechBase, RetrievalOptions.Subscription, techBase: TechBase.dOS);
        // a thermal alert whose rule depends on the change list runs with the change list
        var thermalOnChange = Alert(AlertType.TechBase, RetrievalOptions.TechBase, new DatatypeId(TechBase.dThermal.GetTechBaseGuid()), TechBase.dChangeList);
        Register(host, agent, changeList, config, subscription, thermalOnChange);
        // One hour between refreshes means the second evaluation, run right after the first, falls
        // inside the interval and skips config.
        host.DataManager.TechBaseRefreshIntervalSeconds = 3600;
        var plugin = await StartAsync(host);

        // never refreshed: the refresh set is due; no change lists
        Assert.Equal([agent.DatatypeId, config.DatatypeId], Ids(await plugin.EvaluateTechBasesAsync(default)));
        // refreshed just now: only the fixed set, and the change list once one is counted
        host.DataManager.ChangeLists.Add("upstream change");
        // agent runs every time. changeList and thermalOnChange, whose rule depends on the change
        // list, run because one change list entry is now counted. config is skipped because the
        // refresh is not due.
        Assert.Equal([agent.DatatypeId, changeList.DatatypeId, thermalOnChange.DatatypeId], Ids(await plugin.EvaluateTechBasesAsync(default)));
        // a refresh interval of zero has always elapsed
        host.DataManager.ChangeLists.Clear();
        host.DataManager.TechBaseRefreshIntervalSeconds = 0;
        // With no change lists left and the interval at zero, the result matches the first
        // evaluation again.
        Assert.Equal([agent.DatatypeId, config.DatatypeId], Ids(await plugin.EvaluateTechBasesAsync(default)));

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task CancellingAllOfAClientsRequestsRemovesStoredAndHeldOnesAndReadiesTheDatatype()
    {
        var host = new ExampleHost();
        var disk = ExampleHost.DiskUsageAlert.DatatypeId;
        // The plugin is started without waiting for initialization, and the request calls below
        // are made straight away.
        var plugin = host.Start();
        var limits = new ThresholdParameters(0, 50);
        // Register and Submit are used for two item ids of the same datatype with the same limits,
        // and after both the datatype reads Requested.
        await plugin.RegisterCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, disk, new ItemId("C:"), limits, TimeSpan.Zero), default);
        await plugin.SubmitCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, disk, new ItemId("D:"), limits, TimeSpan.Zero), default);
        Assert.Equal(DatatypeState.Requested, await plugin.GetDatatypeStateAsync(disk, default));

        await plugin.CancelAllClientRequestsAsync(ExampleHost.ClientApp, default);

        // Afterwards the data manager holds no custom alert requests for any item.
        Assert.Empty(host.DataManager.CustomAlertRequests);
        // With every request of the only client gone, the datatype returns to Ready.
        Assert.Equal(DatatypeState.Ready, await plugin.GetDatatypeStateAsync(disk, default));
        // the held request is gone too: the client may submit it again
        await plugin.SubmitCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, disk, new ItemId("D:"), limits, TimeSpan.Zero), default);

        // The resubmission completing without an exception is the whole check that the held
        // request was removed.
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task InitializationLoadsTheStoredRequestsOfKnownDatatypes()
    {
        var host = new ExampleHost();
        var support = Alert(AlertType.Support, RetrievalOptions.Subscription);
        Register(host, support);
        var unknown = DatatypeId.New();
        // Both requests are saved straight to the data manager before the plugin starts: one for a
        // registered datatype and one for an id no alert uses.
        await host.DataManager.SaveCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, support.DatatypeId, ItemId.All, null, TimeSpan.Zero), default);
        await host.DataManager.SaveCustomAlertRequestAsync(new CustomAlertRequestData(ExampleHost.ClientApp, unknown, ItemId.All, null, TimeSpan.Zero), default);
        var plugin = await StartAsync(host);

        // the request of the known datatype is held, so it can be cancelled; the other one never was
        await plugin.CancelCustomAlertRequestAsync(ExampleHost.ClientApp, support.DatatypeId, ItemId.All, default);
        // The unknown datatype's request was not loaded into the plugin, so cancelling it on its
        // own fails with an AggregateException.
        await Assert.ThrowsAsync<AggregateException>(() => plugin.CancelCustomAlertRequestAsync(ExampleHost.ClientApp, unknown, ItemId.All, default));
        // cancelling all of the client's requests removes the stored one of the unknown datatype as well
        await plugin.CancelAllClientRequestsAsync(ExampleHost.ClientApp, default);
        // No stored request of either datatype is left.
        Assert.Empty(host.DataManager.CustomAlertRequests);

        plugin.OnStopPlugin();
    }
}
