using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common.Managers;
using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Analytics.Common;

namespace Torritix.TechHub.Analytics.AlertManager;

public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
{
    #region External Methods

   #region Computed Alerts

    /// <summary>
    /// Run all the aggregators who implement the datatype specified by <paramref name="metadata"/> in a computed
    /// context, returning the datatype items they produce. Will resolve and analyze the necessary dependencies to run
    /// the required collector in each aggregator based on <paramref name="fromTime"/> and <paramref name="toTime"/>.
    /// Saves analysis results.
    /// </summary>
    /// <param name="clientAppId">
    /// The client app id requesting the alert. This is currently ignored for computed alerts, computed alerts are
    /// stored in the DB and any subscribed client can receive them from now until the expiry date.
    /// </param>
    /// <param name="metadata">The metadata that specifies the alert datatype.</param>
    /// <param name="itemId">
    /// The id of the Item to run alerts for. Can be ItemId.All if all items are required. E.g. an alerter that
    /// normally monitors a drive may require a particular drive, or all drives.
    /// </param>
    /// <param name="fromTime">The start of the time period to run the alert for.</param>
    /// <param name="toTime">The end of the time period to run the alert for.</param>
    /// <param name="parameters">
    /// Alert specific parameters that the alerter will use for alert generation. These should have already been validated
    /// to ensure they overlap correctly with the provided <paramref name="metadata"/> e.g.
    /// IComponentAlertDatatypeParameters expects the datatypeId to be of type IComponentAlertDatatypeMetadata.
    /// </param>
    /// <param name="ct">A cancellation token to abort this async request.</param>
    private async Task<IEnumerable<IAlertDatatypeItem>> RunComputedAlertInternalAsync(ClientAppId clientAppId,
        IAlertDatatypeMetadata metadata, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
        IAlertParameters parameters, CancellationToken ct)
    {
        var performance = new Performance();
        var analysisMessagePerformance = new Performance();
        try
        {
            // build up the required dependencies for the specified datatype
            var dependencies = await analysisMessagePerformance.MeasureExecutionAsync(() =>
                GetDependenciesAsync(metadata, fromTime, toTime, ct));

            // run the supplied alerter using the dependencies
            // we return just the items here as thats what the caller is interested in, metadata about the
            // alert will be persisted by the line below
            var alertSet = performance
                .MeasureExecution(() => RunAnalysis(metadata, itemId, clientAppId, parameters, dependencies, ct))
                .AsEnumerable();

            // if the set is empty and the current time is in range, there are no computed alerts to report,
            // otherwise a default message is added.
            if (!alertSet.Any())
            {
                var now = DateTimeOffset.Now;
                if (now >= fromTime &&
                    now <= toTime)
                {
                    _log.Info($"No computed alerts for {metadata.DatatypeId}");
                    return [];
                }

                // add a default datatype item indicating no issues to report
                alertSet = [(parameters, DatatypeItem.Empty<AlertDatatypeItem>(itemId, now.ToUniversalTime()))];
            }

            // update the item ids
            var alertId = UpdateDatatypeItems(alertSet, metadata, fromTime, toTime, dependencies);

            var datatypeId = metadata.DatatypeId;

            // collect the observers subscribed for the datatype and item
            IEnumerable<KeyValuePair<ClientAppId, ObserverAndParameters>> subscribedObservers =
                Enumerable.Empty<KeyValuePair<ClientAppId, ObserverAndParameters>>();
            using (await _observersAccess.DisposableWaitAsync(ct))
            {
                IEnumerable<KeyValuePair<ClientAppId, ObserverAndParameters>> matchingObservers;
                if (itemId.IsAll)
                {
                    matchingObservers = _observers
                        .Where(kvp => kvp.Key.DatatypeId == datatypeId)
                        .SelectMany(kvp => kvp.Value);
                }
                else
                {
                    var subscriptionKey = new SubscriptionKey(datatypeId, itemId);
                    if (_observers.ContainsKey(subscriptionKey))
                    {
                        matchingObservers = _observers[subscriptionKey];
                    }
                    else
                    {
                        matchingObservers = Enumerable.Empty<KeyValuePair<ClientAppId, ObserverAndParameters>>();
                    }
                }

                subscribedObservers = subscribedObservers.Concat(matchingObservers).ToList();
            }

            var observers = subscribedObservers?
                .Where(kvp => kvp.Value.Params.Equals(parameters))
                .Select(kvp => kvp.Key)
                .Distinct()
                .ToDictionary(k => k, _ => alertSet);

            // notify any observers
            if (observers?.Any() == true)
            {
                CallbackClientAlerts(datatypeId, observers);
            }

            // flatten the dependencies and persist any sample values
            var totalSampleCount = dependencies.Values
                .SelectMany(l => l)
                .Count();

            await _analyticsDm.SaveAlertDatatypeAsync(metadata.DatatypeId,
                alertSet.Select(x => (new ItemAndAppIds<IAlertDatatypeItem>(x.Item2), x.Item1)), ct);

            // save the collection and analysis ids for the alert
            var addedSampleCount = await _analyticsDm.AddCollectionAndAnalysisAlertIdsAsync(alertId,
                dependencies.Values.SelectMany(x => x.Select(s => (GetDependencyType(s.Data), s.Id))), ct);

            // Until aggregator results are stored in a transactional manner, this might be possible.
            if (addedSampleCount != totalSampleCount)
            {
                _log.Warning($"Only added {addedSampleCount}/{totalSampleCount} to the database!");
            }

            // return the items to the caller
            return alertSet.Select(x => x.Item2);
        }
        finally
        {
            Log(analysisMessagePerformance, "Computed Alert Internal Dependency Samples");
            Log(performance, "Run Alert");
        }
    }

    #endregion

   #region Client Alerts

    /// <summary>
    /// Subscribes the specified IObserver to receive alerts that occur.
    /// </summary>
    /// <param name="clientAppId">The id of the client application that is requesting the alerts.</param>
    /// <param name="datatypeId">The id of the datatype the client is interested in receiving alerts for.</param>
    /// <param name="itemId">The Item for which they want alerts (can be ItemId.All for all items).</param>
    /// <param name="parameters">Alert specific parameters e.g. threshold used when determining when to send an alert.</param>
    /// <param name="observer">The object to inform when a new alert has occurred.</param>
    /// <param name="ct">A cancellation token to abort this async request.</param>
    /// <returns>A task that represents the operation to subscribe for alerts.</returns>
    /// <exception cref="InvalidOperationException">
    /// The client is already subscribed for alerts with the specified datatype id.
    /// </exception>
    /// <exception cref="DisabledDatatypeException">A disabled datatype cannot be subscribed for.</exception>
    private async Task SubscribeForAlertsInternalAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        IAlertParameters parameters, IObserver<IAlertDatatypeItem> observer, CancellationToken ct)
    {
        _log.Info($"Client {clientAppId} subscribing for {datatypeId}" +
                  $"{(itemId.IsSpecific ? $" on itemId {itemId}" : "")}" +
                  $" with parameters {parameters}");

        // verify client is not already subscribed to the item and datatype
        var (canSubscribe, observers) = await TryGetRelevantObserversAsync(clientAppId, datatypeId, itemId, ct);

        if (!canSubscribe)
        {
            throw new InvalidOperationException(
                $"Client {clientAppId} is already subscribed for alert datatypes with id {datatypeId}");
        }

        // throws DisabledDatatypeException if the datatype is disabled
        ThrowIfDisabledDatatype(datatypeId);

        using (await _observersAccess.DisposableWaitAsync(ct))
        {
            AddObserver(observers!, clientAppId, datatypeId, parameters, observer);
        }
    }

    /// <summary>
    /// Try to get observers for the specified subscription. This also sets up the data structures required for the
    /// client to subscribe if needed.
    /// </summary>
    /// <remarks>This method carries out the thread safety for this class.</remarks>
    /// <returns>The bool and observers if it's required for subscribe.</returns>
    private async Task<(bool success, Dictionary<ClientAppId, ObserverAndParameters>? observers)>
        TryGetRelevantObserversAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
            CancellationToken ct)
    {
        using var _ = await _observersAccess.DisposableWaitAsync(ct);
        var subscriptionKey = new SubscriptionKey(datatypeId, itemId);

        _observers.TryAdd(subscriptionKey, []);

        var observers = _observers[subscriptionKey];

        // cannot add the same client twice
        var success = !observers.ContainsKey(clientAppId);

        return (success, success ? observers : null);
    }

    private void AddObserver(Dictionary<ClientAppId, ObserverAndParameters> observers, ClientAppId clientAppId,
        DatatypeId datatypeId, IAlertParameters parameters, IObserver<IAlertDatatypeItem> observer)
    {
        // verify we can convert the datatype parameters to the required type
        var supposedParameterType = AvailableDatatypeMetadata
            .First(m => m.DatatypeId == datatypeId).AlertParametersType.FullName!;

        if (parameters.GetType().FullName != supposedParameterType)
        {
            throw new ArgumentException($"Not the expected type for {datatypeId}",
                supposedParameterType);
        }

        // a subscription of the same client made since TryGetRelevantObserversAsync checked is not overwritten
        if (!observers.TryAdd(clientAppId, new ObserverAndParameters(observer, parameters)))
        {
            throw new InvalidOperationException(
                $"Client {clientAppId} is already subscribed for alert datatypes with id {datatypeId}");
        }
    }

    /// <summary>
    /// Unsubscribes the specified IObserver from receiving alert messages.
    /// </summary>
    /// <param name="clientAppId">The id of the client to unsubscribe.</param>
    /// <param name="datatypeId">The id of the datatype to unsubscribe for.</param>
    /// <param name="itemId">
    /// The Items that the client is no longer interested in (can be ItemId.All for all items).
    /// </param>
    /// <param name="ct">A cancellation token to abort this async request.</param>
    /// <returns>A task that represents the operation to unsubscribe from alerts.</returns>
    private async Task UnsubscribeFromAlertsInternalAsync(ClientAppId clientAppId, DatatypeId datatypeId,
        ItemId itemId, CancellationToken ct)
    {
        foreach (var observers in await GetObserversToRemoveAsync(clientAppId, datatypeId, itemId, ct))
        {
            using var _ = await _observersAccess.DisposableWaitAsync(ct);
            if (!observers.Remove(clientAppId))
            {
                _log.Warning($"Client {clientAppId} is not currently subscribed for " +
                             $"{new SubscriptionKey(datatypeId, itemId)}");
            }
        }
    }

   #endregion
   
    #endregion
}
