// Stand-in for the host framework's TechHub contracts (not the real framework): triggered alerts and where they
// go, techbases, dependency suppliers, profiles, the device filter, serialization, the plugin manager and the
// device's hardware, operating system and agent information.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.PluginInterfaces.Output;
using Torritix.TechHub.Metadata.Constants;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Platform;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.TechHub.Common.PluginInterfaces.Output
{
    public enum AgentType
    {
        None,
        FullUi,
    }

    public enum ClientType
    {
        None,
        Shell,
    }

    public enum OperatingSystemType
    {
        None,
        Windows,
        Linux,
    }

    /// <summary>Where an alert is to be shown, and the other locations it is shown at.</summary>
    public readonly record struct AlertLocation
    {
        public bool IsWindowsRequest { get; init; }

        public bool IsLinuxRequest { get; init; }

        public bool IsWebRequest { get; init; }

        public AgentType Agent { get; init; }

        public ClientType Client { get; init; }

        public OperatingSystemType OperatingSystem { get; init; }

        public IReadOnlyList<AlertLocation> LocationList { get; init; }

        public AlertLocation With(IReadOnlyList<AlertLocation> locationList) => this with { LocationList = locationList };

        public static AlertLocation CreateFromLocationList(IReadOnlyList<AlertLocation> locationList) => new() { LocationList = locationList };
    }

    /// <summary>What a triggered alert is about.</summary>
    public class AlertMetadata
    {
        public required DatatypeId AlertDatatypeId { get; init; }

        public AlertType AlertType { get; init; }

        public AlertLocation? AlertLocation { get; set; }
    }

    /// <summary>The notification scope of a REST client request.</summary>
    public record RESTNotificationScope(CustomAlertRequestData CR);

    public record Alert
    {
        public required AlertMetadata AlertMetadata { get; init; }

        /// <summary>Where the alert may be sent (<see cref="TargetConstants"/>).</summary>
        public List<string> Targets { get; init; } = [];

        /// <summary>Kept when the alert state settles.</summary>
        public bool PreventSynchronousState { get; init; }

        public RESTNotificationScope? AlertScope { get; init; }
    }

    /// <summary>An alert an alerter raised.</summary>
    public class AlertTriggered
    {
        public Alert? Alert { get; set; }
    }

    /// <summary>An event a client was notified of.</summary>
    public record TriggeredEvent(DatatypeId DatatypeId);

    /// <summary>The state shown for the plugin.</summary>
    public class ActiveState
    {
        private ActiveState(bool hidden) => IsHidden = hidden;

        public bool IsHidden { get; }

        public static ActiveState CreateHidden() => new(true);
    }

    public enum AlertState
    {
        NoAlert,
        AlertsPresent,
    }

    /// <summary>An item that tells whether alerts exist.</summary>
    public interface IAlertExists : IDatatypeItem
    {
        AlertState AlertState { get; }
    }

    /// <summary>The analysis results collected for a connection and the client request handlers it knows.</summary>
    public class ConnectivityState
    {
        private readonly Dictionary<DatatypeId, ISampleData> _analysisResults = new();

        public IReadOnlyDictionary<ClientRequestHandlerId, IClientRequestHandler> RegisteredClientRequestHandlers { get; private set; } =
            new Dictionary<ClientRequestHandlerId, IClientRequestHandler>();

        public void AddAnalysisResult(DatatypeId datatypeId, ISampleData data) => _analysisResults[datatypeId] = data;

        public Tuple<DatatypeId, ISampleData>? GetAnalysisResult(DatatypeId datatypeId)
            => _analysisResults.TryGetValue(datatypeId, out var data) ? Tuple.Create(datatypeId, data) : null;

        public void UpdateRegisteredClientRequestHandlers(IReadOnlyDictionary<ClientRequestHandlerId, IClientRequestHandler> handlers)
            => RegisteredClientRequestHandlers = handlers;
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler
{
    public record ClientRequestHandlerId(Guid Value) : GuidIdentifier<ClientRequestHandlerId>(Value)
    {
        public override string ToString() => base.ToString();
    }

    /// <summary>A plugin that passes events on to the clients registered with it.</summary>
    public interface IClientRequestHandler
    {
        ClientRequestHandlerId Id { get; }

        /// <summary>Passes the alerts, raised by the <paramref name="senders"/>, on to the registered clients.</summary>
        Task SendEventAsync(IEnumerable<AlertTriggered> alerts, IEnumerable<IAlerter> senders, Version? version, CancellationToken ct);
    }
}

namespace Torritix.TechHub.Metadata.Constants
{
    public static class TargetConstants
    {
        public const string Dashboard = "Dashboard";
        public const string Result = "Result";
    }

    /// <summary>The areas of the device whose data the TechHub collects.</summary>
    public enum TechBase
    {
        [Description("Agent")] dAgent = 1,
        [Description("BIOS")] dBios,
        [Description("Embedded controller")] dEC,
        [Description("Lifecycle controller")] dLifeCycleController,
        [Description("Operating system")] dOS,
        [Description("Thermal")] dThermal,
        [Description("Change list")] dChangeList,
        [Description("Configuration")] dConfig,
        [Description("Hardware")] dHardware,
        [Description("Security")] dSecurity,
    }
}

namespace Torritix.TechHub.Analytics.Common.Extensions
{
    public static class TechBaseExtensions
    {
        /// <summary>The techbase's id: a fixed Guid whose last block is the techbase's number.</summary>
        public static Guid GetTechBaseGuid(this TechBase techBase) => new($"5e7ab0c1-7ec4-4b00-9a5e-{(int)techBase:D12}");

        /// <summary>The techbases of the ids; ids of no techbase are left out.</summary>
        public static IEnumerable<TechBase> ToTechBases(this IEnumerable<Guid> ids)
            => ids.SelectMany(id => Enum.GetValues<TechBase>().Where(tb => tb.GetTechBaseGuid() == id)).Distinct();
    }
}

namespace Torritix.TechHub.Sdk.Common.TypeExtensions
{
    public static class TypeExtensions
    {
        /// <summary>The value's [Description], or its name.</summary>
        public static string GetDescription(this Enum value)
            => value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description
               ?? value.ToString();

        extension(Guid id)
        {
            public bool IsEmpty => id == Guid.Empty;
        }
    }
}

namespace Torritix.TechHub.Analytics.AnalysisManager.Interfaces.ApiContracts
{
    /// <summary>The analysis side of a datatype: the dependencies it is computed from.</summary>
    public class AnalysisMetadata(IEnumerable<DependencyRulesBase> dependencyRules)
    {
        public IEnumerable<DependencyRulesBase> DependencyRules { get; } = dependencyRules;
    }
}

namespace Torritix.TechHub.DataManager.Interfaces.ApiContracts
{
    public class AnalysisResultRequest
    {
        public required DatatypeId DatatypeId { get; init; }

        /// <summary>Empty for every item.</summary>
        public Guid AnalysisItemId { get; init; }

        public DateTimeOffset FromTime { get; init; }

        public DateTimeOffset ToTime { get; init; }
    }

    public class AnalysisItem(IDatatypeItem data)
    {
        public IDatatypeItem Data { get; } = data;
    }

    /// <summary>A stored analysis result.</summary>
    public class AnalysisResult(DatatypeId datatypeId, Guid analysisItemId, DateTimeOffset time, IDatatypeItem data)
    {
        public DatatypeId DatatypeId { get; } = datatypeId;

        public Guid AnalysisItemId { get; } = analysisItemId;

        public DateTimeOffset Time { get; } = time;

        public AnalysisItem AnalysisItem { get; } = new(data);
    }
}

namespace Torritix.TechHub.DataManager.Interfaces.ApiContracts.Contracts
{
    /// <summary>Whether an alert datatype is to be active, as the data manager records it.</summary>
    public record ActiveAlert(DatatypeId AlertDatatypeId, bool IsActive);
}

namespace Torritix.TechHub.DataManager.Interfaces.DataModels
{
    using Torritix.TechHub.Sdk.Common.TypeExtensions;

    /// <summary>A profile that configures an alerter for a datatype; its settings name the alert category.</summary>
    public interface IDataTypeAlerterProfile : IConfigurationProfile
    {
        new ProfileState State { get; set; }

        DatatypeId DatatypeId { get; }

        string Name { get; }

        object? Settings { get; }

        string? AlertCategory { get; }
    }

    public class DataTypeAlerterProfile : IDataTypeAlerterProfile
    {
        public Guid ProfileId { get; set; }

        public string ProfileName { get; set; } = "";

        public ProfileState State { get; set; }

        public DatatypeId DatatypeId { get; set; } = DatatypeId.Empty;

        public string Name { get; set; } = "";

        public object? Settings { get; set; }

        public string? AlertCategory { get; set; }

        public IEnumerable<DatatypeId> DatatypeIds => [DatatypeId];
    }

    /// <summary>A profile that asks for the collection of a datatype.</summary>
    public interface IDataTypeCollectionProfile : IConfigurationProfile
    {
        new ProfileState State { get; set; }

        DatatypeId DatatypeId { get; }

        string Name { get; }
    }

    public class DataTypeCollectionProfile : IDataTypeCollectionProfile
    {
        public Guid ProfileId { get; set; }

        public string ProfileName { get; set; } = "";

        public ProfileState State { get; set; }

        public required DatatypeId DatatypeId { get; set; }

        public string Name { get; set; } = "";

        public IEnumerable<DatatypeId> DatatypeIds => [DatatypeId];
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    public class AlertCollectionOptions
    {
        public List<Guid>? TechBaseIds { get; set; }
    }

    public class SubscriptionFilter
    {
        public AlertCollectionOptions? AlertCollectionOptions { get; set; }
    }

    /// <summary>A dependency on events the alerter subscribes to, filtered by techbase.</summary>
    public class SubscriptionBasedDependency : DependencyRulesBase
    {
        public SubscriptionFilter Filter { get; set => field = value ?? new(); } = new();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.PluginInterfaces
{
    /// <summary>The request a supplier answers.</summary>
    public readonly record struct SupplierRequestId(Guid Id, Guid? ItemId);

    /// <summary>A plugin that supplies the data of a dependency, with what it supplied.</summary>
    public class DependencySupplier
    {
        public required IAlerter Supplier { get; init; }

        /// <summary>The analysis datatype supplied, or null for collected data.</summary>
        public DatatypeId? Datatype { get; init; }

        /// <summary>The collected items, by datatype and item.</summary>
        public Dictionary<DatatypeId, Dictionary<ItemId, List<ICollectionDatatypeItem>>> Collections { get; init; } = new();

        public SupplierRequestId? RequestId { get; init; }

        public DateTimeOffset? FromTime { get; init; }

        public DateTimeOffset? ToTime { get; init; }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.PluginManagement
{
    using System.Runtime.CompilerServices;
    using Torritix.TechHub.Analytics.AnalysisManager.Interfaces.ApiContracts;

    /// <summary>Selects the plugins that own a datatype.</summary>
    public record PluginFilter(DatatypeId DatatypeId);

    /// <summary>A datatype's metadata with the plugin that describes it.</summary>
    public record DatatypeMetadataWithSource<TMetadata, TPlugin>(TMetadata Metadata, TPlugin Source);

    public interface IPluginManager<TPlugin, TMetadata>
        where TPlugin : class, IAlerter
        where TMetadata : class, IAlertDatatypeMetadata
    {
        IEnumerable<TPlugin> GetPlugins();

        IEnumerable<DatatypeMetadataWithSource<TMetadata, TPlugin>> GetMetadataWithSource();

        TMetadata? GetDatatypeMetadata(DatatypeId datatypeId);

        Task<TMetadata?> GetDatatypeMetadataAsync(DatatypeId datatypeId);

        IAsyncEnumerable<TPlugin> GetPluginsAsync(IEnumerable<PluginFilter> filters, CancellationToken ct);

        Task<AnalysisMetadata?> GetDatatypeAnalysisMetadataAsync(DatatypeId datatypeId, CancellationToken ct);

        IReadOnlyDictionary<ClientRequestHandlerId, IClientRequestHandler> GetRegisteredClientRequestHandlers();
    }

    /// <summary>Finds the plugins registered with the agent and their metadata, as they are at each call.</summary>
    public class PluginManager<TPlugin, TMetadata>(IAgent agent) : IPluginManager<TPlugin, TMetadata>
        where TPlugin : class, IAlerter
        where TMetadata : class, IAlertDatatypeMetadata
    {
        public IEnumerable<TPlugin> GetPlugins() => agent.GetPlugins<TPlugin>();

        public IEnumerable<DatatypeMetadataWithSource<TMetadata, TPlugin>> GetMetadataWithSource()
            => GetPlugins().SelectMany(p => p.GetDatatypeMetadata().OfType<TMetadata>().Select(m => new DatatypeMetadataWithSource<TMetadata, TPlugin>(m, p))).ToList();

        public TMetadata? GetDatatypeMetadata(DatatypeId datatypeId) => GetMetadataWithSource().FirstOrDefault(m => m.Metadata.DatatypeId == datatypeId)?.Metadata;

        public Task<TMetadata?> GetDatatypeMetadataAsync(DatatypeId datatypeId) => Task.FromResult(GetDatatypeMetadata(datatypeId));

        public async IAsyncEnumerable<TPlugin> GetPluginsAsync(IEnumerable<PluginFilter> filters, [EnumeratorCancellation] CancellationToken ct)
        {
            var ids = filters.Select(f => f.DatatypeId).ToHashSet();
            foreach (var plugin in GetPlugins().Where(p => p.GetDatatypeMetadata().Any(m => ids.Contains(m.DatatypeId) || ids.Contains(m.AlertDatatypeId))))
            {
                ct.ThrowIfCancellationRequested();
                yield return plugin;
            }

            await Task.CompletedTask;
        }

        public Task<AnalysisMetadata?> GetDatatypeAnalysisMetadataAsync(DatatypeId datatypeId, CancellationToken ct)
            => Task.FromResult(GetDatatypeMetadata(datatypeId) is { } metadata ? new AnalysisMetadata(metadata.DependencyRules) : null);

        public IReadOnlyDictionary<ClientRequestHandlerId, IClientRequestHandler> GetRegisteredClientRequestHandlers()
            => agent.GetPlugins<IClientRequestHandler>().ToDictionary(h => h.Id);
    }

    /// <summary>Makes the plugin managers of a host.</summary>
    public interface IPluginHandlerFactory
    {
        IPluginManager<TPlugin, TMetadata> CreatePluginManager<TPlugin, TMetadata>()
            where TPlugin : class, IAlerter
            where TMetadata : class, IAlertDatatypeMetadata;
    }

    public class PluginHandlerFactory(IAgent agent) : IPluginHandlerFactory
    {
        public IPluginManager<TPlugin, TMetadata> CreatePluginManager<TPlugin, TMetadata>()
            where TPlugin : class, IAlerter
            where TMetadata : class, IAlertDatatypeMetadata
            => new PluginManager<TPlugin, TMetadata>(agent);
    }
}

namespace Torritix.TechHub.Sdk.Common.Serialization
{
    /// <summary>The JSON format.</summary>
    public sealed class JsonSerializationFormat;

    public interface ISerializationFactory<TFormat>
    {
        string Serialize(object value);

        object? Deserialize(string text, Type type);

        bool TryDeserialize<T>(string text, out T? value, out Exception? error);
    }

    /// <summary>
    /// Serializes to JSON, keeping each object's type name so rules read back as what they were; a member read back
    /// replaces its default value (an id defaulting to Empty) instead of filling it in.
    /// </summary>
    public class SerializationFactory : ISerializationFactory<JsonSerializationFormat>
    {
        private static readonly JsonSerializerSettings Settings = new() { TypeNameHandling = TypeNameHandling.Auto, ObjectCreationHandling = ObjectCreationHandling.Replace };

        public string Serialize(object value) => JsonConvert.SerializeObject(value, typeof(object), Settings);

        public object? Deserialize(string text, Type type) => JsonConvert.DeserializeObject(text, type, Settings);

        public bool TryDeserialize<T>(string text, out T? value, out Exception? error)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(text, Settings);
                error = null;
                return value is not null;
            }
            catch (JsonException e)
            {
                value = default;
                error = e;
                return false;
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Platform
{
    /// <summary>The device's hardware: which alert datatypes it has the hardware for.</summary>
    public interface IHardwarePlatform
    {
        bool Supports(DatatypeId datatypeId);
    }

    /// <summary>A device that has the hardware of every datatype but those it is said to lack.</summary>
    public class HardwarePlatform(params DatatypeId[] lacking) : IHardwarePlatform
    {
        public bool Supports(DatatypeId datatypeId) => !lacking.Contains(datatypeId);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.Filter
{
    using Torritix.TechHub.Sdk.Common.Utilities.PluginManagement;

    /// <summary>Tells whether a datatype's alerts may run on this device.</summary>
    public interface IDeviceFilter
    {
        bool IsAllowed(object manager, DatatypeId datatypeId);

        bool IsAllowed(object manager, IDatatypeMetadata? metadata) => metadata is not null && IsAllowed(manager, metadata.DatatypeId);

        bool IsAllowed<TMetadata, TPlugin>(object manager, DatatypeMetadataWithSource<TMetadata, TPlugin> metadata) where TMetadata : IDatatypeMetadata
            => IsAllowed(manager, metadata.Metadata);
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.Filter.Implementations
{
    using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.Filter;

    /// <summary>Allows the datatypes the hardware supports; with no hardware known, every datatype.</summary>
    public class HardwareDeviceFilter(IHardwarePlatform? hardwarePlatform) : IDeviceFilter
    {
        public bool IsAllowed(object manager, DatatypeId datatypeId) => hardwarePlatform?.Supports(datatypeId) ?? true;
    }
}

namespace Torritix.TechHub.Platform.Common.Utilities.Services.ClientEssentials.OperatingSystemInfo
{
    public enum WindowsOsType
    {
        None,
        WindowsWkstn,
        WindowsServer,
    }

    public record OsVersion(WindowsOsType OsType, int OSMajorVersion, int OsBuildNum);

    public interface IOperatingSystemInfo
    {
        OsVersion GetOSVersion();
    }

    /// <summary>The device's operating system, as the host was told it.</summary>
    public class OperatingSystemInfo(OsVersion version) : IOperatingSystemInfo
    {
        public OsVersion GetOSVersion() => version;
    }
}

namespace Torritix.Client.Framework.Common.Utilities
{
    /// <summary>What the agent tells of itself.</summary>
    public interface IAgentInfo
    {
        string Name { get; }

        Version Version { get; }
    }

    public record AgentInfo(string Name, Version Version) : IAgentInfo;
}

namespace Torritix.TechHub.Platform.Common.Utilities
{
    /// <summary>Tells whether an interval has passed since the last refresh time it is given.</summary>
    public class DateTimeNotificationService(Func<CancellationToken, Task<DateTime?>> lastRefresh)
    {
        /// <summary>True when there was no refresh yet or the last one is at least <paramref name="refreshInterval"/> seconds old.</summary>
        public async Task<bool> HasElapsedAsync(long refreshInterval, CancellationToken ct)
            => await lastRefresh(ct) is not { } last || DateTime.Now - last >= TimeSpan.FromSeconds(refreshInterval);
    }
}

namespace Torritix.TechHub.Analytics.Common.Exceptions
{
    public class AlertsException(string message) : Torritix.TechHub.Sdk.Exceptions.DtpException(message);
}
