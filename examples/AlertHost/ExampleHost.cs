using Torritix.Client.Framework.Agent;
using Torritix.TechHub.Analytics.Common.BaseManager;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces;
using Torritix.TechHub.Analytics.DataManager;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.Client.Framework.Common.Utilities;
using Torritix.TechHub.Platform.Common.Utilities.Services.ClientEssentials.OperatingSystemInfo;
using Torritix.TechHub.Sdk.Common.Platform;
using Torritix.TechHub.Sdk.Common.Serialization;
using Torritix.TechHub.Sdk.Common.Utilities.PluginManagement;

namespace AlertHost;

/// <summary>A CPU temperature sample, streamed as it is collected.</summary>
public class CpuTemperature : MeasurementItem
{
    public static readonly DatatypeId Id = new(Guid.Parse("{0b6a4a5e-2f51-4c8e-9d0a-6c1f3e2b7a10}"));

    public override IDatatypeMetadata Metadata { get; } = new DatatypeMetadata(Id, "CPU temperature");
}

/// <summary>A disk usage sample, in percent.</summary>
public class DiskUsage : MeasurementItem
{
    public static readonly DatatypeId Id = new(Guid.Parse("{5d3e8c21-7a64-4b0f-8e19-2c7b9f4a6d32}"));

    public override IDatatypeMetadata Metadata { get; } = new DatatypeMetadata(Id, "Disk usage");
}

/// <summary>A memory usage sample, in percent.</summary>
public class MemoryUsage : MeasurementItem
{
    public static readonly DatatypeId Id = new(Guid.Parse("{9a1c7e54-3b28-4d6f-a0e7-4f8b2d1c9e63}"));

    public override IDatatypeMetadata Metadata { get; } = new DatatypeMetadata(Id, "Memory usage");
}

/// <summary>
/// Plays the host: an agent with the stand-in data managers, analysis manager, streaming support and a threshold
/// alerter, and the alert manager plugin built on it.
/// </summary>
public sealed class ExampleHost
{
    public static readonly ClientAppId ClientApp = new("{3c9d5f7a-1e2b-4a6c-8d0f-7b5e3a1c9d24}");

    /// <summary>Alerts on streamed CPU temperatures; enabled, with a default request.</summary>
    public static readonly AlertDatatypeMetadata CpuTemperatureAlert = new()
    {
        DatatypeId = new(Guid.Parse("{c1f0e2d3-4b5a-4968-8776-a5b4c3d2e1f0}")),
        Name = "CPU temperature alert",
        AlertType = AlertType.Custom,
        DependencyRules = [new DependencyRule { DatatypeType = typeof(CpuTemperature), RetrievalOptions = RetrievalOptions.DotNetEvent }],
        DefaultState = DatatypeState.Enabled,
        DefaultAlertParameters = new ThresholdParameters(10, 80),
        AlertParametersType = typeof(ThresholdParameters),
        SubscribeDefaultAlerts = true,
    };

    /// <summary>Alerts on disk usage with the parameters each client asks for.</summary>
    public static readonly AlertDatatypeMetadata DiskUsageAlert = new()
    {
        DatatypeId = new(Guid.Parse("{d2e1f0c3-5a4b-4879-9867-b6a5c4d3e2f1}")),
        Name = "Disk usage alert",
        AlertType = AlertType.Custom,
        DependencyRules = [new DependencyRule { DatatypeType = typeof(DiskUsage), RetrievalOptions = RetrievalOptions.Historical }],
        DefaultAlertParameters = new ThresholdParameters(0, 90),
        AlertParametersType = typeof(ThresholdParameters),
        SubscribeDefaultAlerts = true,
    };

    /// <summary>Alerts on memory usage, computed on demand.</summary>
    public static readonly AlertDatatypeMetadata MemoryAlert = new()
    {
        DatatypeId = new(Guid.Parse("{e3f2a1d4-6b5c-498a-a978-c7b6d5e4f3a2}")),
        Name = "Memory alert",
        AlertType = AlertType.Computed,
        DependencyRules = [new DependencyRule { DatatypeType = typeof(MemoryUsage), RetrievalOptions = RetrievalOptions.Historical }],
        DefaultAlertParameters = new ThresholdParameters(0, 85),
        AlertParametersType = typeof(ThresholdParameters),
    };

