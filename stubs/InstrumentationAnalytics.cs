// Stand-in for the host framework's instrumentation analytics services (not the real framework): the collection,
// synthetic, analysis execution and alerter managers, emitters, the metadata and configuration services, and the
// target that submitted alerts go to. Each works out its results from the items it is given.
using Torritix.TechHub.Analytics.Common.BaseManager;
using Torritix.TechHub.Analytics.Common.Emitters;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using AlertDependencySample = Torritix.TechHub.Analytics.Common.BaseAnalyticsManager<
    Torritix.TechHub.Common.PluginInterfaces.Analytics.IAlerter, Torritix.TechHub.Metadata.Interfaces.IAlertDatatypeMetadata>.DependencySample;

namespace Torritix.TechHub.Analytics.Common.BaseManager
{
    /// <summary>Which records of a dependency an analysis reads; each has the value of the <see cref="RetrievalOptions"/> of that name.</summary>
    public enum RetrievalScope
    {
        None = (int)RetrievalOptions.None,
        Latest = (int)RetrievalOptions.Latest,
        Earliest = (int)RetrievalOptions.Earliest,
        EarliestToLatest = (int)RetrievalOptions.EarliestToLatest,
        All = (int)RetrievalOptions.All,
    }

    public static class RetrievalScopeExtensions
    {
        /// <summary>The scope of the same name; <see cref="RetrievalScope.None"/> for options that name no scope.</summary>
        public static RetrievalScope AsRetrievalScope(this RetrievalOptions options)
            => Enum.IsDefined((RetrievalScope)(int)options) ? (RetrievalScope)(int)options : RetrievalScope.None;
    }

    /// <summary>How a dependency is retrieved, and how many of its items.</summary>
    public record DatatypeRetrieval(RetrievalOptions Options, int Count);

    /// <summary>Two dependency lists are equal when they hold, in order, the same items of the same type, datatype and time, retrieved alike.</summary>
    public class DependencyEqualityComparer<T> : IEqualityComparer<List<T>> where T : AlertDependencySample
    {
        public bool Equals(List<T>? x, List<T>? y)
            => ReferenceEquals(x, y) || x is not null && y is not null && x.Count == y.Count && x.Zip(y).All(p => Same(p.First, p.Second));

        public int GetHashCode(List<T> obj)
            => obj.Aggregate(obj.Count, (hash, d) => HashCode.Combine(hash, d.Source.GetType(), d.Source.DatatypeId, d.Source.Timestamp, d.RetrievalOptions));

        private static bool Same(T a, T b)
            => a.Source.GetType() == b.Source.GetType() && a.Source.DatatypeId == b.Source.DatatypeId && a.Source.Timestamp == b.Source.Timestamp && a.Source.ItemId == b.Source.ItemId
               && a.RetrievalOptions == b.RetrievalOptions && a.DatatypeCount == b.DatatypeCount;
    }

    /// <summary>The configuration services registered for each datatype.</summary>
    public class MetadataProvider
    {
        private readonly Dictionary<DatatypeId, List<object>> _services = new();

        public void Register(DatatypeId datatypeId, object services)
        {
            lock (_services)
            {
                if (!_services.TryGetValue(datatypeId, out var list))
                {
                    _services[datatypeId] = list = [];
                }

                list.Add(services);
            }
        }

        public T? GetConfigurationServices<T>(DatatypeId datatypeId) where T : class
        {
            lock (_services)
            {
                return _services.GetValueOrDefault(datatypeId)?.OfType<T>().FirstOrDefault();
            }
        }
    }

    /// <summary>The datatype an analytics manager's contribution takes in.</summary>
    public class Contribution
    {
        public DatatypeId? DatatypeAccepted { get; set; }
    }

    /// <summary>The analytics configuration.</summary>
    public class ConfigurationManager
    {
        public Contribution Contribution { get; } = new();

        /// <summary>Whether analyses also read the earliest records.</summary>
        public bool ProcessHistoricalAnalysis { get; set; }
    }

    /// <summary>
    /// Takes samples into collections, kept per datatype and collection id (the id the template was collected under).
    /// Each sample taken in makes a new collection record: the sample's value and the range of every sample of its key.
    /// </summary>
    public class CollectionManager
    {
        private readonly Dictionary<(DatatypeId, CollectionId), List<(CollectionSummary Sample, CollectionRecord Collection)>> _collections = new();

