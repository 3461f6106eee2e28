/*
 * Handles alert requests: registering custom alert requests, and answering cached computed-alert
 * and daily-alert queries. Each public entry point waits for notification support to start, links
 * the caller's token, and rejects Dormant datatypes before any work is done. Custom request
 * registration moves a Ready datatype to Requested and records the request in memory. It can also
 * persist the request, and it removes the in-memory entry when persisting fails. Computed results
 * are looked up through CheckCacheOrDataManagerAsync and computed on a miss; they are cached only
 * for all-item queries that produced items.
 */
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.PluginManager.Extensions;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common.PluginInterfaces;

using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Services;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;

using Newtonsoft.Json.Linq;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Torritix.TechHub.Analytics.Common;

namespace Torritix.TechHub.Analytics.AlertManager
{
    /// <summary>
    /// Plugin responsible for managing the DTP alerts. 
    /// 
    /// This plugin will call the plugins that are enabled for this client.
    /// </summary>
    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
    {
        #region Request handling

        /// <summary>
        /// Start the process of registering a custom alert request, but not yet saving it or marking it ready for execution.
        /// </summary>
        /// <param name="behavior">Whether or not to store this request in the database</param>
        /// <returns>ID of the new request</returns>
        /// <exception cref="PluginNotReadyException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        private async Task<CustomAlertRequestId> RegisterCustomAlertRequestInternalAsync([DisallowNull]CustomAlertRequestData customAlertRequest, DatabaseBehavior behavior, CancellationToken ct)
        {
            // The data manager is used only in the Store branch, but it is checked first so that
            // an unready plugin fails before any state change or in-memory registration.
            if (this._analyticsDm == null)
            {
                throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
            }

            IAlertDatatypeMetadata metadata = GetMetadata(customAlertRequest.DatatypeId);

            // Only datatypes whose AlertType is Custom accept registered requests; any other type
            // throws before the datatype's state is read or changed.
            if (metadata.AlertType != AlertType.Custom)
            {
                throw new InvalidOperationException($"Cannot create custom parameters for {metadata.Name} alerts of alert type {metadata.AlertType}");
            }

            // GetDatatypeStateInternal throws KeyNotFoundException for a datatype not yet in
            // _datatypeStates, and a Dormant state then throws DisabledDatatypeException, so
            // neither case reaches the state change or the registration below.
            DatatypeState state = GetDatatypeStateInternal(metadata.DatatypeId);
            this.ThrowIfDisabledDatatype(metadata.DatatypeId, state);

            // The first request for a Ready datatype moves it to Requested under the System role,
            // and any other state is left as it is. SetDatatypeStateInternalAsync persists only
            // administrator changes, so this change stays in memory.
            if (state == DatatypeState.Ready)
            {
                _log.Info($"{nameof(RegisterCustomAlertRequestAsync)}: Marking datatype {metadata.DatatypeId} as {DatatypeState.Requested} now that it has been requested.");
                await this.SetDatatypeStateInternalAsync(metadata.DatatypeId, DatatypeState.Requested, UserRole.System, ct);
            }

            // Register the request in memory so it can't get evicted while awaiting the DB call
            CustomAlertRequest request = await RegisterCustomAlertInMemoryAsync(customAlertRequest, metadata, ct);

            // With DoNotStore the request lives only in memory, and its ID is returned straight
            // away.
            if (behavior == DatabaseBehavior.Store)
            {
                try
                {
                    _log.Info($"Saving the request with id {request.RequestId} to the data manager...");
                    await this._analyticsDm.SaveCustomAlertRequestAsync(customAlertRequest, ct);
                }
                catch (Exception database)
                {
                    _log.Error(database, "Failed to store the custom alert request to the database");

                    // The key built from the request's datatype and item selects the
                    // _customAlertRequests list to roll back. The removal holds that key's access
                    // handle so it does not overlap other changes to the list.
                    SubscriptionKey key = new(request.DatatypeId, request.ItemId);

                    try
                    {
                        using IDisposable _ = await _customAlertRequestsAccess.AcquireAsync(key, ct);

                        // Removal matches on RequestId only, so other requests under the same key
                        // are kept.
                        _customAlertRequests[key].RemoveAll(x => x.RequestId == request.RequestId);
                    }
                    catch (Exception cache)
                    {
                        _log.Debug($"Failed to fully rollback the custom alert request {request.RequestId}", cache);

                        // When the rollback itself fails, the database error and the rollback
                        // error are thrown together, and the request may stay registered in
                        // memory.
                        throw new AggregateException(database, cache);
                    }   

                    // After a successful rollback, the original database exception is rethrown
                    // with its stack intact, so the caller never receives an ID for an unsaved
                    // request.
                    throw;
                }
            }

            _log.Info($"Returning request ID {request.RequestId} to client app {request.ClientAppId}");
            return request.RequestId;
        }

        /// <summary>
        /// Example: for an all-items query, a miss computes the alert and stores the items under a
        /// key built from client app, datatype, time range and parameters; the item id is not part
        /// of that key.
        /// </summary>
        private async Task<IEnumerable<IAlertDatatypeItem>> GetCachedAlertRequestResultInternalAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, IAlertParameters parameters, CancellationToken ct)
        {
            CacheKey key = new(clientAppId, datatypeId, fromTime, toTime, parameters);
            IEnumerable<IAlertDatatypeItem> cached = await CheckCacheOrDataManagerAsync(clientAppId, datatypeId, itemId, key, ct);
            // An empty result counts as a miss, so a query that yields no items is recomputed on
            // every call.
            if (cached.Any())
            {
                return cached;
            }

            IEnumerable<IAlertDatatypeItem> items = await RunComputedAlertInternalAsync(clientAppId, GetMetadata(datatypeId), itemId, fromTime, toTime, parameters, ct);

            // Results for a single item are never cached here, and neither are empty results.
            if (itemId.IsAll && items.Any())
            {
                _datatypeCache.Update(key, [.. items]);
            }

            return items;
        }

