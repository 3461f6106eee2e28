// Stand-in for the host framework's instrumentation items (not the real framework): the samples, collections,
// analyses and synthetic records that the instrumentation analyses work on, and the limits alerts are checked against.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    /// <summary>The kind of device a sample came from; <see cref="Unknown"/> is a sample with no device.</summary>
    public enum DeviceType
    {
        Unknown,
        Computer,
    }

    /// <summary>An instrumentation item as the analyses see it: its datatype, its UTC time, its device and its value.</summary>
    public interface IInstrumentationItem : IDatatypeItem
    {
        DatatypeId DatatypeId { get; }

        new DateTime Timestamp { get; }

        DeviceType DeviceType { get; }

        /// <summary>How many items of the datatype the sample stands for.</summary>
        int DatatypeCount { get; }

        DateTimeOffset AnalyticsTimestampStart { get; }

        DateTimeOffset AnalyticsTimestampEnd { get; }

        double Value { get; }
    }

    /// <summary>A synthetic record: an item whose score is worked out from analyses.</summary>
    public interface ISyntheticDatatypeItem : IInstrumentationItem
    {
        double Score { get; set; }
    }

    public static class SyntheticDatatypeItemExtensions
    {
        /// <summary>Sets the score of a synthetic record; other items take no score.</summary>
        public static void UpdateScore(this IDatatypeItem item, double score) => ((ISyntheticDatatypeItem)item).Score = score;
    }

    /// <summary>An instrumentation item; subclasses name their datatype through <see cref="Metadata"/>.</summary>
    public abstract class InstrumentationItem : DatatypeItem, IInstrumentationItem, IMetadataProvider<IDatatypeMetadata>
    {
        public abstract IDatatypeMetadata Metadata { get; }

        public DatatypeId DatatypeId => Metadata.DatatypeId;

        DateTime IInstrumentationItem.Timestamp => Timestamp.UtcDateTime;

        public DeviceType DeviceType { get; init; }

        public int DatatypeCount { get; init; } = 1;

        public DateTimeOffset AnalyticsTimestampStart { get; init; }

        public DateTimeOffset AnalyticsTimestampEnd { get; init; }

        public double Value { get; set; }
    }

    /// <summary>A collected sample.</summary>
    public abstract class CollectionSample : InstrumentationItem, ICollectionDatatypeItem
    {
        public CollectionId CollectionId { get; init; } = CollectionId.New();

        public TimeSpan? Interval { get; init; }
    }

    /// <summary>A collection the collection manager made of the samples it took in: the newest sample's value and the range of all.</summary>
    public class CollectionRecord(IDatatypeMetadata metadata) : CollectionSample
    {
        public override IDatatypeMetadata Metadata { get; } = metadata;

        public double LowValue { get; init; }

        public double HighValue { get; init; }
    }

    /// <summary>An analysis result; the analysis execution manager fills it from its input.</summary>
    public abstract class AnalysisItem : InstrumentationItem, IAnalysisDatatypeItem
    {
        public AnalysisId AnalysisId { get; set; } = AnalysisId.New();

        public DateTimeOffset FromTime { get; set; }

        public abstract Type SourceCollection { get; }
    }

    /// <summary>The span of a synthetic datatype's records from the earliest to the latest, scored with their mean.</summary>
    public class SyntheticSpan(IDatatypeMetadata metadata) : InstrumentationItem, ISyntheticDatatypeItem
    {
        public override IDatatypeMetadata Metadata { get; } = metadata;

        public double Score { get; set; }
    }

    /// <summary>A summary of a collection or of one sample in it, as the collection manager reports it.</summary>
    public record CollectionSummary(CollectionId CollectionId, DateTime Timestamp, double LowValue, double HighValue);

    public partial record CollectionInfo
    {
        /// <summary>The samples taken in, each under the id of the collection it made.</summary>
        public List<CollectionSummary> Samples { get; init; } = [];

        public CollectionSummary? LatestCollection { get; init; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics
{
    public enum Severity
    {
        Resolution = 0,
        Warning,
    }

    /// <summary>An alert whose severity can change.</summary>
    public interface IAlertItem
    {
        Severity Severity { get; }

        void UpdateSeverity(Severity severity);
    }

    public class InstrumentationAlertItem : AlertDatatypeItem, IAlertItem
    {
        public Severity Severity { get; private set; } = Severity.Warning;

        public void UpdateSeverity(Severity severity) => Severity = severity;
    }

    public partial interface IAlertParameters
    {
        double? LowValue { get; }

        double? HighValue { get; }
    }

    public partial record ThresholdParameters
    {
        double? IAlertParameters.LowValue => LowValue;

        double? IAlertParameters.HighValue => HighValue;
    }

    /// <summary>Alert limits; instrumentation collected under them carries <see cref="GetHashAsUkConfigId"/> as its collection id.</summary>
    public record AlertParameters(double? LowValue, double? HighValue) : IAlertParameters
    {
        /// <summary>An id that equal limits always give.</summary>
        public CollectionId GetHashAsUkConfigId()
            => new(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{LowValue}|{HighValue}")))));
    }

    /// <summary>The configuration services of an alert datatype.</summary>
    public interface IAlertConfigurationServices
    {
        IAlertParameters? AlertParameters { get; }
    }

    public record AlertConfigurationServices(IAlertParameters? AlertParameters) : IAlertConfigurationServices;

    /// <summary>Alerts waiting to be submitted together, with the analytics range they cover.</summary>
    public interface IAlertsDatatypeCollection
    {
        /// <summary>The alerts in the order they were added, each with the parameters it was raised with.</summary>
        IEnumerable<(IAlertDatatypeItem Alert, IAlertParameters? Parameters)> Items { get; }

        DateTimeOffset AnalyticsTimestampStart { get; set; }

        DateTimeOffset AnalyticsTimestampEnd { get; set; }

        /// <summary>The client the alerts are for; null for the analytics' own.</summary>
        ClientAppId? ClientAppId { get; }

        Task AddItem(IAlertDatatypeItem alert, IAlertParameters? parameters = null);
    }

    public class AlertsDatatypeCollection : IAlertsDatatypeCollection
    {
        private readonly List<(IAlertDatatypeItem Alert, IAlertParameters? Parameters)> _items = [];

        public IEnumerable<(IAlertDatatypeItem Alert, IAlertParameters? Parameters)> Items => _items;

        public DateTimeOffset AnalyticsTimestampStart { get; set; }

        public DateTimeOffset AnalyticsTimestampEnd { get; set; }

        public ClientAppId? ClientAppId { get; init; }

        public Task AddItem(IAlertDatatypeItem alert, IAlertParameters? parameters = null)
        {
            _items.Add((alert, parameters));
            return Task.CompletedTask;
        }
    }
}