        /// <summary>The new collection, and its scope: Latest when the sample is the newest of its key, else EarliestToLatest.</summary>
        public Task<(CollectionRecord Collection, RetrievalScope Scope, int Count)> IngestNew(ICollectionDatatypeItem template, IInstrumentationItem sample)
        {
            lock (_collections)
            {
                var key = (sample.DatatypeId, template.CollectionId);
                if (!_collections.TryGetValue(key, out var taken))
                {
                    _collections[key] = taken = [];
                }

                var scope = taken.All(t => t.Sample.Timestamp <= sample.Timestamp) ? RetrievalScope.Latest : RetrievalScope.EarliestToLatest;
                var values = taken.Select(t => t.Sample.LowValue).Append(sample.Value).ToList();
                var collection = new CollectionRecord(new DatatypeMetadata(sample.DatatypeId, template.GetType().Name))
                {
                    ItemId = sample.ItemId,
                    Timestamp = ((IDatatypeItem)sample).Timestamp,
                    Interval = template.Interval,
                    DeviceType = sample.DeviceType,
                    DatatypeCount = values.Count,
                    AnalyticsTimestampStart = sample.AnalyticsTimestampStart,
                    AnalyticsTimestampEnd = sample.AnalyticsTimestampEnd,
                    Value = sample.Value,
                    LowValue = values.Min(),
                    HighValue = values.Max(),
                };
                taken.Add((new CollectionSummary(collection.CollectionId, sample.Timestamp, sample.Value, sample.Value), collection));
                return Task.FromResult((collection, scope, values.Count));
            }
        }

        /// <summary>The samples taken in under the datatype and collection id and the newest collection they made; null for none.</summary>
        public Task<CollectionInfo?> GetParameters(DatatypeId datatypeId, CollectionId collectionId)
        {
            lock (_collections)
            {
                if (!_collections.TryGetValue((datatypeId, collectionId), out var taken))
                {
                    return Task.FromResult<CollectionInfo?>(null);
                }

                var latest = taken.MaxBy(t => t.Sample.Timestamp).Collection;
                return Task.FromResult<CollectionInfo?>(new CollectionInfo(taken.Count, TimeSpan.FromTicks(taken.Sum(t => t.Collection.Interval?.Ticks ?? 0)))
                {
                    Samples = taken.Select(t => t.Sample).ToList(),
                    LatestCollection = new CollectionSummary(latest.CollectionId, ((IInstrumentationItem)latest).Timestamp, latest.LowValue, latest.HighValue),
                });
            }
        }
    }

    /// <summary>Keeps the records of synthetic datatypes and tells which were looked up.</summary>
    public class SyntheticManager
    {
        private readonly List<ISyntheticDatatypeItem> _records = [];

        public List<(DatatypeId DatatypeId, RetrievalScope Scope)> Lookups { get; } = [];

        public IReadOnlyList<ISyntheticDatatypeItem> Records { get { lock (_records) return _records.ToList(); } }

        public Task<bool> EarliestLatestAvailable(DatatypeId datatypeId) => Task.FromResult(Of(datatypeId).Count > 0);

        /// <summary>The newest record dated on or before the date; for none, a new record of that date.</summary>
        public Task<IDatatypeItem?> DetermineLatest(DatatypeId datatypeId, DateOnly date)
            => Task.FromResult<IDatatypeItem?>(Lookup(datatypeId, RetrievalScope.Latest).LastOrDefault(r => DateOnly.FromDateTime(r.Timestamp) <= date)
                                               ?? new SyntheticSpan(new DatatypeMetadata(datatypeId, "latest")) { Timestamp = new(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) });

        public Task<IDatatypeItem?> Earliest(DatatypeId datatypeId) => Task.FromResult<IDatatypeItem?>(Lookup(datatypeId, RetrievalScope.Earliest).FirstOrDefault());