        private async Task<IEnumerable<IAlertDatatypeItem>> GetDailyAlertResultInternalAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateOnly alertDate, CancellationToken ct)
        {
            // On the daily path the disabled check happens here rather than in the public method,
            // and the datatype's default alert parameters are always used.
            this.ThrowIfDisabledDatatype(datatypeId);

            IAlertDatatypeMetadata metadata = GetMetadata(datatypeId);

            return await RunDailyAlertInternalAsync(clientAppId, datatypeId, itemId, alertDate, metadata.DefaultAlertParameters, ct);
        }

        #endregion

        public async Task<IEnumerable<IAlertDatatypeItem>> GetCachedAlertRequestResultAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, IAlertParameters parameters, CancellationToken ct)
        {
            await this._notificationSupport.WaitForStartAsync(ct);

            using CancellationTokenSource cts = this.LinkToken(ct);

            // The disabled check runs before time validation, so a Dormant datatype fails even
            // when the range is also invalid.
            ThrowIfDisabledDatatype(datatypeId);

            ValidateTimeParameters(fromTime, toTime, _log);

            // The linked token, not ct, is passed on, and the linked source is disposed when this
            // method returns.
            return await GetCachedAlertRequestResultInternalAsync(clientAppId, datatypeId, itemId, fromTime, toTime, parameters, cts.Token);
        }

        public async Task<IEnumerable<IAlertDatatypeItem>> GetCachedComputedAlertResultAsync([DisallowNull]ClientAppId clientAppId, [DisallowNull]DatatypeId datatypeId, [DisallowNull]ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(clientAppId);
            ArgumentNullException.ThrowIfNull(datatypeId);
            ArgumentNullException.ThrowIfNull(itemId);

            await this._notificationSupport.WaitForStartAsync(ct);

            using CancellationTokenSource cts = this.LinkToken(ct);

            ThrowIfDisabledDatatype(datatypeId);

            ValidateTimeParameters(fromTime, toTime, _log);

            IAlertDatatypeMetadata metadata = GetMetadata(datatypeId);

            // This follows the same path as the request variant, but uses the datatype's
            // DefaultAlertParameters in place of caller-supplied parameters.
            return await GetCachedAlertRequestResultInternalAsync(clientAppId, datatypeId, itemId, fromTime, toTime, metadata.DefaultAlertParameters, cts.Token);
        }

        public async Task<IEnumerable<IAlertDatatypeItem>> GetDailyAlertResultAsync([DisallowNull]ClientAppId clientAppId, [DisallowNull]DatatypeId datatypeId, [DisallowNull]ItemId itemId, DateOnly alertDate, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(datatypeId);
            ArgumentNullException.ThrowIfNull(itemId);

            await this._notificationSupport.WaitForStartAsync(ct);

            using CancellationTokenSource cts = this.LinkToken(ct);

            // No time range validation applies here, because the daily path takes a single date.
            return await this.GetDailyAlertResultInternalAsync(clientAppId, datatypeId, itemId, alertDate, cts.Token);
        }
    }
}
