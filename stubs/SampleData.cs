// Stand-in for the host framework's sample data (not the real framework): the typed items a sample carries, by
// datatype, and the summaries of collections and analyses carried as samples.
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    public interface ISampleData
    {
        Dictionary<DatatypeId, IEnumerable<IDatatypeItem>> TypedDependencyData { get; }
    }

    /// <summary>Items handed on together as the input of an emitter or analysis, or the items of a sample by the datatype they are of.</summary>
    public class SampleData : ISampleData
    {
        public SampleData(IEnumerable<IDatatypeItem> items)
        {
            Items = items.ToList();
        }

        public SampleData(Dictionary<DatatypeId, IEnumerable<IDatatypeItem>> typedDependencyData)
        {
            TypedDependencyData = typedDependencyData;
            Items = typedDependencyData.Values.SelectMany(i => i).ToList();
        }

        public IReadOnlyList<IDatatypeItem> Items { get; }

        public Dictionary<DatatypeId, IEnumerable<IDatatypeItem>> TypedDependencyData { get; } = [];
    }

    /// <summary>A collection summary carried as a sample: it is about every item and about no time.</summary>
    public partial record CollectionInfo : IDatatypeItem
    {
        public ItemId ItemId => ItemId.All;

        public DateTimeOffset Timestamp => default;

        public bool IsEmpty() => Count == 0;
    }

    /// <summary>An analysis summary carried as a sample.</summary>
    public partial record AnalysisInfo : IDatatypeItem
    {
        public ItemId ItemId => ItemId.All;

        public DateTimeOffset Timestamp => default;

        public bool IsEmpty() => !Dates.Any();
    }
}
