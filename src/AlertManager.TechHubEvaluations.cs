/*
 * Evaluates alert metadata of three kinds and prepares the triggered alerts for delivery to
 * registered clients. The kinds are AutoGen, Support and TechBase. Each evaluation loads all alert
 * metadata and keeps the kind it wants and only the datatypes the device filter allows. It then
 * restarts the event log alerter if that datatype is among them, moves change-requested
 * configuration profiles to Adding or Setting, and runs the matching dependency suppliers into a
 * result list, which it returns as an array. Client custom alert requests are loaded from the data
 * manager into a dictionary keyed by datatype and item, and that dictionary is edited only while
 * holding _customAlertRequestsAccess. Active-state changes from the data manager are held as
 * pending changes and applied only after initialization, and only for supported datatypes. Before
 * sending, results are filtered by alert type and target, and every kept alert is given the merged
 * list of alert locations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Utilities;
using Torritix.TechHub.Analytics.AlertManager.Comparers;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Analytics.Common.Exceptions;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces.ApiContracts;
using Torritix.TechHub.Analytics.Common.Extensions;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.DataManager.Interfaces.ApiContracts;
using Torritix.TechHub.DataManager.Interfaces.ApiContracts.Contracts;
using Torritix.TechHub.DataManager.Interfaces.DataModels;
using Torritix.TechHub.Exceptions.Interfaces;
using Torritix.TechHub.Exceptions.Utilities;
using Torritix.TechHub.Metadata.Constants;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Platform.Common.Utilities;
using Torritix.TechHub.Platform.Common.Utilities.Services.ClientEssentials.OperatingSystemInfo;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Platform;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Serialization;
using Torritix.TechHub.Sdk.Common.TypeExtensions;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.PluginManagement;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Common.Exceptions.Utilities;
using Torritix.TechHub.Common.PluginInterfaces.Output;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.Filter;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.Filter.Implementations;
using Torritix.Client.Framework.Agent;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

namespace Torritix.TechHub.Analytics.AlertManager
{
    [DtpPlugin("{9db632b8-6544-4bff-bc05-786db0b30f8f}", Name, Description)]
    [DtpPublisher]
    [PublishedInterface(typeof(IAlertManager))]
    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
    {
        /// <summary>
        /// Filled by ExecuteSuppliersAsync during EvaluateAutoGenAlertsAsync. It is emptied at the
        /// start of each call and copied with ToArray on return, so a caller's array is not changed
        /// by a later evaluation.
        /// </summary>
        private List<AlertTriggered> _autogenResults = new List<AlertTriggered>();
        /// <summary>
        /// Counterpart of _autogenResults for Support alerts, used only by
        /// EvaluateCustomAlertsAsync with the same clear-then-copy pattern.
        /// </summary>
        private List<AlertTriggered> _customResults = new List<AlertTriggered>();

        /// <summary>
        /// The serialization factory, data manager and plugin handler factory go to the base
        /// manager. The agent, hardware and operating-system services are kept here for the device
        /// filter and for the Windows version checks in DetermineAlertLocation.
        /// </summary>
        public AlertManager(ISerializationFactory<JsonSerializationFormat> serializationFactory,
                           IAlertDataManager dataManager,
                           IPluginHandlerFactory factory,
                           IAgentInfo agentInfo,
                           IHardwarePlatform hardwarePlatform,
                           IOperatingSystemInfo operatingSystemInfo)
                 : this(AgentInstance.Current)
        {
            UseServices(serializationFactory, dataManager, factory);
            _agentInfo = agentInfo;
            _hardwarePlatform = hardwarePlatform;
            _operatingSystemInfo = operatingSystemInfo;
            // The access object wraps the same _customAlertRequests instance and uses
            // SubscriptionKey.Comparer. Callers take it either for a single key or with no key
            // before touching the dictionary, which is why the dictionary is later refilled in
            // place rather than replaced.
            _customAlertRequestsAccess = new AsyncAccess<SubscriptionKey, List<CustomAlertRequest>>(_customAlertRequests, SubscriptionKey.Comparer);
        }

        /// <summary>
        /// Datatype whose analysis result CheckForAlertPresenceAsync insists on finding in the
        /// connectivity state; without it that method throws AlertsException.
        /// </summary>
        public static DatatypeId AlerterDatatypeId { get; } = new DatatypeId(Guid.Parse("{5fc25ea9-05aa-7701-8d73-c53bb11589bb}"));
        /// <summary>
        /// Compared against alert datatype ids in RestartAlerterIfNeededAsync and against plugin
        /// ids in ExecuteAlertPluginsAsync. It is the only alerter that gets an explicit
        /// active-state restart here.
        /// </summary>
        public static DatatypeId EventlogAlerterDatatypeId { get; } = new DatatypeId(Guid.Parse("{b359f15e-341e-432b-a545-dfcb3c4063f7}"));

        /// <summary>
        /// Cancel all client requests from the given client.  This eliminates orphan requests if client abruptly disconnects from the DTP service.
        /// Reads every persisted custom request and keeps those owned by the given client. Each one
        /// is removed first from the data manager and then from the in-memory map under the lock
        /// for its key. When the client has no requests, nothing is removed and the method still
        /// logs completion.
        /// The client's requests held only in memory are then cancelled one by one. A datatype left
        /// without requests returns to Ready.
        /// </summary>
        /// <exception cref="AggregateException"></exception>
        public async Task CancelAllClientRequestsAsync(ClientAppId clientAppId, CancellationToken ct)
        {
            await _notificationSupport.WaitForStartAsync(ct);

            var requests = await _analyticsDm.GetCustomAlertRequestsAsync(ct);
            
            var activeRequest = requests.Where(r => r.ClientAppId == clientAppId);

            if (activeRequest.Count() == 0)
            {
                _log.Trace($"No requests to cancel");
            }
            
            foreach(var request in activeRequest)
            {
                _log.Trace($"Trying to Cancel request with ID: {request.RequestId.FullId} for new AlerterProfile");

                try
                {
                    // NoRecordsDeletedException means the stored record was already gone. It is
                    // logged as a warning and the in-memory entry is still removed, so one stale
                    // request does not stop the other cancellations.
                    await _analyticsDm.RemoveCustomAlertRequestAsync(request.RequestId, ct);
                }
                catch (NoRecordsDeletedException)
                {
                    _log.Warning(request.DatatypeId, $"No client request {(request.ItemId.IsSpecific ? $"for item \"{request.ItemId}\"" : "")} by client {clientAppId} was found in the database");
                }

                // The key is built from the same datatype and item pair that
                // AddClientRequestsAsync used for grouping, so it finds the list this request was
                // placed in.
                SubscriptionKey subscriptionKey = new SubscriptionKey(request.DatatypeId, request.ItemId);

                // A stored request whose datatype has no plugin metadata was never loaded into the
                // map, so there is nothing in memory to remove for it.
                using(await _customAlertRequestsAccess.AcquireAsync(subscriptionKey, ct))
                {
                    // Matching by RequestId removes every copy with that id. The list itself stays
                    // in the map even when it becomes empty.
                    _customAlertRequests.GetValueOrDefault(subscriptionKey)?.RemoveAll(r=>r.RequestId == request.RequestId);
                    _log.Trace($"Successfully removed request {request.RequestId} from the scheduler");
                }

                await ReturnToReadyIfUnrequestedAsync(subscriptionKey.DatatypeId, ct);
            }

            // ClientAppId cannot have multiple requests with the same ItemId. I.e., each request with the same datatype/ClentAppId combination MUST have different ItemId
            // Thus, we do not need to consider ItemId.
            try {
                var aggregator = new ExceptionAggregator();
                var heldRequests = new List<CustomAlertRequest>();

                foreach (var sk in _customAlertRequests.Keys.ToList()) {
                    using (await _customAlertRequestsAccess.AcquireAsync(sk, ct)) {
                        heldRequests.AddRange(_customAlertRequests[sk].Where(r => r.ClientAppId == clientAppId));
                    }
                }

                foreach (var request in heldRequests) {
                    await aggregator.ExecuteAsync(async () => await CancelCustomAlertRequestAsync(request.ClientAppId, request.DatatypeId, request.ItemId, ct));
                }

                aggregator.ThrowIfExceptionsPresent("Failures occurred while removing all client requests");

            } catch (Exception e) when (e is not AggregateException) {
                var eMsg = "Failed to cancel requests by client";
                _log.Error(eMsg).Debug(e, $"{eMsg} {clientAppId}");
                throw new AggregateException(eMsg, e);
            }

            _log.Trace($"Successfully Cancelled the existing requests");

        }

        /// <summary>
        /// The attribute lets the compiler treat OnDependenciesReady as non-null after a true
        /// result. The answer is just a null check on that member, with nothing awaited.
        /// </summary>
        [MemberNotNullWhen(true, nameof(OnDependenciesReady))]
        public async Task<bool> PluginsInitializedAsync(CancellationToken ct)
        {
            return OnDependenciesReady is not null;
        }

        /// <summary>
        /// The base refresh runs first, so LogPluginAssemblyVersions sees the plugin set it has
        /// just loaded.
        /// </summary>
        protected override async Task UpdatePluginManagerAsync(CancellationToken ct)
        {
            await base.UpdatePluginManagerAsync(ct);
            LogPluginAssemblyVersions();
        }

        /// <summary>
        /// Applies the datatype active-state changes held in _datatypesWithPendingStateChanges. It
        /// stops early in two cases: while _isInitialized is false, leaving the entries for
        /// InitializeAsync to apply, and when nothing is pending.
        /// </summary>
        private async Task RedoPendingChangesAsync(CancellationToken ct)
        {
             _log.Trace("Redoing any pending changes...");

            if (_isInitialized == false)
            {
                _log.Trace($"TechHub Manager isn't initialized.  Pending changes will be redone when initialization is complete.");
                return;
            }

            if (_datatypesWithPendingStateChanges.Count == 0)
            {
                _log.Trace($"No pending changes");
                return;
            }

            // Metadata is fetched only for the pending datatype keys. The result is a materialized
            // list, and the device-filter query below runs over that list.
            List<DatatypeMetadataWithSource<IAlertDatatypeMetadata, IAlerter>> all = await GetMetadataForDatatypesAsync(_datatypesWithPendingStateChanges.Keys, ct);
            
            // From the pending datatypes, let's only keep those for which we have the corresponding hardware.
            var pendingWithHardwareMetadata = all.Where(m => _deviceFilter.IsAllowed(this, m));
            // Clearing the dictionary before the lazy filter is enumerated does not affect it,
            // because the filter reads `all`, not the dictionary. Datatypes the device filter
            // rejects are therefore dropped rather than kept for another attempt.
            _datatypesWithPendingStateChanges.Clear();
            _log.Trace($"Changing datatype state for {pendingWithHardwareMetadata.Count()} alerts");
            // Only the AlertDatatypeId of each allowed metadata entry is passed on to
            // SetDatatypesActiveStateAsync.
            await SetDatatypesActiveStateAsync(pendingWithHardwareMetadata.Select(m => m.Metadata.AlertDatatypeId), ct);
        }

         /// <summary>
         /// Rebuilds the in-memory request map from the stored custom alert requests. It then
         /// replaces the contents of _customAlertRequests and records the earliest expiry in
         /// _customAlertRequestsMinExpirationTicks.
         /// </summary>
         private async Task GetAllClientRequestsAsync(CancellationToken ct)
        {
            _log.Trace("Get all custom alert requests: Started");

            _analyticsDm.DisplayProperties();

            IEnumerable<CustomAlertRequest> customAlerts = await _analyticsDm.GetCustomAlertRequestsAsync(ct);
            
            _log.Trace($"Custom Alerts requests {customAlerts.Count()}");

            Dictionary<SubscriptionKey, List<CustomAlertRequest>> customRequests = new Dictionary<SubscriptionKey, List<CustomAlertRequest>>(SubscriptionKey.Comparer);

            // Stays at long.MaxValue when there are no requests. Otherwise it holds the smallest
            // DateExpiry in ticks: with expiries at 500 and 200 ticks, 200 is stored.
            long minRequestExpirationTicks = long.MaxValue;
            if(customAlerts.Any())
            {
                // Requests whose datatype has no plugin metadata are left out of the map by
                // AddClientRequestsAsync. The minimum expiry below is still taken over every
                // stored request, including those.
                customRequests = await AddClientRequestsAsync(customAlerts, ct);

                // Get the earliest expiry.
                minRequestExpirationTicks = customAlerts.Min(c => c.Expires).Ticks;
            }
           
            // Dictionary
            // [SubscriptionKey, requestsList]  SubscriptionKey-[(ClientRequest1, FilterCollection1), (ClientRequest2, FilterCollection2), ....]

            using (await _customAlertRequestsAccess.AcquireAsync(CancellationToken.None))
            {
                // The whole-map access is acquired with CancellationToken.None, so once the data
                // has been read the replacement is not abandoned halfway. Clearing and refilling
                // keeps the same dictionary instance that _customAlertRequestsAccess wraps, so no
                // stale entries survive and the wrapper still sees the live data.
                _customAlertRequests.Clear();
                foreach (var kvp in customRequests)
                {
                    _customAlertRequests[kvp.Key] = kvp.Value;
                }

                // Track the minimum request duration
                _customAlertRequestsMinExpirationTicks = minRequestExpirationTicks;
            }


            _log.Trace("Get all custom alert requests: Completed");
        }

         /// <summary>
        /// For each client request, separate out the FilterCollection locally
        /// so it can be shared by any other requests that have the same filters. The processing is limited
        /// to one thread in order to ensure the query is done only once.
        /// </summary>
        private async Task<Dictionary<SubscriptionKey, List<CustomAlertRequest>>> AddClientRequestsAsync(IEnumerable<CustomAlertRequest> crList, CancellationToken ct)
        {
            // With SubscriptionKey.Comparer, requests for the same datatype and item fall into one
            // list even when the key objects are different instances.
            Dictionary<SubscriptionKey, List<CustomAlertRequest>> crMap = new Dictionary<SubscriptionKey, List<CustomAlertRequest>>(SubscriptionKey.Comparer);

            // There should only be one Distinct FilterCollection, because we have given a FilterCollectionGuid
            using (await _lock.AcquireAsync(ct))
            {
                // The loop runs under _lock, so a concurrent UpdateActiveAlertersAsync, which
                // takes the same lock, cannot run in the middle of the grouping.
                foreach (var cr in crList)
                {
                    // A request whose datatype is unknown to the plugin manager is skipped with a
                    // warning and does not appear in the returned map.
                    var datatype = _pluginManager.GetDatatypeMetadata(cr.DatatypeId);
                    if (datatype == null)
                    {
                        _log.Warning($"Plugin for datatype {cr.DatatypeId} was not found.");
                        continue;
                    }
                    var subscriptionKey = new SubscriptionKey(cr.DatatypeId, cr.ItemId); 

                    // The first request for a key creates the list already holding it. The
                    // duplicate check below then finds it and continues, so it is not added twice.
                    // Example: A(key K, id 1), B(K, id 2), C(K, id 1) gives [A, B], because C
                    // repeats id 1.
                    if (!crMap.ContainsKey(subscriptionKey))
                    {
                        crMap[subscriptionKey] = new List<CustomAlertRequest>() { cr };
                    }

                    // prevent duplicates
                    if (crMap[subscriptionKey].Where(r=>r.RequestId == cr.RequestId).Any())
                        continue;

                    crMap[subscriptionKey].Add(cr);
                }
            }

            // Only keys that had at least one request with known metadata are present. An empty
            // input gives an empty map.
            return crMap;
        }

        [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Adhering to framework convention.]")]
        protected override async Task InitializeAsync(CancellationToken ct)
        {   
            // Base initialization comes first. Client requests are loaded next, and only then are
            // pending state changes redone; changes recorded while _isInitialized was false were
            // kept in _datatypesWithPendingStateChanges for this call.
            await base.InitializeAsync(ct);

            _log.Trace();
            await GetAllClientRequestsAsync(ct);
            // See if other plugins (like the EventLog Alerter) need to be re-started
            await RedoPendingChangesAsync(ct);


        }

        /// <summary>
        /// Nothing is released here. The request map and pending changes stay in memory across an
        /// uninitialize.
        /// </summary>
        protected override async Task UninitializeAsync(CancellationToken ct)
        {
            await Task.CompletedTask;
        }        

        /// <summary>
        /// Logs one line per discovered alerter with its name, plugin id and version.
        /// </summary>
        protected override void LogPluginInformation(IEnumerable<IAlerter> plugins)
        {
            foreach (var plugin in plugins)
            {
                _log.Info($"Found {plugin.Name} {plugin.PluginId} {plugin.Version}");
            }
        }

        /// <summary>
        /// Start a query on a separate thread. Listen in this separate thread for changes coming from the client as well.
        /// </summary>
        private async Task<IEnumerable<AlertTriggered>> ExecuteAlertPluginsAsync(CancellationToken ct)
        {
            // Runs alerter plugins through the base ExecutePluginsAsync using four callbacks: one
            // that supplies the plugins, a selector, a runner and an error handler.
            _log.Trace();
            return await ExecutePluginsAsync(async () => 
            {
                // Pending state changes are reapplied before the plugins are listed, so alerters
                // whose active state changed are in their new state when they run.
                await RedoPendingChangesAsync(ct); // Make pending changes again for restarting plugins to start alert processing
                var plugins = await GetPluginsAsync(ct);
                foreach (var plugin in plugins)
                {
                    _log.Trace($"Found {plugin.Name} {plugin.PluginId} {plugin.Version}");
                }
                return plugins;
            },
            (p) =>
            {
                _log.Trace($"AlerterId: {p.PluginId}");
                // The event log alerter only gets an extra trace line here; it is run by the same
                // runner as every other plugin.
                if (p.PluginId == EventlogAlerterDatatypeId)
                    _log.Trace($"AlerterId is EventLogAlarer: executing sync run: EventlogAlerterDatatypeId - {EventlogAlerterDatatypeId}");
                    
                // The selector accepts every plugin, so all plugins returned by GetPluginsAsync
                // are run.
                return true;
                },
            async (p, ct) => await p.RunAsync(ct),                                          // This method does everything synchronously for now
            (p, ex) => 
            {
                // A plugin's exception is logged with its name, id and version and then swallowed
                // by returning a completed task, so one failing plugin does not fail the batch.
                _log.Error($"An unhandled exception has occurred in plugin {p.Name} {p.PluginId} {p.Version}. Reason: {ex.Message}");
                return Task.CompletedTask;
            },
            ct);
        }

        [SuppressMessage("Performance", "CA1861:Constant array arguments are passed by parameter", Justification = "Already using static array")]
        public async Task RestartAlerterIfNeededAsync(IEnumerable<IAlertDatatypeMetadata> alertMetadata, CancellationToken ct)
        {
            // We only need to do this if we're restarting the EventLog plugin.
            if (alertMetadata.Any((m) => m.AlertDatatypeId == EventlogAlerterDatatypeId))
            {
                // The collection expression builds a one-element sequence, so only the event log
                // alerter's active state is reset, whatever else is in alertMetadata.
                await SetDatatypesActiveStateAsync([EventlogAlerterDatatypeId], ct);
            }
        }

        /// <summary>
        /// Sort the TechBases based on priority in plugin.dtp.json file 
        /// Execute the TechBases plugins based on dependency sequence and based on priority order
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        /// <returns>List of Dtp events</returns>
        private async Task<IEnumerable<AlertTriggered>> ExecuteTechBasesPluginsAsync(CancellationToken ct)
        {
            // Runs plugins the same way as ExecuteAlertPluginsAsync, but without redoing pending
            // changes. Only plugins that have datatype metadata and list the dashboard target are
            // selected.
            _log.Trace();

            return await ExecutePluginsAsync(async () => 
            {                
                return await GetPluginsAsync(ct);
            },
             (p) => { 
                
                //Fetch the TechBase alert metadata
                var metadata = _pluginManager.GetDatatypeMetadata(p.PluginId);
                                
                if (metadata  is null)
                {
                    return false;
                }

                // TD board generates alert based on techbase IDs instead of datatype ID. 
                int index = p.Alert.Targets.IndexOf(TargetConstants.Dashboard);

                // IndexOf returns -1 when TargetConstants.Dashboard is absent, so only plugins
                // that name the dashboard among their targets run.
                if (index > -1)
                {
                    _log.Trace($"Datatypeid:{p.PluginId} Target:{p.Alert.Targets[index]}");                    
                    return true;
                }

                return false;                
            },
            async (p, ct) => await p.RunAsync(ct),                                          // This method does everything synchronously for now
            (p, ex) => 
            {
                // Same handling as in ExecuteAlertPluginsAsync: the failure is logged and
                // processing continues with the other plugins.
                _log.Error($"An unhandled exception has occurred in plugin {p.Name} {p.PluginId} {p.Version}. Reason: {ex.Message}");
                return Task.CompletedTask;
            },
            ct);
        }

        /// <summary>
        /// All lookups are started at once and awaited together with Task.WhenAll. The array keeps
        /// the input order, and each entry carries its own id, so a null value shows which datatype
        /// had no analysis metadata.
        /// </summary>
        private async Task<KeyValuePair<DatatypeId, AnalysisMetadata?>[]> GetDataTypeAnalysisMetadataListAsync(IEnumerable<DatatypeId> datatypes, CancellationToken ct)
        {            
            return await Task.WhenAll(datatypes.Select(async dt => new KeyValuePair<DatatypeId, AnalysisMetadata?>(dt, await _pluginManager.GetDatatypeAnalysisMetadataAsync(dt, ct))));
        }
        /// <summary>
        /// Turns dependency suppliers into dependency samples grouped by info type. Suppliers
        /// without a Datatype are handled as collection suppliers and produce CollectionInfo
        /// samples; the others query stored analysis results and produce AnalysisInfo samples.
        /// </summary>
        private async Task<Dictionary<(Type, DatatypeId), List<DependencySample>>> ProcessSuppliersAsync(IEnumerable<DependencySupplier> suppliers, CancellationToken ct)
        {  

            List<DependencySample> collectionDependencySamples = [];
            List<DependencySample> analysisDependencySamples = [];
            Dictionary<(Type, DatatypeId), List<DependencySample>> dependencySamples = new Dictionary<(Type, DatatypeId), List<DependencySample>>();     
            // With no suppliers, an empty dictionary is returned before any metadata lookup. The
            // `!` only silences nullable warnings and performs no check.
            if (!suppliers!.Any())
            {
                _log.Trace($"No supplier to execute plugins.");
                return dependencySamples;
            }
            _log.Trace($"Supplier count: {suppliers!.Count()}. Plugin id: {suppliers!.First().Supplier.PluginId}");

            var metadatas = await GetDataTypeAnalysisMetadataListAsync(suppliers.Select(s => s.Supplier.PluginId), ct);
            // GetDataTypeAnalysisMetadataListAsync returns one entry per supplier id, so First
            // always finds a match. Suppliers sharing an id all get the same metadata.
            var pluginsWithAnalysisMetadata = suppliers.Select(s => (Supplier: s, Metadata: metadatas.First(m => m.Key == s.Supplier.PluginId).Value));
            // Cancellation is checked once, after the concurrent lookups, and not inside the loop
            // below.
            ct.ThrowIfCancellationRequested();
            
            foreach (var supplierInfo in pluginsWithAnalysisMetadata!)
            {
                // Suppliers whose datatype has no analysis metadata add no samples.
                if (supplierInfo.Metadata is null) continue;
                if (supplierInfo.Supplier.Datatype == null)
                {
                    _log.Debug($"Collection metadata input:{supplierInfo.Supplier} and metadata:{supplierInfo.Metadata}");

                    // Every key/value item from all of the supplier's collections is flattened
                    // into one list. Each item becomes a sample whose Data is the first element of
                    // its value.
                    var datatypeItems = supplierInfo.Supplier.Collections.SelectMany(x => x.Value).ToList();
                    _log.Debug($"Collection metadata datatypeItems:{datatypeItems.Count}");
                    var typedResults = datatypeItems
                                       .Select(kvp => new DependencySample()
                                       {
                                           Data = kvp.Value.First(),
                                           Id = 1,
                                           Error = null,
                                           SampleTime = DateTimeOffset.Now
                                       });

                    // Materializing the query fixes the samples. Otherwise each later enumeration
                    // would build new DependencySample objects with a fresh SampleTime.
                    typedResults = typedResults.ToList();
                    _log.Debug($"Collection metadata datatypeItems typedResults:{typedResults.Count()}");
                    _log.Debug($"Collection metadata datatypeItems typedResults 1:{typedResults.Select(v => v.Data as SampleData).Count()}");
                    // ToDictionary throws ArgumentException if two SampleData entries carry the
                    // same DatatypeId key. Entries that are not SampleData, or have no typed data,
                    // are skipped.
                    Dictionary<DatatypeId, IEnumerable<ICollectionDatatypeItem>>? datatypeItem = typedResults
                                   .Select(v => v.Data as SampleData)
                                   .Where(v => v != null && v.TypedDependencyData != null)
                                   .SelectMany(v => v!.TypedDependencyData)
                                   .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(x => x as ICollectionDatatypeItem)
                                   .Select(y => y!));
                    // A collection supplier names no datatype: its items go under its own id, the one its metadata was found by.
                    datatypeItem[supplierInfo.Supplier.Supplier.PluginId] = typedResults.Select(kvp => kvp.Data as ICollectionDatatypeItem)!;
                    Dictionary<DatatypeId, CollectionInfo> collectionInfo = [];
                    // Each datatype gets a CollectionInfo holding its item count and the sum of
                    // the item intervals, with a missing interval counting as 0. Example:
                    // intervals 100 ms, none and 250 ms give CollectionInfo(3, 350 ms).
                    collectionInfo = datatypeItem
                                     .Select(kvp => (kvp.Key, new CollectionInfo(kvp.Value.Count(), TimeSpan.FromMilliseconds(kvp.Value.Sum(x => x?.Interval?.TotalMilliseconds ?? 0)))))
                                     .ToDictionary(kvp => kvp.Key, kvp => kvp.Item2);
                    _log.Debug($"Analysis metadata datatypeItem count:{datatypeItem.Count}");
                                       
                    // One sample is made per datatype, each with Id 1, no error and the current
                    // time.
                    IEnumerable<DependencySample> typedResult = collectionInfo.Select(kvp => new DependencySample()
                    {
                        Data = kvp.Value,
                        Id = 1,
                        Error = null,
                        SampleTime = DateTimeOffset.Now
                    });
                    
                    // In this branch every Data is a CollectionInfo, so only the collection list
                    // grows and the AnalysisInfo filter below matches nothing.
                    var collectionResults = typedResult.Where(kv => kv.Data!.GetType() == typeof(CollectionInfo));
                    if (collectionResults != null)
                    {
                        collectionDependencySamples.AddRange(collectionResults);
                        _log.Debug($"Collection metadata collectionDependencySamples:{collectionDependencySamples.Count()}");
                    }

                    var analysisResults = typedResult.Where(kv => kv.Data!.GetType() == typeof(AnalysisInfo));
                    if (analysisResults != null)
                    {
                        analysisDependencySamples.AddRange(analysisResults);
                        _log.Debug($"Collection metadata analysisDependencySamples:{analysisDependencySamples.Count()}");
                    }

                }
                else
                {
                    // Analysis branch: the supplier names a datatype, and its stored analysis
                    // results for the supplier's time window become the input.
                    _log.Debug($"Analysis metadata input:{supplierInfo.Supplier} and metadata:{supplierInfo.Metadata}");

                    var datatypeItems = supplierInfo.Supplier.Datatype;
                    _log.Debug($"Analysis metadata datatypeItems:{datatypeItems}");
                    var dependencyProcesses = supplierInfo.Metadata.DependencyRules;
                    _log.Debug($"Analysis metadata dependencyProcesses:{dependencyProcesses.Count()}");
                    // The request includes AnalysisItemId only when the supplier's RequestId has
                    // an ItemId. FromTime, ToTime and RequestId must all be set, because reading
                    // Value on an empty nullable throws InvalidOperationException.
                    var analysisResult = supplierInfo.Supplier.RequestId!.Value.ItemId is null ? 
                                                _analyticsDm.GetAnalysisResultAsync(new AnalysisResultRequest() { DatatypeId = (DatatypeId)supplierInfo.Supplier.Datatype!, FromTime = supplierInfo.Supplier.FromTime!.Value, ToTime = supplierInfo.Supplier.ToTime!.Value }, ct) : 
                                                _analyticsDm.GetAnalysisResultAsync(new AnalysisResultRequest() { DatatypeId = (DatatypeId)supplierInfo.Supplier.Datatype!, AnalysisItemId = supplierInfo.Supplier.RequestId!.Value.ItemId!.Value, FromTime = supplierInfo.Supplier.FromTime!.Value, ToTime = supplierInfo.Supplier.ToTime!.Value }, ct);
                    // Only the Data of each returned analysis item is kept, in a list, so it can
                    // be read twice below.
                    var datatypeItemAnalysisInput = (await analysisResult)
                                                     .Select(result => result.AnalysisItem.Data).ToList();

                    _log.Debug($"Analysis metadata analysisResult:{datatypeItemAnalysisInput.Count}");
                    Dictionary<DatatypeId, IEnumerable<IAnalysisDatatypeItem>> datatypeItemAnalysis = [];
                    Dictionary<DatatypeId, AnalysisInfo> analysisInfo = [];
                    // Same flattening as in the collection branch, and the same ArgumentException
                    // applies if two entries share a DatatypeId key.
                    datatypeItemAnalysis = datatypeItemAnalysisInput
                                           .Select(v => v as SampleData)
                                           .Where(v => v != null && v.TypedDependencyData != null)
                                           .SelectMany(v => v!.TypedDependencyData)
                                           .ToDictionary(kvp => kvp.Key, kvp => kvp.Value
                                           .Select(x => x as IAnalysisDatatypeItem)!)!;
                    datatypeItemAnalysis[supplierInfo.Supplier.Datatype!] = datatypeItemAnalysisInput.Select(kvp => kvp as IAnalysisDatatypeItem)!;
                    // Each datatype gets an AnalysisInfo built from the calendar dates of its
                    // items' FromTime. Example: items from 09:00 and 17:00 on the same day both
                    // contribute that one date value.
                    analysisInfo = datatypeItemAnalysis.Select(kvp => (kvp.Key, new AnalysisInfo(kvp.Value.Select(x => x.FromTime.ToDateOnly()))))
                                   .ToDictionary(kvp => kvp.Key, kvp => kvp.Item2);
                    _log.Debug($"Analysis metadata datatypeItemAnalysis count:{datatypeItemAnalysis.Count}");                                    

                    IEnumerable<DependencySample> typedResult = analysisInfo.Select(kvp => new DependencySample()
                    {
                        Data = kvp.Value,
                        Id = 1,
                        Error = null,
                        SampleTime = DateTimeOffset.Now
                    });
                    
                    // Here every Data is an AnalysisInfo, so the CollectionInfo query is empty and
                    // only the analysis list receives samples.
                    var collectionResults = typedResult.Where(kv => kv.Data!.GetType() == typeof(CollectionInfo));
                    _log.Debug($"CollectionResults :{collectionResults.Count()}");
                    if (collectionResults != null)
                    {
                        if(collectionDependencySamples != null) collectionDependencySamples.AddRange(collectionResults);
                    }
                    var analysisResults = typedResult.Where(kv => kv.Data!.GetType() == typeof(AnalysisInfo));
                    _log.Debug($"AnalysisResults :{analysisResults.Count()}");
                    if (analysisResults != null)
                    {
                        if(analysisDependencySamples != null) analysisDependencySamples.AddRange(analysisResults);
                    }
                }
            }
            _log.Debug($"analysisDependencySamples :{analysisDependencySamples!.Count()}");
            // An entry is added only when its list is non-empty, and its key pairs the info type
            // with a freshly generated Guid as the DatatypeId part. Keys therefore never repeat
            // between calls. Example: two AnalysisInfo samples and none of the other type give one
            // dictionary entry.
            if (analysisDependencySamples.Count!=0) dependencySamples.Add((typeof(AnalysisInfo), Guid.NewGuid()), analysisDependencySamples);
            _log.Debug($"collectionDependencySamples :{collectionDependencySamples!.Count()}");            
            if (collectionDependencySamples.Count!=0) dependencySamples.Add((typeof(CollectionInfo), Guid.NewGuid()), collectionDependencySamples);

            return dependencySamples;
        }

        /// <summary>
        /// Logs the alert datatype and hands the whole query to the base implementation.
        /// </summary>
        private async Task<Dictionary<(Type, DatatypeId), List<DependencySample>>> QueryDependenciesAsync(IAlertDatatypeMetadata metadata, CancellationToken ct)
        {
            _log.Trace($"AlertMetadata:{metadata.AlertDatatypeId}.");
            return await base.QueryDependenciesAsync(metadata, ct);
        }

        /// <summary>
        /// Passes the techbase straight to the data manager, which stores its refresh time.
        /// GetTechBasesAsync uses this to stamp the refresh set after yielding it.
        /// </summary>
        public async Task SetTechBaseRefreshDatetimeAsync(TechBase tb, CancellationToken ct)
        {
            _log.Trace();

            await _analyticsDm.SetTechBaseRefreshDatetimeAsync(tb, ct);
        }

        /// <summary>
        /// Returns whatever refresh datetime the data manager holds; null is passed through
        /// unchanged.
        /// </summary>
        public async Task<DateTime?> GetTechBaseRefreshDatetimeAsync(CancellationToken ct)
        {            
            return await _analyticsDm.GetTechBaseRefreshDatetimeAsync(ct);
        }

        /// <summary>
        /// Moves profiles in ChangeRequested state to Adding when ProfileId is empty and to Setting
        /// otherwise, and writes them through the data manager. Security alerter profiles and
        /// collection profiles are handled in separate loops.
        /// </summary>
        private async Task UpdateConfigurationProfileFromRequests(IEnumerable<IConfigurationProfile> profiles, CancellationToken ct)
        {
            _log.Trace("UpdateConfigurationProfileFromRequests: start");

            //only process profiles that ARE IN CHANGE REQUEST state
            IEnumerable<IConfigurationProfile>? changedProfiles = profiles?.Where(p => p.State == ProfileState.ChangeRequested);

            if(changedProfiles is null)
            {
                _log.Trace("UpdateConfigurationProfileFromRequests: no profiles to process");
            }

            IEnumerable<IDataTypeAlerterProfile> securityProfiles = changedProfiles?.OfType<IDataTypeAlerterProfile>().Where(profile => {
                // Settings that are not a Dictionary<string, object> become null. The null is
                // serialized as the JSON literal null and deserializes to a null meta, so the
                // profile is not counted as security.
                Dictionary<string, object>? psettings = profile.Settings as Dictionary<string, object>;
                string json = JsonSerializer.Serialize<Dictionary<string, object>>(psettings);

                IDataTypeAlerterProfile? meta = JsonSerializer.Deserialize<DataTypeAlerterProfile>(json);
                
                // The category comparison is exact and case-sensitive, so a category of "security"
                // does not match.
                return meta?.AlertCategory == "SECURITY";
            }).ToList() ?? [];


            if(securityProfiles is null)
            {
                _log.Trace("UpdateConfigurationProfileFromRequests: no security profiles to process");
                return;
            }

            foreach (IDataTypeAlerterProfile p in securityProfiles)
            {
                _log.Trace($"Processing Security profile: {p.DatatypeId}");

                // Example: a profile with an empty ProfileId becomes Adding, and one with an
                // existing ProfileId becomes Setting. The data manager sees the new state in the
                // write below.
                p.State = p.ProfileId.IsEmpty ? ProfileState.Adding : ProfileState.Setting;

                _log.Trace($"setting Security profile: {p.State}({(int)p.State}) {p.DatatypeId} {p.ProfileId} {p.Name}");
                await _analyticsDm.SetConfigurationProfilesAsync(securityProfiles, ct);
                _log.Trace($"set Security profile: {p.State}({(int)p.State}) {p.DatatypeId} {p.ProfileId} {p.Name}");
                _log.Trace($"Security profile processed: {p.DatatypeId}");
            }



            var collectionProfiles = changedProfiles!.OfType<IDataTypeCollectionProfile>().ToList();

            if(collectionProfiles is null)
            {
                _log.Trace("UpdateConfigurationProfileFromRequests: no collection profiles to process");
            }


            // now set the state from change requested to etiher adding, setting, or removing
            foreach (IDataTypeCollectionProfile p in collectionProfiles!)
            {

                _log.Trace($"Processing profile: {p.DatatypeId}");

                // Same state rule as for security profiles, applied to every collection profile
                // that was in ChangeRequested state.
                p.State = p.ProfileId.IsEmpty ? ProfileState.Adding : ProfileState.Setting;

                _log.Trace($"setting profile: {p.State}({(int)p.State}) {p.DatatypeId} {p.ProfileId} {p.Name}");
                await _analyticsDm.SetConfigurationProfilesAsync(collectionProfiles, ct);
                _log.Trace($"set profile: {p.State}({(int)p.State}) {p.DatatypeId} {p.ProfileId} {p.Name}");

                _log.Trace($"Profile processed: {p.DatatypeId}");

            }

            foreach (IDataTypeAlerterProfile p in securityProfiles)
            {
                _log.Trace($"Processing Security profile: {p.DatatypeId}");

                p.State = p.ProfileId.IsEmpty ? ProfileState.Adding : ProfileState.Setting;

                _log.Trace($"setting Security profile: {p.State}({(int)p.State}) {p.DatatypeId} {p.ProfileId} {p.Name}");
                await _analyticsDm.SetConfigurationProfilesAsync(securityProfiles, ct);
                _log.Trace($"set Security profile: {p.State}({(int)p.State}) {p.DatatypeId} {p.ProfileId} {p.Name}");
                _log.Trace($"Security profile processed: {p.DatatypeId}");
            }

            _log.Trace("UpdateConfigurationProfileFromRequests: end");
        }

        /// <summary>
        /// Evaluates AutoGen alerts. It filters the metadata by type and device support, restarts
        /// the event log alerter if needed, and updates profiles before running the suppliers, so
        /// the suppliers run with the profile states just set.
        /// </summary>
        public async Task<AlertTriggered[]> EvaluateAutoGenAlertsAsync(CancellationToken ct)
        {
            _log.Trace();
            // Emptied so results from a previous evaluation are not returned again.
            _autogenResults.Clear();

            IEnumerable<IAlertDatatypeMetadata> metadatas = await GetAllDatatypeMetadataAsync(ct);
            var changedProfiles = await _analyticsDm.GetConfigurationProfilesAsync(ProfileState.ChangeRequested, ct);
            // Only metadata of AlertType.AutoGen is evaluated here; Support and TechBase alerts
            // have their own methods.
            IEnumerable<IAlertDatatypeMetadata> autogenMetadata = metadatas.Where(m => m.AlertType == Metadata.Interfaces.AlertType.AutoGen);
            // Datatypes the device filter rejects are excluded before anything runs. This query is
            // lazy and is re-evaluated by each consumer below.
            var deviceFilteredAlerts = autogenMetadata.Where(m => _deviceFilter.IsAllowed(this, m.DatatypeId));

            await RestartAlerterIfNeededAsync(deviceFilteredAlerts, ct);

            // Change-requested profiles are moved to Adding or Setting before the suppliers run.
            await UpdateConfigurationProfileFromRequests(changedProfiles, ct);

            ExecutingPlugins.Clear();
            // Only dependency rules with Subscription retrieval are passed on.
            // ExecuteSuppliersAsync writes the triggered alerts into _autogenResults.
            await ExecuteSuppliersAsync(deviceFilteredAlerts.SelectMany(m => m.DependencyRules.Where(d => d.RetrievalOptions == RetrievalOptions.Subscription)), _autogenResults, ct);

            _log.Trace($"Finished processing. Returning {_autogenResults.Count} events");
            // ToArray returns a copy, so the next call's Clear does not change what this caller
            // received.
            return _autogenResults.ToArray();
        }

        /// <summary>
        /// Same sequence as EvaluateAutoGenAlertsAsync, but for metadata of AlertType.Support, with
        /// results gathered in _customResults.
        /// </summary>
        public async Task<AlertTriggered[]> EvaluateCustomAlertsAsync(CancellationToken ct)
        {
            _log.Trace();
            _customResults.Clear();

            IEnumerable<IAlertDatatypeMetadata> metadatas = await GetAllDatatypeMetadataAsync(ct);
            var changedProfiles = await _analyticsDm.GetConfigurationProfilesAsync(ProfileState.ChangeRequested, ct);
            // AlertType.Support selects the custom alerts; the device filter below is applied
            // exactly as for AutoGen.
            IEnumerable<IAlertDatatypeMetadata> customMetadata = metadatas.Where(m => m.AlertType == Metadata.Interfaces.AlertType.Support);
            var deviceFilteredAlerts = customMetadata.Where(m => _deviceFilter.IsAllowed(this, m.DatatypeId));

            await RestartAlerterIfNeededAsync(deviceFilteredAlerts, ct);

            await UpdateConfigurationProfileFromRequests(changedProfiles, ct);

            ExecutingPlugins.Clear();
            // Only Subscription-retrieval rules of the allowed Support alerts are run, and their
            // results are added to _customResults.
            await ExecuteSuppliersAsync(deviceFilteredAlerts.SelectMany(m => m.DependencyRules.Where(d => d.RetrievalOptions == RetrievalOptions.Subscription)), _customResults, ct);

            _log.Trace($"Finished processing. Returning {_customResults.Count} events");
            // The returned array is a copy of _customResults taken after this run's suppliers have
            // finished.
            return _customResults.ToArray();
        }


        /// <summary>
        /// Refreshes the plugin manager, replaces the pending state map with the active alerts
        /// reported by the data manager, and then applies the changes that have device support.
        /// </summary>
        public async Task UpdateActiveAlertersAsync(CancellationToken ct)
        {
            _log.Trace();
            // Make sure we're initialized
            await UpdatePluginManagerAsync(ct);

            // Get a list of active alerts from the Analytics Data Manager
            IEnumerable<ActiveAlert> alerts = await _analyticsDm.GetActiveAlertsAsync(ct);

            using (await _lock.AcquireAsync(ct))
            {
                // The map is replaced under _lock, so AddClientRequestsAsync, which takes the same
                // lock, never runs during the swap. ToDictionary throws ArgumentException if two
                // active alerts share an AlertDatatypeId.
                _datatypesWithPendingStateChanges = alerts.ToDictionary(da => da.AlertDatatypeId, da => da.IsActive);
            }

            // Change any datatypes for which we have device support.
            await RedoPendingChangesAsync(ct);
        }

        /// <summary>
        /// Get TechBases for which alert is to be executed
        /// </summary>        
        /// <param name="ct">Token to indicate if the task gets cancelled</param>
        /// <returns>Collection of TechBases whose alert is expected to run</returns>
        private async IAsyncEnumerable<TechBase> GetTechBasesAsync([EnumeratorCancellation] CancellationToken ct)
        {            
            // A fixed set of six techbases is always yielded first. dChangeList follows when the
            // data manager counts at least one change list, and the refresh set follows when the
            // refresh interval has elapsed.
            yield return TechBase.dAgent;
            yield return TechBase.dBios;
            yield return TechBase.dEC;
            yield return TechBase.dLifeCycleController;
            yield return TechBase.dOS;
            yield return TechBase.dThermal;

            await Task.CompletedTask;

            //Get the changelists count
            int countChangeLists = await _analyticsDm.GetChangeListsCountAsync(ct);
            
            // Return all if count is greater than zero
            if (countChangeLists > 0)
            {
                // Return changelists id
                yield return TechBase.dChangeList;
            }
            
            // Check if time has elapsed 
            long seconds = _analyticsDm.GetTechBaseRefreshInterval(ct);

            // The interval in seconds comes from the data manager. When HasElapsedAsync reports it
            // elapsed, dConfig, dHardware and dSecurity are also yielded.
            if (await _dateTimeNotificationService.HasElapsedAsync(refreshInterval : seconds, ct : ct))
            {
                _log.Trace("ALert Manager Refreashed ....");
                // Return  techbases with refresh set to true
                yield return TechBase.dConfig;
                yield return TechBase.dHardware;
                yield return TechBase.dSecurity;                
            
                // These stamps run only after the consumer has asked for items past the last
                // yield, as with any iterator. EvaluateTechBasesAsync enumerates the whole
                // sequence, so the refresh times are recorded once per elapsed interval.
                await  SetTechBaseRefreshDatetimeAsync(TechBase.dConfig, ct);
                await  SetTechBaseRefreshDatetimeAsync(TechBase.dHardware, ct);
                await  SetTechBaseRefreshDatetimeAsync(TechBase.dSecurity, ct);
            }
        }

        /// <summary>
        /// Evaluates TechBase alerts. Only alerts that pass the device filter and whose datatype
        /// matches a techbase yielded by GetTechBasesAsync are kept, and those alerts'
        /// TechBase-retrieval dependency rules are run into _results.
        /// </summary>
        public async Task<AlertTriggered[]> EvaluateTechBasesAsync(CancellationToken ct)
        {
            _log.Trace();
            // Emptied so results from a previous evaluation are not returned again.
            _results.Clear();
          
            IEnumerable<IAlertDatatypeMetadata> metadatas = await GetAllDatatypeMetadataAsync(ct);
            // Nothing runs yet: the iterator body, including its data manager calls and refresh
            // stamps, runs only during the await foreach below.
            IAsyncEnumerable<TechBase> techbaseList = GetTechBasesAsync(ct);
            var changedProfiles = await _analyticsDm.GetConfigurationProfilesAsync(ProfileState.ChangeRequested, ct);
            _log.Trace($"Total metadata count :{metadatas.Count()}##");
            //filter Alerts ( For example :Techbase alert metadata)
            IEnumerable<IAlertDatatypeMetadata> techbaseMetadata = metadatas.Where(m => m.AlertType == Metadata.Interfaces.AlertType.TechBase);
            _log.Trace($"techbase metadata count :{techbaseMetadata.Count()}##");
            // Device filtering uses the datatype id, the same as for the other alert types.
            var deviceFilteredAlerts = techbaseMetadata.Where(m => _deviceFilter.IsAllowed(this, m.DatatypeId));
            
            // We could move this logic to the metadata filter within the analytics data access library
            // but that's a lot of redundancy and basically a one time operation.
            List<TechBase> datatypesWithoutIds = [];           
            // Collects every techbase yielded in this run so it can be recorded in
            // _executedTechBases below.
            List<TechBase> refreshableTechBases = [];

            // Maps each yielded techbase's Guid to the techbase. It is used to keep matching alert
            // datatypes and to check each rule's DependentDatatypeId.
            Dictionary<Guid, TechBase?> techbaseIds = [];
            // Get TechBase list which has changed upstream
            // This applies to AlertType.TechBase only
            await foreach (var techbase in techbaseList)
            {
                _log.Trace($"TechBase: {techbase.GetDescription()}");
                refreshableTechBases.Add(techbase);
                // Assignment rather than Add, so a techbase yielded twice only overwrites its own
                // entry.
                techbaseIds[techbase.GetTechBaseGuid()] = techbase;
            }
            _log.Trace($"techbaseIds count :{techbaseIds.Count()}##");
            foreach (var alert in deviceFilteredAlerts)
            {
                _log.Trace($"TechBase metadata :{alert?.DatatypeId}");
            }
            
            // Filter only the datatypes that match TechBase Datatype IDs
            deviceFilteredAlerts = deviceFilteredAlerts.Where(d => techbaseIds.TryGetValue(d.DatatypeId, out TechBase? tb));
            // deviceFilteredAlerts is now a chain of lazy filters that keeps only alerts whose
            // DatatypeId is a key of techbaseIds. Every Count or foreach re-runs the device filter
            // as well.
            _log.Trace($"Filtered techbase metadata :{deviceFilteredAlerts.Count()}##");
            foreach (var alert in deviceFilteredAlerts)
            {
                _log.Trace($"TechBase metadata filtered :{alert?.DatatypeId}");
            }
            // make a list of datatypes to retrieve.
            _datatypesToRetrieve.Clear();
            // For each changed collection profile, the datatypes registered for its techbase by
            // ProcessMetadata are added to _datatypesToRetrieve. A profile whose DatatypeId is no
            // techbase names nothing to retrieve.
            foreach (IDataTypeCollectionProfile p in changedProfiles.OfType<IDataTypeCollectionProfile>())
            {
                var techBaseItemsToRetrieve = _techBaseGuidsToDatatypeIds.GetValueOrDefault(p.DatatypeId) ?? [];
                _datatypesToRetrieve.AddRange(techBaseItemsToRetrieve);
            }

            // The event log alerter is restarted only if it is among the filtered TechBase alerts.
            await RestartAlerterIfNeededAsync(deviceFilteredAlerts, ct);

            ExecutingPlugins.Clear();
            
            // The retrieval list above is built from the profiles as fetched. Their states are
            // changed only here, just before the suppliers run.
            await UpdateConfigurationProfileFromRequests(changedProfiles, ct);

            // A new Guid key always makes TryAdd succeed, so each run's techbase list is stored
            // alongside earlier ones instead of replacing them.
            _ = _executedTechBases.TryAdd(Guid.NewGuid(), refreshableTechBases);
            
            // Executes the techbase alerts for techbase which have met the refresh condition                          
            await ExecuteSuppliersAsync(deviceFilteredAlerts.SelectMany(m =>m.DependencyRules.Where(d=>(d.RetrievalOptions == RetrievalOptions.TechBase ) && (techbaseIds.ContainsKey(d.DependentDatatypeId)))), _results , ct);
            

            // The suppliers receive only TechBase-retrieval rules whose DependentDatatypeId is one
            // of this run's techbase Guids, and they add their alerts to _results.
            _log.Trace($"Finished processing. Returning {_results.Count} events ");
            return _results.ToArray();
        }

        /// <summary>
        /// Sends an event to the cloud notification service, which in turn
        /// will send the event to any registered clients subscribed to that cloud event. The list of received events is cleared after resolution.
        /// </summary>
        /// <param name="clientRequestHandlerId">Specify which client request handler will receive this event.
        /// You will need to request the registered client request handlers from the SDK to map this value to a human-readable identifier.</param>
        /// <param name="currentAlerts">A list of the alerts for which the event will be generated.</param>
        /// <param name="ct">Cancellation token</param>
        public async Task SendAlertEventAsync(ClientRequestHandlerId clientRequestHandlerId, IEnumerable<AlertTriggered> currentAlerts, CancellationToken ct) => await NotifyRegisteredClientsAsync(currentAlerts, clientRequestHandlerId, Assembly.GetEntryAssembly()?.GetName().Version, ct);

        [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments")]
        public override IAlertDatatypeMetadata DeserializeMetadata(string json)
        {
            // After base deserialization, the metadata's subscription dependencies are scanned so
            // the techbases they name map back to this datatype.
            IAlertDatatypeMetadata metadata = base.DeserializeMetadata(json);
            return ProcessMetadata(metadata);
        }

        [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments")]
        private IAlertDatatypeMetadata ProcessMetadata(IAlertDatatypeMetadata metadata)
        {
            // Using a set means a techbase named by several rules of the same metadata is
            // registered only once for it.
            var techbaseIds = new HashSet<TechBase>();

            // Only Subscription rules whose DatatypeId equals DatatypeId.Empty are examined, and
            // each one is round-tripped through the serializer to read it as a
            // SubscriptionBasedDependency.
            foreach (var item in metadata.DependencyRules!.Where(m => m.RetrievalOptions == RetrievalOptions.Subscription && m.DatatypeId == DatatypeId.Empty))
            {
                string json = _serializationFactory.Serialize(item);
                // A rule that cannot be read as a SubscriptionBasedDependency is skipped without
                // an error.
                if (_serializationFactory.TryDeserialize<SubscriptionBasedDependency>(json, out var dependency, out _) == false)
                    continue;

                // Missing collection options or techbase ids contribute an empty set, so such a
                // rule adds nothing.
                techbaseIds.UnionWith(dependency!.Filter!.AlertCollectionOptions?.TechBaseIds?.ToTechBases() ?? []);               
            }

            foreach (TechBase techbase in techbaseIds)
            {
                // Adds this datatype to each named techbase's list. The indexer throws
                // KeyNotFoundException if _techBaseGuidsToDatatypeIds has no entry for that techbase
                // Guid.
                _techBaseGuidsToDatatypeIds[techbase.GetTechBaseGuid()].Add(metadata.DatatypeId);
            }
            return metadata;
        }

        protected override IAsyncEnumerable<IAlerter> GetPluginsForResults(IEnumerable<AlertTriggered> results, CancellationToken ct)
        {
            // Distinct removes equal results before their alert datatype ids are taken. Different
            // results that share an alert datatype still yield that id more than once.
            IEnumerable<DatatypeId> datatypeIds = results.Distinct().Select(r => r.Alert.AlertMetadata.AlertDatatypeId);
            // One PluginFilter is built per datatype id, and the plugin manager returns the
            // matching alerters as an async sequence.
            return _pluginManager.GetPluginsAsync(datatypeIds.Select(id => new PluginFilter(id)), ct);
        }

        /// <summary>
        /// Collects the distinct non-null alert locations in first-seen order and then gives every
        /// alert the full list. Example: locations L1, L2, L1 and none give [L1, L2]; the alert
        /// without a location gets a location created from that list.
        /// </summary>
        public IEnumerable<AlertLocation> GetUniqueAlertLocations(IEnumerable<AlertTriggered> alerts)
        {
            var locations = alerts.Where(a => a.Alert is not null).Select(a => a.Alert.AlertMetadata.AlertLocation);
            List<AlertLocation> locationList = new List<AlertLocation>();

            foreach(AlertLocation location in locations.OfType<AlertLocation>())
            {
                // Contains uses the type's equality, so equal locations from different alerts are
                // stored once. Each check scans the list built so far.
                if((location != null) && (locationList.Contains(location) == false))
                {
                    locationList.Add(location);
                }
            }

            foreach(AlertTriggered alert in alerts.Where(a => a.Alert is not null))
            {

                // Alerts are changed in place: an existing location is copied with the shared
                // list, and a missing one is created from it.
                alert.Alert.AlertMetadata.AlertLocation = alert.Alert.AlertMetadata.AlertLocation?.With(locationList: locationList) 
                    ?? AlertLocation.CreateFromLocationList(locationList);
            }

            return locationList;
        }

        [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments")]
        protected override IEnumerable<AlertTriggered> FilterAllowableResultsForSending(IEnumerable<AlertTriggered> results)
        {
            // Builds the list of results allowed to be sent. AutoGen and TechBase alerts always
            // pass, Support alerts pass only when they target the result, and results without an
            // Alert or of any other type are dropped.
            List<AlertTriggered> returnList = new List<AlertTriggered>();
            foreach(AlertTriggered result in results)
            {
                if(result.Alert != null)
                {
                    switch(result.Alert.AlertMetadata.AlertType)
                    {
                        // AutoGen alerts are allowed
                        case Metadata.Interfaces.AlertType.AutoGen:
                            returnList.Add(result);
                            break;

                        // TechBase alerts that match techbase refresh condition 
                        case Metadata.Interfaces.AlertType.TechBase:                            
                            returnList.Add(result);
                            break;

                        // Support alerts that match target of result are included
                        case Metadata.Interfaces.AlertType.Support:
                            // A Support alert is sent only when its targets contain
                            // TargetConstants.Result; otherwise it is dropped.
                            if(result.Alert.Targets.Contains(TargetConstants.Result))
                                returnList.Add(result);
                            break;

                        // default is to reject the result
                        default:
                        // Any other alert type is rejected.
                        break;                       
                                          
                    }
                }
            }

            // Called for its side effect: every returned alert gets the merged location list. The
            // list itself is only logged below.
            IEnumerable<AlertLocation> locations = GetUniqueAlertLocations(returnList);

            foreach(AlertLocation location in locations)
            {
                _log.Trace($"{location}");
            }

            return returnList;            
        }

        /// <summary>
        /// Have a flag to indicate presence of alerts and retain it until
        /// the next state change
        /// </summary>
        bool hasAlerts = false;
        /// <summary>
        /// Reads the single alert-existence item from the connectivity state's analysis result. The
        /// hasAlerts flag is updated for the next call, the alerts to clear are removed from the
        /// caller's results, and a hidden ActiveState is always returned.
        /// </summary>
        private async Task<ActiveState> CheckForAlertPresenceAsync(ConnectivityState connectivityState, List<AlertTriggered> results, CancellationToken ct)
        {
            // The analysis result for AlerterDatatypeId must be present; without it the method
            // throws instead of guessing the state.
            Tuple<DatatypeId, ISampleData>? analysisResults = connectivityState.GetAnalysisResult(AlerterDatatypeId);

            if (analysisResults == null)
            {
                throw new AlertsException($"{AlerterDatatypeId} is missing from collected analysis data. Cannot proceed.");
            }

            _log.Trace($"Status AnalysisResult: {analysisResults.Item1}");
            
            // Make sure there's only one.
            if (analysisResults.Item2.TypedDependencyData.Count != 1)
            {
                // Exactly one typed dependency entry is required. Zero or several entries throw
                // AlertsException with the actual count.
                throw new AlertsException($"{AlerterDatatypeId} data expected to have one element. AlarertId:{analysisResults.Item1} data.Count:{analysisResults.Item2.TypedDependencyData.Count} Cannot proceed.");
            }

            KeyValuePair<DatatypeId, IEnumerable<IDatatypeItem>> kvp = analysisResults.Item2.TypedDependencyData.First();

            IEnumerable<IAlertExists>? data = kvp.Value?.OfType<IAlertExists>();

            // A null value gives a null data, which is not 1, so it takes this path too. Anything
            // other than exactly one IAlertExists item resets hasAlerts and returns hidden without
            // throwing.
            if (data?.Count() != 1)
            {
                _log.Trace($"{kvp.Key} data must contain only one element.");
                hasAlerts = false;
                return ActiveState.CreateHidden();
            }

            IAlertExists alertExists = data.First();

            // One-shot flag: after the synchronous alerts are filtered once it is reset, so later
            // calls skip this step until it is set again.
            if (_clearSynchronousAlertsOnStateChange)
            {
                _log.Trace($"Clear synchronous alerts on state change - results.currentAlerts.count.before: {results.Where(a => a.Alert != null && a.Alert.PreventSynchronousState==false).Count()}");
                results.RemoveAll(a => !(a.Alert == null || a.Alert.PreventSynchronousState==true));
                _log.Trace($"Clear synchronous alerts on state change - results.currentAlerts.count.after: {results.Where(a => a.Alert != null && a.Alert.PreventSynchronousState==false).Count()}");

                _clearSynchronousAlertsOnStateChange = false;
            }

            // clear the result of all alerts which have not been specified for synchronous state change
            // for the fact that we are moving to a steady state
            switch(alertExists.AlertState)
            {
                // NoAlert after a previous AlertsPresent keeps only results without an Alert or
                // with PreventSynchronousState set. NoAlert without a previous alert keeps only
                // results without an Alert. Either way the flag ends up false.
                case AlertState.NoAlert:
                // clear the alerts only when there was an alert previously
                if (hasAlerts == true)
                    {
                        _log.Trace($"Clear asynchronous alerts on state change - results.currentAlerts.count.before: {results.Where(a => a.Alert != null).Count()}");
                        results.RemoveAll(a => !(a.Alert == null || a.Alert.PreventSynchronousState==true));
                        _log.Trace($"Clear asynchronous alerts on state change - results.currentAlerts.count.after: {results.Where(a => a.Alert != null).Count()}");
                    }
                    else
                    {
                        _log.Trace($"No Alert key present - results.currentAlerts.count.before: {results.Where(a => a.Alert != null).Count()}");
                        results.RemoveAll(a => a.Alert != null);
                        _log.Trace($"No Alert key present - results.currentAlerts.count.after: {results.Where(a => a.Alert != null).Count()}");

                    }
                    hasAlerts = false;
                    break;

                // Only the flag is recorded, so the next NoAlert can tell that alerts were present
                // before.
                case AlertState.AlertsPresent:
                    hasAlerts = true;
                    break;

                // Any other state leaves hasAlerts as it was.
                default:
                break;

            }

            // We no longer need to track our clients because the
            // ConnectivityState takes care of that for us.

            return ActiveState.CreateHidden();
        }

        /// <summary>
        /// Given the current location and the current list of alerts, use the alert location to switch
        /// across different target characteristics
        /// </summary>
        /// <param name="alertLocation">Current alert location</param>
        /// <param name="currentAlerts">Alerts identified for execution</param>
        /// <returns>Updated alert location or null</returns>
        private AlertLocation? DetermineAlertLocation(AlertLocation? alertLocation, ref List<AlertTriggered> currentAlerts)
        {
            // A null location is returned unchanged, and the caller's list is not touched in that
            // case.
            if (alertLocation is null)
                return alertLocation;

            #pragma warning disable IDE0010
            switch(alertLocation)
            {
                // The OS version is read again on every Windows request and kept in _osInfo. The
                // first case whose pattern and guard both match decides the result.
                case { IsWindowsRequest: true }:
                    _osInfo = _operatingSystemInfo.GetOSVersion();
                        switch ((_osInfo.OsType, _osInfo.OSMajorVersion, _osInfo.OsBuildNum))
                        {
                            // Example: WindowsWkstn, major 10, build 19045 matches here and gets
                            // AgentType.FullUi. Major 10 with build 17000 matches no case and
                            // falls to the default null. Major 11 with build 22000 also gets null,
                            // because its case needs at least 22621.
                            case (WindowsOsType.WindowsWkstn, 10, var buildNum) when buildNum is >= 18363:
                                return alertLocation.Value with { Agent = AgentType.FullUi };
                            case (WindowsOsType.WindowsWkstn, 7 or 8, var buildNum) when buildNum is >= 7600:
                                return alertLocation.Value with { Agent = AgentType.FullUi };
                            case (WindowsOsType.WindowsWkstn, >= 11, var buildNum) when buildNum is >= 22621:
                                return alertLocation.Value with { Agent = AgentType.FullUi };
                            case (WindowsOsType.WindowsServer, >=2019, var buildNum) when buildNum is >= 17763:
                                // The server case clears the caller's list through the ref
                                // parameter as well as returning null. The default case returns
                                // null but leaves the list untouched.
                                currentAlerts.Clear(); // remove all the items 
                                return null;
                            default:
                                return null;
                        }
                case {IsLinuxRequest: true}:
                    // Linux requests keep every other location field and only set the client to
                    // Shell and the OS to Linux.
                    return alertLocation.Value with { Client = ClientType.Shell, OperatingSystem = OperatingSystemType.Linux};
                case { IsWebRequest: true }:
                default:
                    // Web requests, and any location flagged as none of these kinds, clear the
                    // caller's list and get no location.
                    currentAlerts.Clear();
                    return null;
            }
            #pragma warning restore IDE0010
        }

        /// <summary>
        /// Remove the client requests from the local list based on the online
        /// client. Since we get our client state from ConnectivityState
        /// the _clientStates member is no longer used.
        /// </summary>
        /// <param name="restScopes">A list of offline clients</param>
        [SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "Already using static array")]
        private Task<ActiveState> SetClientStatesAsync(List<RESTNotificationScope> restScopes, IEnumerable<TriggeredEvent> triggeredEvents, CancellationToken ct)
        {
            // Gives each current alert the notification scope of the last REST scope whose request
            // datatype matches the alert's datatype. The triggered events are only counted for the
            // log.
            _log.Trace("SetClientStates ...");

            _log.Trace($"Number of currentAlerts:{_currentAlerts.Count}");

            long triggeredEventsCount = triggeredEvents.Count();
            // In the projection below, Last throws InvalidOperationException when no scope matches
            // an alert's datatype. Each matched alert's Alert is replaced by a copy made with
            // `with`, and the list is rebuilt with ToList.
            _log.Trace($"Number of triggered events:{triggeredEventsCount}");

            // First, populate the alert location with the INotificationScope
            // received from the target assembly
            #pragma warning disable IDE0010
            _currentAlerts = _currentAlerts.Select(a => { switch(a.Alert) 
                { case not null: a.Alert = a.Alert with { AlertScope = restScopes.Where(r=>r.CR.DatatypeId == a.Alert.AlertMetadata.AlertDatatypeId).Last() }; return a; 
                // Results without an Alert are passed through unchanged.
                default: return a; } }).ToList();
            #pragma warning restore IDE0010

            _log.Trace($"SetClientStates Done.");

            // All work is synchronous, so a completed task carrying a hidden state is returned.
            return Task.FromResult(ActiveState.CreateHidden());
        }

        /// <summary>
        /// Copies the plugin manager's registered client request handlers into the connectivity
        /// state, so later delivery can resolve handler ids. It completes synchronously.
        /// </summary>
        private Task AddRegisteredClientRequestHandlersAsync(ConnectivityState connectivityState, CancellationToken ct)
        {
            _log.Trace();

            connectivityState.UpdateRegisteredClientRequestHandlers(_pluginManager.GetRegisteredClientRequestHandlers());

            return Task.CompletedTask;
        }

        /// <summary>
        /// Check hardware supportence of alert
        /// </summary>
        /// <param name="datatypeId">Datatype of the alert</param>
        /// <returns>True if alert supported.</returns>
        protected override async Task<bool> IsAllowed(DatatypeId datatypeId, CancellationToken ct)
        {
            // Looks up the datatype's metadata and lets the device filter decide whether this
            // hardware supports the alert.
            _log.Trace($"datatypeId:{datatypeId}");

            var metadata = await _pluginManager.GetDatatypeMetadataAsync(datatypeId);

            // The same device filter is used by the evaluation methods and by
            // RedoPendingChangesAsync, so all of them agree on which alerts are supported.
            return _deviceFilter.IsAllowed(this, metadata);
        }
    }
}
