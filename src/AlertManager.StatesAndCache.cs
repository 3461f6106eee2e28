/*
 * Supports the alert manager with datatype state lookups, control of default and custom requests
 * on a state change, and two-stage retrieval of alert items. State reads come from _datatypeStates
 * and throw for unknown datatypes; ThrowIfDisabledDatatype builds on them to reject Dormant
 * datatypes. ControlRequestsAsync maps a new state to submitting or revoking the default request
 * and revoking custom requests, tracked through _defaultsSubmitted. The retrieval helpers run two
 * timed lookup stages, store non-empty all-item results in _datatypeCache, and can repeat the
 * lookup while holding a running-alert access handle.
 */
namespace Torritix.TechHub.Analytics.AlertManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.TechHub.Analytics.AlertManager.Interfaces;
    using Torritix.TechHub.Analytics.Common;
    using Torritix.TechHub.Common.PluginInterfaces;
    using Torritix.TechHub.Common.PluginInterfaces.Analytics;
    using Torritix.TechHub.Common.Utilities.Extensions;
    using Torritix.TechHub.Configuration;
    using Torritix.TechHub.Metadata.Interfaces;
    using Torritix.TechHub.Sdk.Common.Identifiers;
    using Torritix.TechHub.Sdk.Common.Utilities;
    using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
    using Torritix.TechHub.Sdk.Exceptions;
    using Torritix.TechHub.Sdk.Metadata;

    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
    {
        /// <summary>
        /// This reads without taking the _datatypeStates access handle;
        /// SetDatatypeStateInternalAsync takes it itself around this call. Example: a datatype not
        /// yet discovered throws KeyNotFoundException rather than returning a default state.
        /// </summary>
        private DatatypeState GetDatatypeStateInternal(DatatypeId datatypeId)
        {
            if (!_datatypeStates.TryGetValue(datatypeId, out var state))
            {
                throw new KeyNotFoundException(
                    $"Unknown datatype {datatypeId} - it may not have been discovered yet");
            }

            return state;
        }

        private async Task ControlRequestsAsync(IAlertDatatypeMetadata metadata, DatatypeState newState,
                                                CancellationToken ct)
        {
            using var _ = DebugEx.TraceEntryAndExit();
            try
            {
                //first check for a default request - this would be case as well if system is set to 'disabled' by the SuperAdmin
                var defaultRequestShown = _defaultsSubmitted.TryGetValue(metadata.DatatypeId, out var defaultSubmitted) && defaultSubmitted;

                // Active with no default submits one, while Active with a default already
                // submitted does nothing. Enabled with a default revokes it. Dormant revokes any
                // default and then the active custom requests. Every other combination does
                // nothing.
                if (newState == DatatypeState.Active && !defaultRequestShown)
                {
                    //activation request from SuperAdmin => submit a default request
                    await SubmitDefaultRequestAsync(metadata, ct);
                }
                else if (newState == DatatypeState.Enabled && defaultRequestShown)
                {
                    //deactivation request from SuperAdmin => kill any running default request
                    await RevokeDefaultRequestAsync(metadata, ct);
                }
                else if (newState == DatatypeState.Dormant)
                {
                    //kill any default request
                    if (defaultRequestShown)
                    {
                        await RevokeDefaultRequestAsync(metadata, ct);
                    }

                    //kill any existing (no defaults apply) custom requests
                    await RevokeActiveCustomRequestsAsync(metadata, ct);
                }
            }
            catch (Exception e)
            {
                // The error is logged at two levels and rethrown, so SetDatatypeStateInternalAsync
                // stops before storing the new state or raising DatatypeStateChanged, although an
                // administrator's database update has already run.
                _log.Error("Failed to perform an admin config operation").Debug(e, "Performing an admin config operation");
                throw;
            }
        }

        /// <summary>
        /// The state is looked up first, so an unknown datatype throws KeyNotFoundException before
        /// the Dormant check.
        /// </summary>
        private void ThrowIfDisabledDatatype(DatatypeId datatypeId)
        {
            ThrowIfDisabledDatatype(datatypeId, GetDatatypeStateInternal(datatypeId));
        }

        private void ThrowIfDisabledDatatype(DatatypeId datatypeId, DatatypeState state)
        {
            // Only Dormant is rejected; every other state passes, including Ready and Requested.
            if (state == DatatypeState.Dormant)
            {
                throw ExceptionExtension.CreateExceptionAndLog<DisabledDatatypeException>($"The datatype {datatypeId} is currently disabled ", _log);
            }
        }

        private async Task<IEnumerable<IAlertDatatypeItem?>> WaitForRunningAlertAsync(
            ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
            CacheKey cacheKey, RunningAlertKey actualKey, Func<DateTimeOffset, bool> datePredicate, CancellationToken ct)
        {
            // Acquiring the handle for actualKey waits until any current holder of that
            // running-alert key releases it, so the lookup below runs only after that holder
            // finishes.
            using var _ = await _runningAlertsAccess.AcquireAsync(actualKey, ct);
            var values =
                await CheckCacheOrDataManagerAsync(cacheKey, clientAppId, datatypeId, itemId, fromTime, toTime, ct);
            if (values != null)
            {
                // Values are returned when the predicate holds for the current time or the lookup
                // found items. A null lookup result becomes an empty sequence, so callers never
                // get null.
                if (datePredicate(DateTimeOffset.Now) || values.Any())
                {
                    return values;
                }
            }

            return Enumerable.Empty<IAlertDatatypeItem>();
        }

        private async Task<IEnumerable<IAlertDatatypeItem?>> CheckForCachedDataAsync(ClientAppId clientAppId, DatatypeId datatypeId,
                                                                                    ItemId itemId, DateTimeOffset fromTime,
                                                                                    DateTimeOffset toTime, CacheKey cacheKey,
                                                                                    Func<DateTimeOffset, bool> datePredicate,
                                                                                    CancellationToken ct)
        {
            // The predicate is evaluated first and short-circuits, so no lookup runs when it
            // rejects the current time. The pattern then accepts any non-null result, including an
            // empty one.
            if (datePredicate(DateTimeOffset.Now) &&
                await CheckCacheOrDataManagerAsync(cacheKey, clientAppId, datatypeId, itemId, fromTime, toTime, ct) is { } value)
            {
                return value;
            }

            return Enumerable.Empty<IAlertDatatypeItem>();
        }

        private async Task<IEnumerable<IAlertDatatypeItem?>> RunAlertAndUpdateCacheAsync(ClientAppId clientAppId, DatatypeId datatypeId,
                                                                                        ItemId itemId,
                                                                                        DateTimeOffset fromTime, DateTimeOffset toTime,
                                                                                        IAlertParameters parameters, CacheKey cacheKey,
                                                                                        CancellationToken ct)
        {
            // Only non-empty results for all items are cached, and they are copied into a list so
            // the cache holds a materialized sequence rather than a deferred one.
            var items = await RunComputedAlertInternalAsync(clientAppId, GetMetadata(datatypeId),
                                                            itemId, fromTime, toTime, parameters, ct);
            if (itemId.IsAll && items.Any())
            {
                _datatypeCache.Update(cacheKey, items.ToList());
            }

            return items;
        }

        private async Task<IEnumerable<IAlertDatatypeItem?>> CheckCacheOrDataManagerAsync(CacheKey cacheKey,
            ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime,
            DateTimeOffset toTime, CancellationToken ct)
        {

            // Each stage has its own timer, so the two lookups are measured and logged separately.
            var cachePerformance = new Performance();

            try
            {
                var values = await cachePerformance.MeasureExecutionAsync(async () =>
                {
                    return await CheckCacheOrDataManagerAsync(clientAppId, datatypeId, itemId, cacheKey, ct);
                });

                // An empty first-stage result falls through to the second stage.
                if(values.Any())
                {
                    return values;
                }
            }
            finally
            {
                // The finally block logs the timing even when the lookup throws or returns early.
                Log(cachePerformance, $"Retrieved {cacheKey} and it");
            }

            var dataManagerPerformance = new Performance();

            try
            {
                var items = await dataManagerPerformance.MeasureExecutionAsync(async () =>
                {
                    // clientAppId is not passed to this overload; the second stage gets the
                    // datatype, item and time range instead.
                    return await CheckCacheOrDataManagerAsync(cacheKey, datatypeId, itemId, fromTime, toTime, ct);
                }); 

                if (items.Any())
                {
                    // Example: an all-items query with an empty first stage and three items from
                    // the second stage stores those three under cacheKey before returning them. A
                    // single-item result is returned without caching.
                    if (itemId.IsAll && items.Any())
                    {
                        _datatypeCache.Update(cacheKey, items.ToList());
                    }

                    return items;
                }
            }
            finally
            {
                Log(dataManagerPerformance, "Check Alert Data Manager");
            }

            // When both stages come back empty the result is an empty sequence, never null.
            return Enumerable.Empty<IAlertDatatypeItem>();
        }
    }
}