        /// <summary>The span of the records dated on or before the date, scored with their mean score; null for none.</summary>
        public Task<IDatatypeItem?> EarliestToLatest(DatatypeId datatypeId, DateOnly date)
        {
            var records = Lookup(datatypeId, RetrievalScope.EarliestToLatest).Where(r => DateOnly.FromDateTime(r.Timestamp) <= date).ToList();
            return Task.FromResult<IDatatypeItem?>(records.Count == 0 ? null : new SyntheticSpan(new DatatypeMetadata(datatypeId, "span"))
            {
                ItemId = records[^1].ItemId,
                Timestamp = ((IDatatypeItem)records[^1]).Timestamp,
                AnalyticsTimestampStart = ((IDatatypeItem)records[0]).Timestamp,
                AnalyticsTimestampEnd = ((IDatatypeItem)records[^1]).Timestamp,
                Score = records.Average(r => r.Score),
            });
        }

        /// <summary>Stores a record that is not stored yet; a stored one keeps the changes made to it.</summary>
        public void IngestNewOrUpdate(IDatatypeItem record)
        {
            lock (_records)
            {
                if (!_records.Contains((ISyntheticDatatypeItem)record))
                {
                    _records.Add((ISyntheticDatatypeItem)record);
                }
            }
        }

        private List<ISyntheticDatatypeItem> Of(DatatypeId datatypeId)
        {
            lock (_records)
            {
                return _records.Where(r => r.DatatypeId == datatypeId).OrderBy(r => r.Timestamp).ToList();
            }
        }

        private List<ISyntheticDatatypeItem> Lookup(DatatypeId datatypeId, RetrievalScope scope)
        {
            lock (_records)
            {
                Lookups.Add((datatypeId, scope));
            }

            return Of(datatypeId);
        }
    }

    /// <summary>
    /// Runs analyses: an analysis of a type reads the input items of the input type or, with none, the synthetic records
    /// in the input; its value is their mean and its time span theirs.
    /// </summary>
    public class AnalysisExecutionManager
    {
        public Type TypeForAnalysisInput => typeof(ICollectionDatatypeItem);

        public Task<List<AlertDependencySample>> AnalyzeData(List<AlertDependencySample> input, Type analysisType, Type inputType)
        {
            var sources = input.Select(s => s.Source).Where(inputType.IsInstanceOfType).ToList();
            if (sources.Count == 0)
            {
                sources = input.Select(s => s.Source).Where(s => s is ISyntheticDatatypeItem).ToList();
            }

            if (sources.Count == 0)
            {
                throw new InvalidOperationException($"The analysis {analysisType.Name} has no input");
            }

            var analysis = (AnalysisItem)Activator.CreateInstance(analysisType)!;
            analysis.ItemId = sources[0].ItemId;
            analysis.Value = sources.Average(s => s.Value);
            analysis.FromTime = sources.Min(s => ((IDatatypeItem)s).Timestamp);
            analysis.Timestamp = sources.Max(s => ((IDatatypeItem)s).Timestamp);
            return Task.FromResult<List<AlertDependencySample>>([new AlertDependencySample(analysis, new DatatypeRetrieval((RetrievalOptions)input[0].RetrievalOptions, 1))]);
        }
    }

    /// <summary>Raises alerts for the alert datatypes of the alerters, and finds the emitters of synthetic datatypes.</summary>
    public class AlerterManager(IEnumerable<IAlerter> alerters, MetadataProvider metadataProvider, IEnumerable<IEmitter> emitters, IInstrumentationDataManager? instrumentation)
    {
        private IEnumerable<(IAlerter Alerter, IAlertDatatypeMetadata Metadata)> Alerts => alerters.SelectMany(a => a.GetDatatypeMetadata().Select(m => (a, m)));

        /// <summary>
        /// For each item, every alert datatype that depends on the item's datatype raises an alert when the item's value lies outside
        /// the datatype's configured alert parameters (or else its default ones).
        /// </summary>
        public async Task TriggerAlerts<T>(Dictionary<RetrievalScope, List<T>> outputs, IAlertsDatatypeCollection alerts) where T : IDatatypeItem
        {
            foreach (var item in outputs.Values.SelectMany(l => l).OfType<IInstrumentationItem>())
            {
                foreach (var (_, metadata) in Alerts.Where(a => a.Metadata.DependencyRules.Any(r => DatatypeOf(r.DatatypeType) == item.DatatypeId)))
                {
                    var limits = metadataProvider.GetConfigurationServices<IAlertConfigurationServices>(metadata.DatatypeId)?.AlertParameters ?? metadata.DefaultAlertParameters;
                    if (limits is null || item.Value >= (limits.LowValue ?? double.MinValue) && item.Value <= (limits.HighValue ?? double.MaxValue))
                    {
                        continue;
                    }

                    await alerts.AddItem(new InstrumentationAlertItem
                    {
                        AlertId = new AlertId(Guid.NewGuid()) { DatatypeId = metadata.DatatypeId },
                        ItemId = item.ItemId,
                        Timestamp = ((IDatatypeItem)item).Timestamp,
                        Value = item.Value,
                        AlertType = AlertType.Production,
                        FromTime = item.AnalyticsTimestampStart,
                        ToTime = item.AnalyticsTimestampEnd,
                        PluginId = metadata.PluginId,
                        PluginVersion = metadata.PluginVersion,
                    }, limits);
                }
            }
        }

