/*
 * Keeps each data type's default alert subscription in step with its metadata, and serves alert
 * items from either the cache or the data manager. ControlRequestsAsync walks every data type's
 * metadata. When defaults are enabled, it registers one default request under the default app id.
 * When they are disabled, it cancels the default and then every other request for that type.
 * _defaultsSubmitted records which types currently hold a default, so repeated passes neither
 * register twice nor cancel twice. Both retrieval overloads feed into CheckCacheOrDataStoreAsync,
 * which runs the supplied fetch, tags the results with the requesting app id and turns any failure
 * into an empty result.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.MessageBrokerClient;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.Analysis;
using Torritix.TechHub.Sdk.Exceptions.Data;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;

namespace Torritix.TechHub.Analytics.AlertManager
{
    /// <summary>
    /// AlertManager Plugin
    /// </summary>
    [DtpPlugin("{9db632b8-6544-4bff-bc05-786db0b30f8f}", Name, Description)]
    [DtpPublisher]
    [PublishedInterface(typeof(IAlertManager))]
    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
    {
        /// <summary>
        /// Submits or cancels all default alerts.
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        protected override async Task ControlRequestsAsync(CancellationToken ct)
        {
            foreach (IAlertDatatypeMetadata metadata in _datatypeMetadataDict.Values)
            {
                // A type counts as enabled only when it both asks for default alerts and supplies
                // default parameters; a type that sets the flag but has null parameters is handled
                // as disabled.
                if (metadata.SubscribeDefaultAlerts && metadata.DefaultAlertParameters != null)
                {
                    // The flag is set only after registration returns, so an exception from
                    // RegisterCustomAlertInMemoryAsync leaves it false and the next pass tries
                    // again.
                    if (!_defaultsSubmitted[metadata.DatatypeId])
                    {
                        await SubmitDefaultRequestAsync(metadata, ct);
                    }
                }
                else
                {
                    // The default goes first, so that the custom requests left to cancel no
                    // longer include it.
                    if (_defaultsSubmitted[metadata.DatatypeId])
                    {
                        await RevokeDefaultRequestAsync(metadata, ct);
                    }

                    await RevokeActiveCustomRequestsAsync(metadata, ct);
                }
            }
        }

        private async Task SubmitDefaultRequestAsync(IAlertDatatypeMetadata metadata, CancellationToken ct)
        {
                        // ItemId.All with an infinite timeout makes the default request cover
                        // every item of the type with no expiry.
                        CustomAlertRequestData requestData = new CustomAlertRequestData(_defaultAppId,
                            metadata.DatatypeId, ItemId.All, metadata.DefaultAlertParameters, Timeout.InfiniteTimeSpan);

                        await RegisterCustomAlertInMemoryAsync(requestData, metadata, ct);

                        _defaultsSubmitted[metadata.DatatypeId] = true;
                        _log.Info($"Successfully added default subscriber for {metadata.Name}");
        }

        private async Task RevokeActiveCustomRequestsAsync(IAlertDatatypeMetadata metadata, CancellationToken ct)
        {
                    // Both levels are copied with ToList, so that cancellations which change
                    // _customAlertRequests cannot break the enumeration in progress.
                    foreach (var (_, requests) in _customAlertRequests.Where(kvp => kvp.Key.DatatypeId == metadata.DatatypeId).ToList())
                    {
                        foreach (CustomAlertRequest request in requests.ToList())
                        {
                            await CancelCustomAlertRequestAsync(request.ClientAppId, request.DatatypeId, request.ItemId, ct);
                        }
                    }
        }

        private async Task RevokeDefaultRequestAsync(IAlertDatatypeMetadata metadata, CancellationToken ct)
        {
                        // Clearing the flag after cancelling lets a later pass register the default
                        // again if the metadata is re-enabled.
                        await CancelCustomAlertRequestAsync(_defaultAppId, metadata.DatatypeId, ItemId.All, ct);

                        _defaultsSubmitted[metadata.DatatypeId] = false;
                        _log.Info($"Successfully removed default request for {metadata.Name}");
        }

        private async Task<IEnumerable<IAlertDatatypeItem>> CheckCacheOrDataManagerAsync(ClientAppId clientAppId, DatatypeId datatypeId, 
            ItemId itemId, CacheKey key, CancellationToken ct)
        {
            return await CheckCacheOrDataStoreAsync(clientAppId, datatypeId, itemId, () =>
            {
                // The synchronous cache lookup is wrapped in a completed task so that it fits the
                // same retrieval delegate as the data manager query.
                return Task.FromResult(_datatypeCache.Get(key, itemId, TimeSpan.MaxValue));
            }, "the cache", ct);
        }

        private async Task<IEnumerable<IAlertDatatypeItem>?> CheckCacheOrDataManagerAsync(ClientAppId clientAppId, DatatypeId datatypeId,
            ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            return await CheckCacheOrDataStoreAsync(clientAppId, datatypeId, itemId, 
                async () => await _analyticsDm.GetAlertsForTimeRangeForClientAppIdAsync(clientAppId, datatypeId, itemId, fromTime, toTime, ct),
                "the Data Manager", ct);
        }

        private async Task<IEnumerable<IAlertDatatypeItem>> CheckCacheOrDataStoreAsync(ClientAppId clientAppId, DatatypeId datatypeId, 
            ItemId itemId, Func<Task<List<IAlertDatatypeItem>>> retrievalFunc, string name, CancellationToken ct)
        {
            try
            {
                var results = await retrievalFunc();
                
                // Both a null result and an empty result give an empty collection, so callers
                // never receive null from this path.
                if (results?.Any() == true)
                {
                    _log.Trace($"CheckStoreAsync {datatypeId}'s {results.Count} item(s) retrieved from {name}");
                    
                    //the client app id is missing from the query to the dm
                    await _analyticsDm.UpdateAlertsWithClientAppIdAsync(results.Select(x => new ItemAndAppIds<IAlertDatatypeItem>(x, clientAppId)), ct);
                    
                    return results;
                }

                return [];
            }
            catch (Exception exc)
            {
                // Every exception, including cancellation through ct, is logged at debug level and
                // swallowed. To callers, a failed fetch therefore looks the same as one that found
                // nothing.
                _log.Debug(exc, $"{nameof(clientAppId)}({clientAppId}), {nameof(datatypeId)}({datatypeId}), {nameof(itemId)}({itemId})");
                return [];
            }
        }
    }
}
