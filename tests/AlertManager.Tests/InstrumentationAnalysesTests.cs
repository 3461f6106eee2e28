/*
 * Checks the plugin's analysis of incoming CPU load instrumentation. Each test starts a host with
 * a ThresholdAlerter holding two computed alerts, optionally configures limits, and registers a
 * MeanEmitter for the synthetic HealthScore. The CpuLoad alert has limits of 10 to 80, configured
 * unless turned off. The CpuLoadMean alert has default limits of 0 to 50. Samples of one UTC day,
 * wrapped with their analyses by Info, go to AnalyzeDependenciesAsync. The tests then read the
 * host's submissions, alert severities, synthetic lookups and records. The last test runs custom
 * alert and email submission through the same host.
 */
using AlertHost;
using Torritix.TechHub.Analytics.AlertManager;
using Torritix.TechHub.Analytics.Common.Emitters;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Xunit;
using Plugin = Torritix.TechHub.Analytics.AlertManager.AlertManager;
using Scope = Torritix.TechHub.Analytics.Common.BaseManager.RetrievalScope;

namespace AlertManager.Tests;

public class CpuLoad : CollectionSample
{
    public static readonly DatatypeId Id = new(Guid.Parse("{7e2a9c41-0d35-4b6e-8f12-3a4c5d6e7f80}"));

    public override IDatatypeMetadata Metadata { get; } = new DatatypeMetadata(Id, "CPU load");
}

/// <summary>
/// An analysis datatype derived from CpuLoad samples, alerted on by CpuLoadMeanAlert.
/// </summary>
public class CpuLoadMean : AnalysisItem
{
    public static readonly DatatypeId Id = new(Guid.Parse("{8f3b0d52-1e46-4c7f-9023-4b5d6e7f8091}"));

    public override IDatatypeMetadata Metadata { get; } = new DatatypeMetadata(Id, "CPU load mean");

    public override Type SourceCollection => typeof(CpuLoad);
}

/// <summary>
/// A synthetic analysis of CpuLoad whose Score the tests read after the emitter has run.
/// </summary>
public class HealthScore : AnalysisItem, ISyntheticDatatypeItem
{
    public static readonly DatatypeId Id = new(Guid.Parse("{904c1e63-2f57-4d80-a134-5c6e7f8091a2}"));

    public override IDatatypeMetadata Metadata { get; } = new DatatypeMetadata(Id, "Health score");

    public override Type SourceCollection => typeof(CpuLoad);

    public double Score { get; set; }
}

public class InstrumentationAnalysesTests
{
    /// <summary>
    /// The configured CpuLoad limits; their hash is also every sample's CollectionId.
    /// </summary>
    private static readonly AlertParameters Limits = new(10, 80);

    private static readonly AlertDatatypeMetadata CpuLoadAlert = new()
    {
        DatatypeId = new(Guid.Parse("{a15d2f74-3068-4e91-b245-6d7f8091a2b3}")),
        Name = "CPU load alert",
        AlertType = AlertType.Computed,
        DependencyRules = [new DependencyRule { DatatypeType = typeof(CpuLoad), RetrievalOptions = RetrievalOptions.Historical }],
        DefaultAlertParameters = Limits,
        AlertParametersType = typeof(AlertParameters),
    };

    /// <summary>
    /// Its lower default limit of 50 means a 95 sample breaks this alert as well as the CpuLoad
    /// one.
    /// </summary>
    private static readonly AlertDatatypeMetadata CpuLoadMeanAlert = new()
    {
        DatatypeId = new(Guid.Parse("{b26e3085-4179-4fa2-c356-7e8091a2b3c4}")),
        Name = "CPU load mean alert",
        AlertType = AlertType.Computed,
        DependencyRules = [new DependencyRule { DatatypeType = typeof(CpuLoadMean), RetrievalOptions = RetrievalOptions.Historical }],
        DefaultAlertParameters = new AlertParameters(0, 50),
        AlertParametersType = typeof(AlertParameters),
    };