        /// <summary>
        /// Runs each client's parameters with the alerter of every alert datatype they are parameters of, over the stored samples
        /// of its dependencies: one collection of alerts per client.
        /// </summary>
        public async Task<List<IAlertsDatatypeCollection>> GetCustomAlerts(Dictionary<ClientAppId, List<IAlertParameters>> parametersByClient)
        {
            var result = new List<IAlertsDatatypeCollection>();
            foreach (var (clientAppId, parameterList) in parametersByClient)
            {
                var collection = new AlertsDatatypeCollection { ClientAppId = clientAppId };
                foreach (var parameters in parameterList)
                {
                    foreach (var (alerter, metadata) in Alerts.Where(a => a.Metadata.AlertParametersType == parameters.GetType()))
                    {
                        var dependencies = new Dictionary<Type, IEnumerable<IDatatypeItem>>();
                        foreach (var rule in metadata.DependencyRules)
                        {
                            var samples = instrumentation is null ? [] : await instrumentation.GetSamplesAsync(DatatypeOf(rule.DatatypeType), DateTimeOffset.MinValue, DateTimeOffset.MaxValue, default);
                            dependencies[rule.DatatypeType] = samples.Select(s => s.Data).ToList();
                        }

                        foreach (var (raisedWith, alert) in alerter.RunAlert(metadata.DatatypeId, ItemId.All, new() { [clientAppId] = parameters }, dependencies, default)[clientAppId])
                        {
                            await collection.AddItem(alert, raisedWith);
                        }
                    }
                }

                result.Add(collection);
            }

            return result;
        }

        public IEmitter? GetEmitter(DatatypeId datatypeId, Type itemType) => emitters.FirstOrDefault(e => e.DatatypeId == datatypeId && e.ItemType == itemType);

        private static DatatypeId DatatypeOf(Type datatypeType) => ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(datatypeType)!).Metadata.DatatypeId;
    }

    /// <summary>Where submitted alerts go: it keeps them in the order they came.</summary>
    public class AnalyticsSubmissionTarget
    {
        private readonly List<IAlertsDatatypeCollection> _submitted = [];

        public IReadOnlyList<IAlertsDatatypeCollection> Submitted { get { lock (_submitted) return _submitted.ToList(); } }

        public Task SubmitAsync(IAlertsDatatypeCollection alerts, CancellationToken ct)
        {
            lock (_submitted)
            {
                _submitted.Add(alerts);
            }

            return Task.CompletedTask;
        }
    }
}

namespace Torritix.TechHub.Analytics.Common.Emitters
{
    public record EmitterScore(double Score);

    /// <summary>Scores the records of a synthetic datatype and item type from the analyses it is given.</summary>
    public interface IEmitter
    {
        DatatypeId DatatypeId { get; }

        Type ItemType { get; }

        Task<EmitterScore> Score(Dictionary<RetrievalScope, SampleData> input);
    }

    /// <summary>Scores with the mean value of the items of every scope; 0 with none.</summary>
    public class MeanEmitter(DatatypeId datatypeId, Type itemType) : IEmitter
    {
        public DatatypeId DatatypeId { get; } = datatypeId;

        public Type ItemType { get; } = itemType;

        public Task<EmitterScore> Score(Dictionary<RetrievalScope, SampleData> input)
        {
            var values = input.Values.SelectMany(d => d.Items).OfType<IInstrumentationItem>().Select(i => i.Value).ToList();
            return Task.FromResult(new EmitterScore(values.Count == 0 ? 0 : values.Average()));
        }
    }
}
