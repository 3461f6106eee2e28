// Stand-in for the host's data manager plugins (not the real ones): in-memory stores that keep and return what
// is saved and drop what is removed.
using Newtonsoft.Json;
using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions.DataManager;

namespace Torritix.TechHub.Analytics.DataManager.Interfaces
{
    /// <summary>What a sample that fed an alert was.</summary>
    public enum DependencyType
    {
        Collection = 1,
        Analysis,
    }

    public partial interface IAnalyticsDataManager
    {
        Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct);

        Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState state, CancellationToken ct);

        Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, CancellationToken ct);

        Task SaveCustomAlertRequestAsync(CustomAlertRequestData request, CancellationToken ct);

        Task RemoveCustomAlertRequestAsync(CustomAlertRequestId requestId, CancellationToken ct);

        Task<bool> RemoveCustomAlertRequestsAsync(IEnumerable<(ClientAppId ClientAppId, DatatypeId DatatypeId, ItemId ItemId)> requests, CancellationToken ct);

        Task<IEnumerable<CustomAlertRequestData>> LoadCustomAlertRequestsAsync(CancellationToken ct);

        Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken ct);

        Task SaveAlertDatatypeAsync(DatatypeId datatypeId, IEnumerable<(ItemAndAppIds<IAlertDatatypeItem> Item, IAlertParameters Parameters)> alerts, CancellationToken ct);

        Task<int> AddCollectionAndAnalysisAlertIdsAsync(AlertId alertId, IEnumerable<(DependencyType Type, long Id)> samples, CancellationToken ct);

        Task<List<IAlertDatatypeItem>> GetAlertsForTimeRangeForClientAppIdAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
                                                                               DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

        Task UpdateAlertsWithClientAppIdAsync(IEnumerable<ItemAndAppIds<IAlertDatatypeItem>> alerts, CancellationToken ct);

        /// <summary>The stored alerts of the datatype whose window lies within the given one, with their parameters as JSON.</summary>
        IAsyncEnumerable<(IAlertDatatypeItem, string)> LoadDailyAlertDataAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);
    }
}

namespace Torritix.TechHub.DataManager.Interfaces
{
    public interface IInstrumentationDataManager
    {
        /// <summary>The stored ids of the items, storing those that are not stored yet.</summary>
        IAsyncEnumerable<long> RetrieveCollectionDataIdsAsync(DatatypeId datatypeId, IEnumerable<ICollectionDatatypeItem> items, CancellationToken ct);

        /// <summary>The stored items of the datatype with a timestamp in [fromTime, toTime).</summary>
        Task<List<DependencySample>> GetSamplesAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);
    }

    public class InstrumentationDataManager : IInstrumentationDataManager
    {
        private readonly List<(DatatypeId DatatypeId, DependencySample Sample)> _samples = [];

        /// <summary>Stores the items and returns their ids.</summary>
        public List<long> AddSamples(DatatypeId datatypeId, IEnumerable<ICollectionDatatypeItem> items)
        {
            lock (_samples)
            {
                return items.Select(item => Store(datatypeId, item)).ToList();
            }
        }

        public async IAsyncEnumerable<long> RetrieveCollectionDataIdsAsync(DatatypeId datatypeId, IEnumerable<ICollectionDatatypeItem> items,
                                                                         [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                lock (_samples)
                {
                    var stored = _samples.FirstOrDefault(s => s.DatatypeId == datatypeId && ReferenceEquals(s.Sample.Data, item)).Sample;
                    yield return stored?.Id ?? Store(datatypeId, item);
                }
            }

            await Task.CompletedTask;
        }

        public Task<List<DependencySample>> GetSamplesAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            lock (_samples)
            {
                return Task.FromResult(_samples.Where(s => s.DatatypeId == datatypeId && s.Sample.Data.Timestamp >= fromTime && s.Sample.Data.Timestamp < toTime)
                                               .Select(s => s.Sample)
                                               .ToList());
            }
        }

        private long Store(DatatypeId datatypeId, ICollectionDatatypeItem item)
        {
            var sample = new DependencySample { Data = item, Id = _samples.Count + 1 };
            _samples.Add((datatypeId, sample));
            return sample.Id;
        }
    }
}

namespace Torritix.TechHub.Analytics.DataManager
{
    /// <summary>An alert as the data manager keeps it.</summary>
    public record StoredAlert(DatatypeId DatatypeId, IAlertDatatypeItem Item, List<ClientAppId> ClientAppIds, string ParametersJson);

    public partial class AnalyticsDataManager : IAnalyticsDataManager
    {
        private readonly object _sync = new();
        private readonly Dictionary<DatatypeId, DatatypeState> _states = new();
        private readonly Dictionary<CustomAlertRequestId, CustomAlertRequestData> _requests = new();
        private readonly List<StoredAlert> _alerts = [];
        private readonly Dictionary<AlertId, List<(DependencyType Type, long Id)>> _alertSamples = new();

        public List<IConfigurationProfile> Profiles { get; } = [];

        public IReadOnlyDictionary<DatatypeId, DatatypeState> DatatypeStates { get { lock (_sync) return new Dictionary<DatatypeId, DatatypeState>(_states); } }

        public IReadOnlyList<CustomAlertRequestData> CustomAlertRequests { get { lock (_sync) return _requests.Values.ToList(); } }

        public IReadOnlyList<StoredAlert> Alerts { get { lock (_sync) return _alerts.ToList(); } }

        public IReadOnlyDictionary<AlertId, List<(DependencyType Type, long Id)>> AlertSamples { get { lock (_sync) return new Dictionary<AlertId, List<(DependencyType, long)>>(_alertSamples); } }