    /// <summary>
    /// A fixed UTC day keeps window boundaries and the day's synthetic records independent of the
    /// local clock.
    /// </summary>
    private static readonly DateTimeOffset Day = new(2024, 5, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task AnalysesRaiseAlertsScoreSyntheticsAndSubmitTheWindow()
    {
        var (host, plugin) = await StartAsync();
        // A record already on the sample's day, stored before the analysis, so the emitter scores
        // it rather than creating one.
        var record = new HealthScore { Timestamp = Day.AddHours(8) };
        host.Synthetics.IngestNewOrUpdate(record);

        // One sample of 95 at 10:00, with a CpuLoadMean and a HealthScore analysis that Info
        // stamps with the same time.
        await plugin.AnalyzeDependenciesAsync([Info(Load("10:00", 95), new CpuLoadMean(), new HealthScore())]);

        // the collection breaks the configured limits, the analysis of it its default ones; both go out in one submission
        var submitted = Assert.Single(host.Submissions.Submitted);
        Assert.Equal([(CpuLoadAlert.DatatypeId, 95.0), (CpuLoadMeanAlert.DatatypeId, 95.0)],
                     submitted.Items.Select(i => (i.Alert.AlertId.DatatypeId!, ((AlertDatatypeItem)i.Alert).Value!.Value)));
        Assert.All(submitted.Items, i => Assert.Equal(Severity.Warning, ((IAlertItem)i.Alert).Severity));
        // the synthetic record is scored by its emitter from the health analysis of the collection
        Assert.Equal(95, record.Score);
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task OnlyDevicelessSamplesTakePartInHalfOpenFiveMinuteWindowsFromTheEarliest()
    {
        var (host, plugin) = await StartAsync();

        // 09:58 is a Computer device and takes no part, so windows start at 10:00. Two samples are
        // identical at 10:00, 10:04:59 still falls in the first window and 10:05 opens the second.
        // The 50 at 10:12 is within 10..80, and nothing falls in [10:15, 10:20).
        await plugin.AnalyzeDependenciesAsync([
            Info(Load("09:58", 99, DeviceType.Computer)), Info(Load("10:00", 95)), Info(Load("10:00", 95)), Info(Load("10:04:59", 96)), Info(Load("10:05", 97)),
            Info(Load("10:12", 50)), Info(Load("10:21", 98)),
        ]);

        // [10:00, 10:05), [10:05, 10:10) and [10:20, 10:25) raise alerts; [10:10, 10:15) raises none and the empty window is skipped;
        // the two equal samples at 10:00 are taken in once
        Assert.Equal([[95.0, 96.0], [97.0], [98.0]], host.Submissions.Submitted.Select(c => c.Items.Select(i => ((AlertDatatypeItem)i.Alert).Value!.Value).ToList()));
        // every window's range spans all deviceless samples
        Assert.All(host.Submissions.Submitted, c => Assert.Equal((Day.AddHours(10), Day.AddHours(10).AddMinutes(21).AddSeconds(1)),
                                                                 (c.AnalyticsTimestampStart, c.AnalyticsTimestampEnd)));
        plugin.OnStopPlugin();
    }

    [Theory]
    [InlineData(40, true, new[] { Severity.Resolution, Severity.Resolution })]
    [InlineData(85, true, new[] { Severity.Warning, Severity.Warning })]
    [InlineData(40, false, new[] { Severity.Warning })]
    [InlineData(2, true, new[] { Severity.Warning, Severity.Warning })]
    public async Task AnAlertIsAddedBackResolvedWhenItsLatestCollectionIsWithinItsLimits(double laterValue, bool configured, Severity[] expected)
    {
        var (host, plugin) = await StartAsync(configured: configured);

        await plugin.AnalyzeDependenciesAsync([Info(Load("10:00", 95)), Info(Load("10:02", laterValue))]);

        var submitted = Assert.Single(host.Submissions.Submitted);
        Assert.Equal(expected, submitted.Items.Select(i => ((IAlertItem)i.Alert).Severity));
        // a resolution is the alert of the 95 sample added again
        Assert.Equal(expected[0] == Severity.Resolution ? 1 : expected.Length, submitted.Items.Select(i => i.Alert).Distinct().Count());
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task AnAlertResolvedOnOnePassIsNotAddedBackOnTheNext()
    {
        var (host, plugin) = await StartAsync();

        // the collection and its analysis are two dependency keys, each with a pass of its own
        await plugin.AnalyzeDependenciesAsync([Info(Load("10:00", 95), new CpuLoadMean()), Info(Load("10:02", 40), new CpuLoadMean())]);

        var submitted = Assert.Single(host.Submissions.Submitted);
        // The 95 warning and its single resolution; the CpuLoadMean key's pass does not add the
        // resolved alert back again.
        Assert.Equal(2, submitted.Items.Count(i => i.Alert.AlertId.DatatypeId == CpuLoadAlert.DatatypeId));
        plugin.OnStopPlugin();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SyntheticRecordsAreFetchedOncePerDatatypeAndTheLatestIsScored(bool historical)
    {
        // The flag sets the host's ProcessHistoricalAnalysis.
        var (host, plugin) = await StartAsync(historical);
        // One record the day before, one at 08:00 on Day and one the next day.
        var older = new HealthScore { Timestamp = Day.AddHours(-5), Score = 1 };
        var latest = new HealthScore { Timestamp = Day.AddHours(8), Score = 2 };
        var later = new HealthScore { Timestamp = Day.AddDays(1), Score = 3 };
        foreach (var record in new[] { older, latest, later })
        {
            host.Synthetics.IngestNewOrUpdate(record);
        }

        await plugin.AnalyzeDependenciesAsync([Info(Load("10:00", 95), new HealthScore()), Info(Load("10:02", 40), new HealthScore())]);

        // Both infos carry a HealthScore, yet the lookups run once. Historical processing adds an
        // Earliest lookup between Latest and EarliestToLatest.
        Scope[] expected = historical ? [Scope.Latest, Scope.Earliest, Scope.EarliestToLatest] : [Scope.Latest, Scope.EarliestToLatest];
        Assert.Equal(expected, host.Synthetics.Lookups.Select(l => l.Scope));
        Assert.All(host.Synthetics.Lookups, l => Assert.Equal(HealthScore.Id, l.DatatypeId));
        // the latest record on the samples' day takes the mean of both windows' health analyses
        Assert.Equal((1, 67.5, 3), (older.Score, latest.Score, later.Score));
        // No new record is created when one exists on the day.
        Assert.Equal(3, host.Synthetics.Records.Count);
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task ASyntheticDatatypeWithNoRecordYetGetsANewOne()
    {
        var (host, plugin) = await StartAsync();

        // 10:00 and 10:05 fall in different five-minute windows, so there are two submissions.
        await plugin.AnalyzeDependenciesAsync([Info(Load("10:00", 90), new HealthScore()), Info(Load("10:05", 95), new HealthScore())]);

        Assert.Equal(2, host.Submissions.Submitted.Count);
        // Exactly one record is created, and it ends with a score of 95.
        Assert.Equal(95, Assert.Single(host.Synthetics.Records).Score);
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task ItemsSampledAtTheSameInstantAreAnalysedApart()
    {
        var (host, plugin) = await StartAsync();
        var other = Load("10:00", 90);
        // Same instant, different item: cpu1 instead of cpu0.
        other.ItemId = new ItemId("cpu1");

        await plugin.AnalyzeDependenciesAsync([Info(Load("10:00", 20)), Info(other)]);

        var alert = (AlertDatatypeItem)Assert.Single(Assert.Single(host.Submissions.Submitted).Items).Alert;
        // Only cpu1's 90 breaks 10..80; cpu0's 20 is within the limits and raises nothing.
        Assert.Equal((other.ItemId, 90.0), (alert.ItemId, alert.Value!.Value));
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task CustomAlertsAreSubmittedPerClientAndEmailSucceeds()
    {
        var (host, plugin) = await StartAsync();
        var otherClient = new ClientAppId(Guid.NewGuid());
        // Two stored disk samples, 95 and 50, that the custom requests run over.
        host.Instrumentation.AddSamples(DiskUsage.Id, [new DiskUsage { Value = 95, Timestamp = Day }, new DiskUsage { Value = 50, Timestamp = Day }]);

        // Two requests come from ExampleHost.ClientApp (limits 90 and 40) and one from the other
        // client (limit 99).
        var status = await plugin.SubmitCustomAlerts([Request(ExampleHost.ClientApp, 0, 90), Request(otherClient, 0, 99), Request(ExampleHost.ClientApp, 0, 40)]);

        Assert.Equal(StatusType.Success, status.StatusType);
        // One submission per client, in the order each client first appears.
        Assert.Equal([ExampleHost.ClientApp, otherClient], host.Submissions.Submitted.Select(c => c.ClientAppId));
        // each client's parameters in request order, each run over the stored samples
        Assert.Equal([(90.0, 95.0), (40.0, 95.0), (40.0, 50.0)],
                     host.Submissions.Submitted[0].Items.Select(i => (i.Parameters!.HighValue!.Value, ((AlertDatatypeItem)i.Alert).Value!.Value)));
        // Nothing breaks 99, yet the other client still gets an empty submission.
        Assert.Empty(host.Submissions.Submitted[1].Items);
        Assert.All(host.Submissions.Submitted[0].Items, i => Assert.Equal(ExampleHost.DiskUsageAlert.DatatypeId, i.Alert.AlertId.DatatypeId));

        // An empty request list gives NoItem, and the count below shows nothing was submitted.
        Assert.Equal(StatusType.NoItem, (await plugin.SubmitCustomAlerts([])).StatusType);
        Assert.Equal(2, host.Submissions.Submitted.Count);
        Assert.Equal(StatusType.Success, (await plugin.SubmitCustomEmail([Request(otherClient, 0, 1)])).StatusType);
        plugin.OnStopPlugin();
    }

    private static async Task<(ExampleHost Host, Plugin Plugin)> StartAsync(bool historical = false, bool configured = true)
    {
        var host = new ExampleHost();
        // Both computed alerts come from one alerter; the emitter fills HealthScore records.
        host.Agent.Register(new ThresholdAlerter(CpuLoadAlert, CpuLoadMeanAlert));
        host.Agent.Register(new MeanEmitter(HealthScore.Id, typeof(HealthScore)));
        if (configured)
        {
            // Only CpuLoadAlert gets configured limits; CpuLoadMeanAlert always falls back to its
            // defaults.
            host.AlertConfiguration.Register(CpuLoadAlert.DatatypeId, new AlertConfigurationServices(Limits));
        }

        // The plugin is set to accept CpuLoad contributions.
        host.Configuration.Contribution.DatatypeAccepted = CpuLoad.Id;
        host.Configuration.ProcessHistoricalAnalysis = historical;
        var plugin = host.Start();
        Assert.True(await ExampleHost.WaitUntilAsync(async () => await plugin.GetCurrentInitializationStateAsync() == InitializationState.Initialized,
                                                     TimeSpan.FromSeconds(10)));
        return (host, plugin);
    }

    /// <summary>A CPU load sample of the day, collected under the configured limits.</summary>
    private static CpuLoad Load(string time, double value, DeviceType device = DeviceType.Unknown)
    {
        // TimeSpan.Parse reads "10:04:59" as 10 h 4 min 59 s after midnight of Day.
        var timestamp = Day + TimeSpan.Parse(time);
        return new CpuLoad
        {
            Timestamp = timestamp, Value = value, DeviceType = device, CollectionId = Limits.GetHashAsUkConfigId(), ItemId = new ItemId("cpu0"),
            AnalyticsTimestampStart = timestamp, AnalyticsTimestampEnd = timestamp.AddSeconds(1),
        };
    }

    /// <summary>The sample's dependency info: the sample and the analyses it feeds, all of the latest records.</summary>
    private static Plugin.DependencyInfo Info(CpuLoad sample, params AnalysisItem[] analyses)
        => new(sample, new[] { (IInstrumentationItem)sample }.Concat(analyses.Select(a => { a.Timestamp = sample.Timestamp; return a; }))
                                                            .Select(i => new Plugin.DependencySample(1, i, RetrievalOptions.Latest)));

    /// <summary>
    /// A custom request on the disk usage alert for all items, with the given limits and a zero
    /// TimeSpan.
    /// </summary>
    private static CustomAlertRequest Request(ClientAppId clientAppId, double low, double high)
        => new(new CustomAlertRequestData(clientAppId, ExampleHost.DiskUsageAlert.DatatypeId, ItemId.All, new ThresholdParameters(low, high), TimeSpan.Zero),
               new DtpLog("test"));
}
