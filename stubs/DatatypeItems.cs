// Stand-in for the host framework's datatype items (not the real framework): samples, analyses and alert items.
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Sdk.Common
{
    public abstract class DatatypeItem : IDatatypeItem
    {
        private bool _empty;

        public ItemId ItemId { get; set; } = ItemId.All;

        public DateTimeOffset Timestamp { get; set; }

        public bool IsEmpty() => _empty;

        /// <summary>An item that reports nothing for <paramref name="itemId"/> at <paramref name="timestamp"/>.</summary>
        public static T Empty<T>(ItemId itemId, DateTimeOffset timestamp) where T : DatatypeItem, new()
            => new() { ItemId = itemId, Timestamp = timestamp, _empty = true };
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    public interface IDatatypeItem
    {
        ItemId ItemId { get; }

        DateTimeOffset Timestamp { get; }

        /// <summary>True for an item that only says "nothing to report".</summary>
        bool IsEmpty();
    }

    public interface ICollectionDatatypeItem : IDatatypeItem
    {
        CollectionId CollectionId { get; }

        TimeSpan? Interval { get; }
    }

    public interface IAnalysisDatatypeItem : IDatatypeItem
    {
        AnalysisId AnalysisId { get; }

        DateTimeOffset FromTime { get; }

        /// <summary>The collection item type the analysis is computed from.</summary>
        Type SourceCollection { get; }
    }

    /// <summary>How many distinct collections fed an alert, and their summed intervals.</summary>
    public partial record CollectionInfo(int Count, TimeSpan Duration);

    /// <summary>The dates of the distinct analyses that fed an alert.</summary>
    public partial record AnalysisInfo(IEnumerable<DateOnly> Dates);

    /// <summary>A collected numeric sample; subclasses name their datatype through <see cref="Metadata"/>.</summary>
    public abstract class MeasurementItem : DatatypeItem, ICollectionDatatypeItem, IMetadataProvider<IDatatypeMetadata>
    {
        public double Value { get; init; }

        public CollectionId CollectionId { get; init; } = CollectionId.New();

        public TimeSpan? Interval { get; init; }

        public abstract IDatatypeMetadata Metadata { get; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics
{
    using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;

    public interface IAlertDatatypeItem : IDatatypeItem
    {
        AlertId AlertId { get; set; }

        double InputQuality { get; set; }

        AlertType AlertType { get; set; }

        DateTimeOffset FromTime { get; set; }

        DateTimeOffset ToTime { get; set; }

        Guid PluginId { get; set; }

        string PluginVersion { get; set; }

        IEnumerable<(DatatypeId DatatypeId, CollectionInfo Info)> CollectionDetails { get; set; }

        IEnumerable<(DatatypeId DatatypeId, AnalysisInfo Info)> AnalysisDetails { get; set; }
    }

    public class AlertDatatypeItem : DatatypeItem, IAlertDatatypeItem
    {
        /// <summary>The value that crossed the limits.</summary>
        public double? Value { get; init; }

        public AlertId AlertId { get; set; } = AlertId.New();

        public double InputQuality { get; set; }

        public AlertType AlertType { get; set; }

        public DateTimeOffset FromTime { get; set; }

        public DateTimeOffset ToTime { get; set; }

        public Guid PluginId { get; set; }

        public string PluginVersion { get; set; } = "";

        public IEnumerable<(DatatypeId DatatypeId, CollectionInfo Info)> CollectionDetails { get; set; } = [];

        public IEnumerable<(DatatypeId DatatypeId, AnalysisInfo Info)> AnalysisDetails { get; set; } = [];
    }

    /// <summary>A stored datatype item with the id it was stored under.</summary>
    public class DependencySample
    {
        public required IDatatypeItem Data { get; init; }

        public long Id { get; init; }

        public IDatatypeItem ToSampleData() => Data;

        public Exception? Error { get; init; }

        public DateTimeOffset SampleTime { get; init; }
    }

    /// <summary>An item with the client apps it belongs to.</summary>
    public class ItemAndAppIds<T>(T item, IEnumerable<ClientAppId> clientAppIds)
    {
        public ItemAndAppIds(T item) : this(item, []) { }

        public ItemAndAppIds(T item, ClientAppId clientAppId) : this(item, [clientAppId]) { }

        public T Item { get; } = item;

        public List<ClientAppId> ClientAppIds { get; } = clientAppIds.ToList();
    }
}