        public Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct)
        {
            lock (_sync) return Task.FromResult(_states.GetValueOrDefault(datatypeId));
        }

        public Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState state, CancellationToken ct)
        {
            lock (_sync) _states.TryAdd(datatypeId, state);
            return Task.CompletedTask;
        }

        public Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, CancellationToken ct)
        {
            lock (_sync)
            {
                var found = _states.ContainsKey(datatypeId);
                if (found)
                {
                    _states[datatypeId] = state;
                }

                return Task.FromResult(found);
            }
        }

        /// <summary>Stores the request, its parameters as JSON.</summary>
        public virtual Task SaveCustomAlertRequestAsync(CustomAlertRequestData request, CancellationToken ct)
        {
            var stored = Copy(request, JsonConvert.SerializeObject(request.Parameters), default);
            lock (_sync) _requests[request.RequestId] = stored;
            return Task.CompletedTask;
        }

        public Task RemoveCustomAlertRequestAsync(CustomAlertRequestId requestId, CancellationToken ct)
        {
            lock (_sync)
            {
                if (!_requests.Remove(requestId))
                {
                    throw new NoRecordsDeletedException($"No custom alert request {requestId}");
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>Removes the requests of each client, datatype and item; true when each one matched a request.</summary>
        public Task<bool> RemoveCustomAlertRequestsAsync(IEnumerable<(ClientAppId ClientAppId, DatatypeId DatatypeId, ItemId ItemId)> requests, CancellationToken ct)
        {
            var all = true;
            lock (_sync)
            {
                foreach (var (clientAppId, datatypeId, itemId) in requests)
                {
                    var matches = _requests.Values.Where(r => r.ClientAppId == clientAppId && r.DatatypeId == datatypeId && r.ItemId == itemId).ToList();
                    matches.ForEach(r => _requests.Remove(r.RequestId));
                    all &= matches.Count > 0;
                }
            }

            return Task.FromResult(all);
        }

        /// <summary>The stored requests, each with its parameters' JSON and its datatype's stored state.</summary>
        public Task<IEnumerable<CustomAlertRequestData>> LoadCustomAlertRequestsAsync(CancellationToken ct)
        {
            lock (_sync)
            {
                return Task.FromResult<IEnumerable<CustomAlertRequestData>>(_requests.Values
                    .Select(r => Copy(r, r.ParametersString, _states.GetValueOrDefault(r.DatatypeId)))
                    .ToList());
            }
        }

        public Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken ct) => Task.FromResult(Profiles.ToList());

        public Task SaveAlertDatatypeAsync(DatatypeId datatypeId, IEnumerable<(ItemAndAppIds<IAlertDatatypeItem> Item, IAlertParameters Parameters)> alerts, CancellationToken ct)
        {
            lock (_sync)
            {
                _alerts.AddRange(alerts.Select(a => new StoredAlert(datatypeId, a.Item.Item, a.Item.ClientAppIds.ToList(), JsonConvert.SerializeObject(a.Parameters))));
            }

            return Task.CompletedTask;
        }

        public Task<int> AddCollectionAndAnalysisAlertIdsAsync(AlertId alertId, IEnumerable<(DependencyType Type, long Id)> samples, CancellationToken ct)
        {
            lock (_sync)
            {
                var list = samples.ToList();
                if (!_alertSamples.TryGetValue(alertId, out var stored))
                {
                    _alertSamples[alertId] = stored = [];
                }

                stored.AddRange(list);
                return Task.FromResult(list.Count);
            }
        }

        /// <summary>The stored alerts of the datatype and item whose window lies within [fromTime, toTime], kept for the client or for no client.</summary>
        public Task<List<IAlertDatatypeItem>> GetAlertsForTimeRangeForClientAppIdAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
                                                                                      DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            lock (_sync)
            {
                return Task.FromResult(InWindow(datatypeId, fromTime, toTime)
                    .Where(a => (itemId.IsAll || a.Item.ItemId == itemId) && (a.ClientAppIds.Count == 0 || a.ClientAppIds.Contains(clientAppId)))
                    .Select(a => a.Item)
                    .ToList());
            }
        }

        public Task UpdateAlertsWithClientAppIdAsync(IEnumerable<ItemAndAppIds<IAlertDatatypeItem>> alerts, CancellationToken ct)
        {
            lock (_sync)
            {
                foreach (var alert in alerts)
                {
                    foreach (var stored in _alerts.Where(a => ReferenceEquals(a.Item, alert.Item)))
                    {
                        stored.ClientAppIds.AddRange(alert.ClientAppIds.Except(stored.ClientAppIds));
                    }
                }
            }

            return Task.CompletedTask;
        }

        public IAsyncEnumerable<(IAlertDatatypeItem, string)> LoadDailyAlertDataAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            lock (_sync)
            {
                return InWindow(datatypeId, fromTime, toTime).Select(a => (a.Item, a.ParametersJson)).ToList().ToAsyncEnumerable();
            }
        }

        private static CustomAlertRequestData Copy(CustomAlertRequestData r, string parametersJson, DatatypeState state)
        {
            var copy = CustomAlertRequestData.Create(r.ClientAppId, r.DatatypeId, r.ItemId, r.Parameters, r.RequestId, r.Received, r.Duration);
            copy.ParametersString = parametersJson;
            copy.DatatypeState = state;
            return copy;
        }

        private IEnumerable<StoredAlert> InWindow(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime)
            => _alerts.Where(a => a.DatatypeId == datatypeId && a.Item.FromTime >= fromTime && a.Item.ToTime <= toTime);
    }
}
