// Stand-in for the host framework's datatype metadata (not the real framework): the members the plugin reads.
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>How a dependency's data reaches its consumer.</summary>
    [Flags]
    public enum RetrievalOptions
    {
        None = 0,
        Historical = 1,
        DotNetEvent = 2,
        /// <summary>Events the alerter subscribes to.</summary>
        Subscription = 4,
        /// <summary>The data of a techbase, when it changed upstream.</summary>
        TechBase = 8,
        // The scopes of instrumentation analyses (RetrievalScope takes the same values).
        Latest = 0x100,
        Earliest = 0x200,
        EarliestToLatest = 0x400,
        All = 0x800,
    }

    public interface IDatatypeMetadata
    {
        DatatypeId DatatypeId { get; }

        string Name { get; }

        Version Version => new(1, 0);

        /// <summary>The datatypes this one is computed from.</summary>
        IEnumerable<DependencyRulesBase> DependencyRules => [];
    }

    /// <summary>Implemented by datatype item classes, so that a rule's type names its datatype.</summary>
    public interface IMetadataProvider<out T> where T : IDatatypeMetadata
    {
        T Metadata { get; }
    }

    /// <summary>A dependency on the datatype whose item class is <see cref="DatatypeType"/>.</summary>
    public abstract class DependencyRulesBase
    {
        public required Type DatatypeType { get; init; }

        public RetrievalOptions RetrievalOptions { get; init; }

        /// <summary>The datatype depended on by id; <see cref="DatatypeId.Empty"/> when the rule names none.</summary>
        public DatatypeId DatatypeId { get; init; } = DatatypeId.Empty;

        /// <summary>The techbase (or other datatype) the rule's alerts depend on; <see cref="DatatypeId.Empty"/> for none.</summary>
        public DatatypeId DependentDatatypeId { get; init; } = DatatypeId.Empty;
    }

    public class DependencyRule : DependencyRulesBase;

    public record DatatypeMetadata(DatatypeId DatatypeId, string Name) : IDatatypeMetadata;
}

namespace Torritix.TechHub.Metadata.Interfaces
{
    public enum AlertType
    {
        /// <summary>Clients may request alerts with their own parameters.</summary>
        Custom = 1,
        Computed,
        /// <summary>The publisher raises the alerts itself; a profile only enables the datatype.</summary>
        PublisherManaged,
        /// <summary>Set on alert items that a run produced.</summary>
        Production,
        /// <summary>TechHub alerts the device raises by itself.</summary>
        AutoGen,
        /// <summary>TechHub alerts for support.</summary>
        Support,
        /// <summary>TechHub alerts on a techbase's data.</summary>
        TechBase,
    }

    public interface IAlertDatatypeMetadata : IDatatypeMetadata
    {
        AlertType AlertType { get; }

        DatatypeState DefaultState { get; }

        IAlertParameters? DefaultAlertParameters { get; }

        Type AlertParametersType { get; }

        bool SubscribeDefaultAlerts { get; }

        Guid PluginId { get; }

        string PluginVersion { get; }

        /// <summary>The datatype whose alerts this metadata raises.</summary>
        DatatypeId AlertDatatypeId => DatatypeId;
    }

    public class AlertDatatypeMetadata : IAlertDatatypeMetadata
    {
        public required DatatypeId DatatypeId { get; init; }

        public required string Name { get; init; }

        public Version Version { get; init; } = new(1, 0);

        public IEnumerable<DependencyRulesBase> DependencyRules { get; init; } = [];

        public AlertType AlertType { get; init; }

        public DatatypeState DefaultState { get; init; } = DatatypeState.Ready;

        public IAlertParameters? DefaultAlertParameters { get; init; }

        public required Type AlertParametersType { get; init; }

        public bool SubscribeDefaultAlerts { get; set; }

        public Guid PluginId { get; init; }

        public string PluginVersion { get; init; } = "1.0";
    }
}
