/*
 * Finds the observer sets to remove for unsubscribing, runs the real-time alert pass over streamed
 * data, and routes alert items to subscribed observers. Both GetObserversToRemoveAsync overloads
 * query _observers while holding _observersAccess, and call ToList inside the lock so the query
 * runs before the lock is released. RunRealTimeAlertAsync starts one task per eligible datatype
 * metadata. Each task runs RunAlertInternal, which hands the work to the plugin that describes the
 * datatype, and then HandleAlert. All tasks share one dependency timer, which is logged once at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Analytics.Common.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Platform.Common.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Exceptions.MetadataExceptions;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Analytics.AlertManager;

/// <summary>
/// The Alert Manager plugin manages DTP alerts.
/// </summary>
public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
{
    /// <summary>
    /// With ItemId.All, returns every observer dictionary under the datatype, including the All key
    /// itself, that contains the client. With a specific item, returns only the dictionary at that
    /// exact key, whether or not the client is in it.
    /// </summary>
    private async Task<IEnumerable<Dictionary<ClientAppId, ObserverAndParameters>>> GetObserversToRemoveAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct)
    {
        using (await _observersAccess.DisposableWaitAsync(ct))
        {
            if (itemId.IsAll)
            {
                // Throws only when the datatype has no keys at all. If keys exist but none hold
                // the client, the result is an empty list.
                if (_observers.All(kvp => kvp.Key.DatatypeId != datatypeId))
                {
                    throw new ArgumentException($"No alert ids match {datatypeId}");
                }

                return _observers
                    .Where(kvp => kvp.Key.DatatypeId == datatypeId && kvp.Value.ContainsKey(clientAppId))
                    .Select(kvp => kvp.Value)
                    .ToList();
            }

            var k = new SubscriptionKey(datatypeId, itemId);
            // An unknown specific key throws rather than returning an empty result.
            if (!_observers.TryGetValue(k, out Dictionary<ClientAppId, ObserverAndParameters>? dict))
            {
                throw new ArgumentException($"Unknown key {k}");
            }

            return [dict];
        }
    }

    /// <summary>
    /// Collects, across every datatype, each observer dictionary holding the client, paired with
    /// its datatype id.
    /// </summary>
    private async Task<IEnumerable<(DatatypeId DatatypeId, Dictionary<ClientAppId, ObserverAndParameters> Observers)>> GetObserversToRemoveAsync(ClientAppId clientAppId, CancellationToken ct)
    {
        using (await _observersAccess.DisposableWaitAsync(ct))
        {
            return _observers
                .Where(kvp => kvp.Value.ContainsKey(clientAppId))
                .Select(kvp => (kvp.Key.DatatypeId, kvp.Value))
                .ToList();
        }
    }

    private async Task RunRealTimeAlertAsync(DatatypeId datatypeId, IEnumerable<ICollectionDatatypeItem> data, CancellationToken ct)
    {
        // Shared by all tasks below, so dependency timings from every datatype add up in one
        // instance.
        var dependenciesPerformance = new Performance();
        try
        {
            var tasks = new List<Task>();
            foreach (IAlertDatatypeMetadata metadata in GetDatatypeMetadata())
            {
                DatatypeState state = GetDatatypeStateInternal(metadata.DatatypeId);
                // Only Enabled or Requested datatypes run; Disabled, Ready and any other state are
                // skipped with a warning.
                if (state != DatatypeState.Enabled && state != DatatypeState.Requested)
                {
                    _log.Warning($"Skipping real-time alert for {metadata.Name} as the datatype is currently {state}");
                    continue;
                }

                // Task.Run lets each metadata's alert and handling run at the same time as the
                // others.
                var task = Task.Run(async () =>
                {
                    // each task times its own handling: the tasks run at once
                    var performance = new Performance();
                    // The plugin is asked for alerts over all items, with no client parameters and
                    // no dependency samples.
                    var alerts = RunAlertInternal(metadata,
                        ItemId.All,
                        new Dictionary<ClientAppId, IAlertParameters>(),
                        new Dictionary<(Type plugin, DatatypeId datatypeId), List<DependencySample>>(),
                        ct);

                    // that run has neither client parameters nor samples; the streamed data is run with each client's below
                    if (alerts.Any() || data.Any())
                    {
                        performance.TimerStart("Alert Handling");
                        await HandleAlert(metadata, datatypeId,
                            data,
                            performance, dependenciesPerformance,
                            ct);
                        performance.TimerStop();
                        // The tasks log at the same time, so writes to the shared logger are
                        // serialized.
                        lock (_log)
                        {
                            _log.Debug($"Real-time alerts handling time: {performance}");
                        }
                    }
                }, ct);

                tasks.Add(task);
            }

            // If any task throws, the exception surfaces here once all tasks have finished.
            await Task.WhenAll(tasks);
        }
        finally
        {
            // Runs even when a task fails, so the collected dependency timings are still reported.
            Log(dependenciesPerformance, "Alert Dependency Samples");
        }
    }

    private Dictionary<ClientAppId, IEnumerable<(IAlertParameters parameters, IAlertDatatypeItem item)>> RunAlertInternal(IAlertDatatypeMetadata metadata, 
        ItemId itemId,
        Dictionary<ClientAppId, IAlertParameters> parameters, 
        Dictionary<(Type plugin, DatatypeId datatypeId), List<DependencySample>> dependencies,
        CancellationToken ct)
    {
        // Picks the first started plugin whose metadata lists the datatype. Dependencies are
        // regrouped by plugin type, so samples for different datatypes of one plugin merge. For
        // example, (P, D1) with 2 samples and (P, D2) with 3 give P five samples.
        return StartedPlugins.FirstOrDefault(p => p.GetDatatypeMetadata().Any(m => m.DatatypeId == metadata.DatatypeId))!.RunAlert(metadata.DatatypeId, itemId, parameters, dependencies.GroupBy(kvp => kvp.Key.plugin).ToDictionary(g => g.Key, g => g.SelectMany(kvp => kvp.Value).Select(x => x.ToSampleData())), ct);
    }

    private void CallbackClientAlerts(DatatypeId datatypeId, Dictionary<ClientAppId, IEnumerable<(IAlertParameters parameters, IAlertDatatypeItem item)>> alertSet)
    {
        foreach ((ClientAppId clientAppId, IEnumerable<(IAlertParameters parameters, IAlertDatatypeItem item)> clientCallbackSet) in alertSet)
        {
            // Empty items are never delivered.
            foreach ((IAlertParameters alertParams, IAlertDatatypeItem item) in clientCallbackSet.Where(x => !x.item.IsEmpty()))
            {
                var allItemSubscriptionKey = new SubscriptionKey(datatypeId, ItemId.All);
                var itemSubscriptionKey = new SubscriptionKey(datatypeId, item.ItemId);
                // An item reaches the all-items observer only if that subscription's parameters
                // equal the ones the alert was computed with.
                if (_observers.TryGetValue(allItemSubscriptionKey, out Dictionary<ClientAppId, ObserverAndParameters>? allKeyClientCallbacks)
                    && allKeyClientCallbacks.TryGetValue(clientAppId, out ObserverAndParameters? allKeyClientCallback)
                    && allKeyClientCallback.Params.Equals(alertParams))
                {
                    allKeyClientCallback.Observer.OnNext(item);
                }

                // This check is separate from the one above, so a client with matching parameters
                // on both keys receives the same item twice.
                if (_observers.TryGetValue(itemSubscriptionKey, out Dictionary<ClientAppId, ObserverAndParameters>? itemKeyClientCallbacks)
                    && itemKeyClientCallbacks.TryGetValue(clientAppId, out ObserverAndParameters? itemKeyClientCallback)
                    && itemKeyClientCallback.Params.Equals(alertParams))
                {
                    itemKeyClientCallback.Observer.OnNext(item);
                }
            }
        }
    }
}