    /// <summary>Alerts that the publisher raises itself; a profile enables it.</summary>
    public static readonly AlertDatatypeMetadata ServiceCrashAlert = new()
    {
        DatatypeId = new(Guid.Parse("{f4a3b2e5-7c6d-49ab-b089-d8c7e6f5a4b3}")),
        Name = "Service crash alert",
        AlertType = AlertType.PublisherManaged,
        DefaultAlertParameters = new ThresholdParameters(0, 0),
        AlertParametersType = typeof(ThresholdParameters),
    };

    public ExampleHost(AnalyticsDataManager? dataManager = null)
    {
        DataManager = dataManager ?? new AnalyticsDataManager();
        foreach (var plugin in new object[] { DataManager, Instrumentation, new AnalysisManagerStandIn(), Streaming, Alerter,
                                              Collections, Synthetics, new AnalysisExecutionManager(), AlertConfiguration, Configuration, Submissions, Notifications })
        {
            Agent.Register(plugin);
        }
    }

    public AgentInstance Agent { get; } = new();

    public AnalyticsDataManager DataManager { get; }

    public InstrumentationDataManager Instrumentation { get; } = new();

    public DataStreamingSupport Streaming { get; } = new();

    /// <summary>The framework's services for the instrumentation analyses.</summary>
    public CollectionManager Collections { get; } = new();

    public SyntheticManager Synthetics { get; } = new();

    /// <summary>The configuration services (alert parameters) of the alert datatypes.</summary>
    public MetadataProvider AlertConfiguration { get; } = new();

    public ConfigurationManager Configuration { get; } = new();

    /// <summary>Where the alerts of the instrumentation analyses and custom alerts are submitted.</summary>
    public AnalyticsSubmissionTarget Submissions { get; } = new();

    /// <summary>The client request handler the alert events are sent to.</summary>
    public ClientRequestHandlerStandIn Notifications { get; } = new(new ClientRequestHandlerId(Guid.Parse("{8e2b6d1f-4c7a-4f39-b05e-1d9a3c7e5f42}")));

    public ThresholdAlerter Alerter { get; } = new(CpuTemperatureAlert, DiskUsageAlert, MemoryAlert, ServiceCrashAlert);

    public static IReadOnlyList<AlertDatatypeMetadata> Metadata { get; } = [CpuTemperatureAlert, DiskUsageAlert, MemoryAlert, ServiceCrashAlert];

    /// <summary>Builds the plugin as the agent does.</summary>
    public Torritix.TechHub.Analytics.AlertManager.AlertManager Create() => new(Agent);

    /// <summary>Builds the plugin and starts it.</summary>
    public Torritix.TechHub.Analytics.AlertManager.AlertManager Start()
    {
        var plugin = Create();
        plugin.OnStartPlugin();
        return plugin;
    }

    /// <summary>
    /// Builds the plugin as a TechHub host does, with the services it hands the plugin (a device that lacks the
    /// hardware of the given datatypes), and starts it.
    /// </summary>
    public Torritix.TechHub.Analytics.AlertManager.AlertManager StartWithServices(params DatatypeId[] lackingHardware)
    {
        var plugin = new Torritix.TechHub.Analytics.AlertManager.AlertManager(new SerializationFactory(), DataManager, new PluginHandlerFactory(Agent),
            new AgentInfo("Example agent", new Version(1, 0)), new HardwarePlatform(lackingHardware),
            new OperatingSystemInfo(new OsVersion(WindowsOsType.WindowsWkstn, 10, 19045)));
        plugin.OnStartPlugin();
        return plugin;
    }

    /// <summary>Waits until the condition holds, at most <paramref name="timeout"/>; false if it never did.</summary>
    public static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (!await condition())
        {
            if (DateTime.UtcNow > end)
            {
                return false;
            }

            await Task.Delay(20);
        }

        return true;
    }
}
