/*
 * Checks how the alert manager plugin sends alert events and loads alert metadata. Helpers build
 * metadata of a given alert type, register it with the host's agent through a TechHubAlerter aimed
 * at the Dashboard target, and start the plugin with services. The send tests pass AlertTriggered
 * lists to SendAlertEventAsync and inspect the single event the host's notification handler
 * records: which alerts were kept, which alerters are named as senders and how locations are
 * merged. The metadata tests serialize metadata, read it back through DeserializeMetadata and, in
 * one case, check which alert datatypes an evaluation of techbase profiles selects.
 */
using System.Reflection;
using AlertHost;
using Torritix.TechHub.Analytics.Common.Extensions;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Output;
using Torritix.TechHub.DataManager.Interfaces.DataModels;
using Torritix.TechHub.Metadata.Constants;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Serialization;
using Torritix.TechHub.Sdk.Metadata;
using Xunit;
using Plugin = Torritix.TechHub.Analytics.AlertManager.AlertManager;

namespace AlertManager.Tests;

public class DeliveryTests
{
    /// <summary>
    /// Each call makes a new DatatypeId, so two metadata of the same type stay distinct. With no
    /// rules given, it uses one subscription rule on CpuTemperature.
    /// </summary>
    private static AlertDatatypeMetadata Alert(AlertType type, params DependencyRulesBase[] rules) => new()
    {
        DatatypeId = DatatypeId.New(),
        Name = $"{type} alert",
        AlertType = type,
        DependencyRules = rules.Length > 0 ? rules : [new DependencyRule { DatatypeType = typeof(CpuTemperature), RetrievalOptions = RetrievalOptions.Subscription }],
        AlertParametersType = typeof(ThresholdParameters),
    };

    private static TechHubAlerter Register(ExampleHost host, params IAlertDatatypeMetadata[] metadata)
    {
        // Every alerter made here lists only the Dashboard target.
        var alerter = new TechHubAlerter(DatatypeId.New(), "Device alerter", [TargetConstants.Dashboard], metadata);
        host.Agent.Register(alerter);
        return alerter;
    }

    private static async Task<Plugin> StartAsync(ExampleHost host)
    {
        var plugin = host.StartWithServices();
        // The test fails if the plugin does not report Initialized within ten seconds.
        Assert.True(await ExampleHost.WaitUntilAsync(async () => await plugin.GetCurrentInitializationStateAsync() == InitializationState.Initialized, TimeSpan.FromSeconds(10)));
        return plugin;
    }

    /// <summary>
    /// An alert of the metadata's datatype and type, with an optional location and the given
    /// targets; no targets gives an empty list.
    /// </summary>
    private static AlertTriggered Triggered(IAlertDatatypeMetadata metadata, AlertLocation? location = null, params string[] targets)
        => new() { Alert = new() { AlertMetadata = new() { AlertDatatypeId = metadata.DatatypeId, AlertType = metadata.AlertType, AlertLocation = location }, Targets = targets.ToList() } };

