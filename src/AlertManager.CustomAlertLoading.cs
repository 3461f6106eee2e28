/*
 * Restores stored custom alert requests, once per successful load. Each enabled, unexpired request
 * is re-registered without being stored again. The others are collected and deleted from the
 * database and then from the in-memory request map. UnsubscribeFromDatatypes ends every stream
 * subscription, removing only those that succeed. The file also exposes the analysis manager and
 * the initialization state.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Instrumentation.PluginInterfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.FrameworkExceptions;
using Torritix.TechHub.Sdk.Metadata;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using BaseAnalyticsManager = Torritix.TechHub.Analytics.Common.BaseAnalyticsManager<Torritix.TechHub.Common.PluginInterfaces.Analytics.IAlerter, Torritix.TechHub.Metadata.Interfaces.IAlertDatatypeMetadata>;

namespace Torritix.TechHub.Analytics.AlertManager
{
    /// <summary>
    /// The primary source of all created alerts for the system.
    /// </summary>
    public partial class AlertManager : BaseAnalyticsManager, IAlertManager
    {
        /// <summary>
        /// Loads <see cref="ICustomAlertRequestOptions"/> from the database.
        /// </summary>
        private async Task LoadCustomAlertsAsync(CancellationToken ct)
        {
            // Filled only in the loop below, with requests whose stored state is not Enabled or
            // whose expiry has passed.
            var requestsToRemove = new List<CustomAlertRequestData>();

            async Task RemoveUnusedRequestsAsync()
            {
                // The filter runs again with the current datatype state. Example: a request stored
                // while its datatype was Disabled, with expiry tomorrow, is left out of the
                // deletion if the datatype is Enabled now.
                var missing     = requestsToRemove.Where(r => GetDatatypeStateInternal(r.DatatypeId) != DatatypeState.Enabled || r.Expires <= DateTimeOffset.UtcNow).ToList();
                var missingConv = missing.Select(r => (r.ClientAppId, r.DatatypeId, r.ItemId));

                // With nothing to delete, the database is not called.
                if (!missing.Any()) return;

                // The database is cleared first; memory is cleared only if that call reports
                // success.
                if (await _analyticsDm.RemoveCustomAlertRequestsAsync(missingConv, ct))
                {
                    foreach (var mc in missing) requestsToRemove.Remove(mc);

                    // InitializeAsync may hold them in memory already
                    foreach (var mc in missing)
                    {
                        var sk = new SubscriptionKey(mc.DatatypeId, mc.ItemId);
                        // Each subscription key is locked on its own while its list is edited.
                        using (await _customAlertRequestsAccess.AcquireAsync(sk, ct))
                        {
                            // A key with no list is skipped, and entries are matched by RequestId
                            // alone.
                            _customAlertRequests.GetValueOrDefault(sk)?.RemoveAll(r => r.RequestId == mc.RequestId);
                        }
                    }
                }
                else
                {
                    _log.Error("Failed to remove unused custom alert requests!");
                }
            }

            try
            {
                if (_customAlertsLoaded) return;
                // Waits with no time limit; only ct can end the wait.
                using var _ = await _customAlertsSync.SpinAsync(Timeout.InfiniteTimeSpan, ct);

                // Checked again because another caller may have finished loading while this one
                // waited for the lock.
                if (_customAlertsLoaded) return;

                // Thrown into the outer catch, which logs it and leaves the flag false so a later
                // call can retry.
                if (_analyticsDm == null) throw new PluginNotReadyException($"The Data Manager dependency has not been initialized yet");

                _log.Trace($"{nameof(LoadCustomAlertsAsync)}: Attempting to load collection requests");
                var collectionOptions = await _analyticsDm.LoadCustomAlertRequestsAsync(ct);

                // Both a null and an empty result count as nothing to restore, and the load is
                // marked done.
                if ((collectionOptions?.Count() ?? 0) == 0)
                {
                    _log.Info("No custom alert requests to restore");
                    _customAlertsLoaded = true;
                    return;
                }

                foreach (var option in collectionOptions)
                {
                    try
                    {
                        if (option.DatatypeState != DatatypeState.Enabled || option.Expires <= DateTimeOffset.UtcNow)
                        {
                            requestsToRemove.Add(option);
                            continue;
                        }

                        // Parameters are deserialized into the datatype's AlertParametersType. If
                        // GetMetadata finds no metadata, the exception goes to the per-request
                        // catch and the request is skipped.
                        var parameters = (IAlertParameters)JsonConvert.DeserializeObject(option.ParametersString, GetMetadata(option.DatatypeId).AlertParametersType);
                        // The original RequestId, Received time and Duration are carried into the
                        // rebuilt request.
                        var request = CustomAlertRequestData.Create(option.ClientAppId, option.DatatypeId, option.ItemId, parameters, option.RequestId, option.Received, option.Duration);

                        // DoNotStore is passed because the request is already in the database.
                        await RegisterCustomAlertRequestInternalAsync(request, DatabaseBehavior.DoNotStore, ct);
                    }
                    catch (Exception e)
                    {
                        // A failed request is neither registered nor queued for deletion, so it
                        // stays in the database.
                        _log.Error(e, "Failed to restore a custom alert request");
                    }
                }

                // Deletion runs after the loop. If the database call throws, the outer catch skips
                // setting the flag.
                await RemoveUnusedRequestsAsync();
                _customAlertsLoaded = true;
            }
            catch (Exception e)
            {
                _log.Warning($"An exception occurred during {nameof(LoadCustomAlertsAsync)}: {e}");
            }
        }

        /// <summary>
        /// Unsubscribes from collections data.
        /// </summary>
        private async void UnsubscribeFromDatatypes()
        {
            try
            {
                // A copy is iterated because successful unsubscriptions remove entries from
                // _subscriptions.
                var snapshot = new List<DatatypeSubscriptionId>(_subscriptions);
                foreach (var subscription in snapshot)
                {
                    try
                    {
                        await _streaming.UnsubscribeFromDatatypeAsync(subscription, _tokenSource.Token);
                        // An entry is removed only after its unsubscription succeeds, so failures
                        // remain and are reported below.
                        _subscriptions.Remove(subscription);
                    }
                    catch(Exception e)
                    {
                        _log.Warning($"Failed to unsubscribe from a subscription with id {subscription}: {e}");
                    }
                }

                if (_subscriptions.Any())
                {
                    _log.Error("Some subscriptions were not removed!");
                }

                // Cleared even when some subscriptions could not be removed.
                _subscribed = false;
            }
            catch (Exception e)
            {
                _log.Error($"An exception occurred in {nameof(UnsubscribeFromDatatypes)}: {e}");
            }
        }

        /// <inheritdoc />
        protected override IAnalysisManager GetAnalysisManager() => _analysisManager;

        #region IInitializationNotificationSupport

        /// <inheritdoc />
        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => _notificationSupport.GetCurrentInitializationStateAsync();

        /// <summary>
        /// Event that will be raised when the initialization status has changed.
        /// </summary>
        public event EventHandler<InitializationStateEventArgs> InitializationStateNotification;

        #endregion

        #region Event Handlers

        #endregion
    }
}
