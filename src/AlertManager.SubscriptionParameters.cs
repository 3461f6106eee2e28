/*
 * Merges the alert parameters that client apps request with those of observers already held in
 * _observers for the same subscription key, loads the dependency samples for an alert datatype,
 * and tests whether a custom alert subscription's key belongs to a datatype.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Data.Model;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using DCF.Data.Client.Reader.Interfaces;
using DCF.Data.Model.Query;
using Torritix.TechHub.Analytics.Common;

namespace Torritix.TechHub.Analytics.AlertManager
{
    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
    {
        /// <summary>
        /// Retrieve the dependency samples of the datatype.
        /// </summary>
        /// <param name="metadata">The metadata of the datatype of which to retrieve related data.</param>
        /// <param name="ct">The cancellation token.</param>
        /// <returns>The dependency samples, keyed by query type and datatype.</returns>
        private async Task<Dictionary<(Type queryType, DatatypeId datatypeId), List<DependencySample>>> GetMetadataAnalyticDataAsync(IAlertDatatypeMetadata metadata, CancellationToken ct)
        {
            // Both bounds stay default(DateTimeOffset), the same value as DateTimeOffset.MinValue,
            // so equal min and max times are passed on.
            DateTimeOffset minDeltaTime = default;
            DateTimeOffset maxDeltaTime = default;
            return await GetDependencySamplesAsync(metadata, minDeltaTime, maxDeltaTime, ct);
        }

        /// <summary>
        /// Aggregates the observer's requested parameters with those of the subscription's existing observers.
        /// </summary>
        /// <param name="key">The subscription key.</param>
        /// <param name="requestedParameters">The requested parameters.</param>
        /// <returns>The aggregated parameters, keyed by client app.</returns>
        private Dictionary<ClientAppId, IAlertParameters> AggregateParameterInstances(SubscriptionKey key, Dictionary<ClientAppId, IAlertParameters> requestedParameters)
        {
            // if a subscription already exists, aggregate with the new observer's parameters
            IEnumerable<KeyValuePair<ClientAppId, IAlertParameters>> existingParameters = _observers.TryGetValue(key, out var obs) ? obs.Where(kvp => requestedParameters.ContainsValue(kvp.Value.Params) && !requestedParameters.ContainsKey(kvp.Key)).Select(kvp => new KeyValuePair<ClientAppId, IAlertParameters>(kvp.Key, kvp.Value.Params)) : Enumerable.Empty<KeyValuePair<ClientAppId, IAlertParameters>>();

            // Only existing observers whose Params equal one of the requested values are kept, so
            // with requested {A:p1} and stored {A:p1, B:p1, C:p2}, C is dropped, the stored A is
            // left to the requested one, and the result is {A:p1, B:p1}. If no subscription exists
            // for the key, the requested parameters come back unchanged. A client app found in both
            // sources keeps its requested parameters.
            return requestedParameters.Union(existingParameters).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Determines whether the custom alert subscription belongs to the datatype.
        /// </summary>
        /// <param name="kvp">The subscription key and its custom alert requests.</param>
        /// <param name="metadata">The metadata of the datatype.</param>
        /// <returns><c>true</c> if the subscription is for the datatype; otherwise <c>false</c>.</returns>
        private static bool IsSubscriptionForDatatype(KeyValuePair<SubscriptionKey, List<CustomAlertRequest>> kvp, IAlertDatatypeMetadata metadata)
        {
            // Only the key's DatatypeId is compared, so the request list is never inspected, and
            // an empty list still matches.
            return kvp.Key.DatatypeId == metadata.DatatypeId;
        }
    }
}