    [Fact]
    public async Task SentAlertsReachTheClientRequestHandlerWithTheirAlerters()
    {
        var host = new ExampleHost();
        var autoGen = Alert(AlertType.AutoGen);
        var alerter = Register(host, autoGen);
        // The alert is raised before the plugin starts; the evaluation below is expected to return
        // it, and the event to name this alerter as its sender.
        alerter.Raise(autoGen.DatatypeId);
        var plugin = await StartAsync(host);

        var alerts = await plugin.EvaluateAutoGenAlertsAsync(default);
        await plugin.SendAlertEventAsync(host.Notifications.Id, alerts, default);

        var sent = Assert.Single(host.Notifications.Events);
        Assert.Equal(alerts, sent.Alerts);
        // Senders names the alerters that own the sent alerts; here there is one.
        Assert.Equal([alerter], sent.Senders);

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task OnlyAllowedAlertsAreSentEachWithTheMergedLocations()
    {
        var host = new ExampleHost();
        var autoGen = Alert(AlertType.AutoGen);
        var techBase = Alert(AlertType.TechBase);
        var support = Alert(AlertType.Support);
        var dashboardSupport = Alert(AlertType.Support);
        var custom = Alert(AlertType.Custom);
        // The first alerter owns every kept type, and the second owns only dropped ones. Senders
        // should therefore name the first alerter alone.
        var sender = Register(host, autoGen, techBase, support);
        Register(host, dashboardSupport, custom);
        var plugin = await StartAsync(host);
        var windows = new AlertLocation { IsWindowsRequest = true };
        var linux = new AlertLocation { IsLinuxRequest = true };
        var web = new AlertLocation { IsWebRequest = true };
        // Kept: an AutoGen alert with a Windows location, a TechBase alert with no location or
        // targets, and a Support alert that includes the Result target. The same AutoGen alert
        // comes again to give a duplicate location.
        AlertTriggered[] kept = [Triggered(autoGen, windows), Triggered(techBase), Triggered(support, linux, TargetConstants.Dashboard, TargetConstants.Result), Triggered(autoGen, windows)];
        // Dropped: a Support alert aimed only at Dashboard, a Custom alert, and an AlertTriggered
        // with no alert at all.
        AlertTriggered[] dropped = [Triggered(dashboardSupport, web, TargetConstants.Dashboard), Triggered(custom, linux, TargetConstants.Result), new AlertTriggered()];

        // Kept and dropped alerts are interleaved, so the result also shows that the kept ones
        // keep their relative order.
        await plugin.SendAlertEventAsync(host.Notifications.Id, [kept[0], dropped[0], kept[1], dropped[1], kept[2], dropped[2], kept[3]], default);

        var sent = Assert.Single(host.Notifications.Events);
        // AutoGen and TechBase alerts pass, Support alerts only for the Result target; other types and empty results not
        Assert.Equal(kept, sent.Alerts);
        Assert.Equal([sender], sent.Senders);
        // every kept alert has the distinct locations of the kept alerts, in first-seen order; one without gets them too
        Assert.All(sent.Alerts, a => Assert.Equal([windows, linux], a.Alert!.AlertMetadata.AlertLocation!.Value.LocationList));
        // With the merged list blanked, each alert keeps its own location; the TechBase alert,
        // which had none, now has an empty AlertLocation.
        Assert.Equal([windows, new AlertLocation(), linux, windows], sent.Alerts.Select(a => a.Alert!.AlertMetadata.AlertLocation!.Value with { LocationList = null! }));

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task DeserializedMetadataNamesTheDatatypesATechBaseProfileRetrieves()
    {
        var host = new ExampleHost();
        var plugin = await StartAsync(host);
        var serialization = new SerializationFactory();
        // A subscription dependency on CpuTemperature, filtered to one techbase; by default it is
        // a subscription that names no datatype.
        SubscriptionBasedDependency Subscription(TechBase techBase, RetrievalOptions retrieval = RetrievalOptions.Subscription, DatatypeId? datatypeId = null) => new()
        {
            DatatypeType = typeof(CpuTemperature),
            RetrievalOptions = retrieval,
            DatatypeId = datatypeId ?? DatatypeId.Empty,
            Filter = new() { AlertCollectionOptions = new() { TechBaseIds = [techBase.GetTechBaseGuid()] } },
        };
        // only subscription rules that name no datatype map their techbases
        var written = Alert(AlertType.AutoGen, Subscription(TechBase.dOS), Subscription(TechBase.dBios, RetrievalOptions.Historical),
                            Subscription(TechBase.dEC, datatypeId: DatatypeId.New()));

        // A serialization round trip through the plugin's own reader.
        var metadata = plugin.DeserializeMetadata(serialization.Serialize(written));

        // All three rules survive the round trip, including the two that map no techbase.
        Assert.Equal((written.DatatypeId, AlertType.AutoGen, 3), (metadata.DatatypeId, metadata.AlertType, metadata.DependencyRules.Count()));
        // Every profile is ChangeRequested, including dThermal, which no rule names, and dBios and
        // dEC, whose rules map nothing.
        foreach (var techBase in new[] { TechBase.dOS, TechBase.dBios, TechBase.dEC, TechBase.dThermal })
        {
            host.DataManager.Profiles.Add(new DataTypeCollectionProfile { DatatypeId = techBase.GetTechBaseGuid(), State = ProfileState.ChangeRequested });
        }

        await plugin.EvaluateTechBasesAsync(default);

        // nothing reads the list the evaluation builds, so the test looks at it directly
        var toRetrieve = (List<DatatypeId>)typeof(Plugin).GetField("_datatypesToRetrieve", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(plugin)!;
        // Only the dOS rule qualifies, and the alert's datatype appears once.
        Assert.Equal([written.DatatypeId], toRetrieve);

        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task MetadataWithSubscriptionRulesWithoutAFilterLoads()
    {
        var plugin = await StartAsync(new ExampleHost());
        var serialization = new SerializationFactory();
        var rule = new DependencyRule { DatatypeType = typeof(CpuTemperature), RetrievalOptions = RetrievalOptions.Subscription };
        // The second rule is a subscription dependency with no Filter, next to a plain rule;
        // loading must still succeed and keep the id.
        var written = Alert(AlertType.AutoGen, rule, new SubscriptionBasedDependency { DatatypeType = typeof(CpuTemperature), RetrievalOptions = RetrievalOptions.Subscription });

        Assert.Equal(written.DatatypeId, plugin.DeserializeMetadata(serialization.Serialize(written)).DatatypeId);

        plugin.OnStopPlugin();
    }
}
