using System.Collections.Concurrent;
using Torritix.TechHub.Analytics.AlertManager.EventProcessors;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces;
using Torritix.TechHub.Analytics.Common.AlertBackupHelper;
using Torritix.TechHub.Analytics.Common.Helpers;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Data.AlertResolutions;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Backup;
using Torritix.TechHub.Common.PluginInterfaces.Database;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Configuration;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.DtpContexts;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Newtonsoft.Json;
using Torritix.TechHub.Analytics.Common;

namespace Torritix.TechHub.Analytics.AlertManager {
    /// <summary>
    /// The alert manager allows a client app to subscribe to changes in system state.  States
    /// must are defined in a metadata, which could mean a persistent threshold value, machine
    /// learning model, or any other implementation the datatype developer needs.
    /// </summary>
    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager {

        #region AlertManager : Public methods

        /// <summary>
        /// Performs the actual registration work of the custom alert request and placing it into memory and 
        /// launching a monitoring task to retire the request in the future.
        /// </summary>
        /// <param name="customAlertRequest"></param>
        /// <param name="metadata">Successfully validated custom alert request [metadata].</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        /// <exception cref="DuplicateRequestException"></exception>
        private async Task<CustomAlertRequest> RegisterCustomAlertInMemoryAsync(CustomAlertRequestData customAlertRequest, IAlertDatatypeMetadata metadata, CancellationToken ct) {
            var request = new CustomAlertRequest(customAlertRequest, _log);
            _log.Info($"Prepared client app {request.ClientAppId} request {request.RequestId} for datatype {metadata.Name}.");
            _log.Trace("Request details: " + JsonConvert.SerializeObject(request, Formatting.Indented));

            request.WatchExpiry(async r => {
                try {
                    // A request cancelled before it expired is no longer held: the client's newer request stays.
                    var key = new SubscriptionKey(r.DatatypeId, r.ItemId);
                    using (await _customAlertRequestsAccess.AcquireAsync(key, _tokenSource.Token)) {
                        if (!_customAlertRequests.TryGetValue(key, out var held) || !held.Any(x => x.RequestId == r.RequestId)) {
                            return;
                        }
                    }

                    _log.Info($"Removing expired request {r.RequestId} for {r.DatatypeId} by {r.ClientAppId}");
                    await CancelCustomAlertRequestAsync(r.ClientAppId, r.DatatypeId, r.ItemId, _tokenSource.Token);
                    r.Stop();
                } catch (Exception e) {
                    _log.Warning($"An exception occurred while handling an expired collection request: {e}");
                }
            });

            _log.Info($"Adding request {request.RequestId} to custom alerts...");
            var sk = new SubscriptionKey(request.DatatypeId, request.ItemId);
            using (await _customAlertRequestsAccess.AcquireAsync(sk, ct)) {
                if (_customAlertRequests.TryGetValue(sk, out var requests)) {
                    // ClientAppId can have only one request for null ItemId
                    // the same request, loaded by InitializeAsync without an expiry watch, is replaced below
                    var existingRequest = requests.FirstOrDefault(x => x.ClientAppId == request.ClientAppId && x.RequestId != request.RequestId);
                    if (existingRequest != null) {
                        throw new DuplicateRequestException($"Client {request.ClientAppId} already has custom parameters for {metadata.Name}");
                    }
                }

                // Allows up to 1 request per client per datatype if ItemId is null
                _customAlertRequests.TryAdd(sk, []);
                _customAlertRequests[sk].RemoveAll(r => r.RequestId == request.RequestId);
                _customAlertRequests[sk].Add(request);
            }

            return request;
        }


        /// <summary>
        /// Cancel a previously submitted request for a specific datatype and itemId by the given client app.
        /// </summary>
        /// <param name="clientAppId"></param>
        /// <param name="datatypeId"></param>
        /// <param name="itemId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        /// <exception cref="AggregateException"></exception>
        public async Task CancelCustomAlertRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct) {
            await _notificationSupport.WaitForStartAsync(ct);

            var linkedToken = LinkToken(ct);
            try {
                CustomAlertRequest? request = null;
                var sk = new SubscriptionKey(datatypeId, itemId);

                try {
                    using (await _customAlertRequestsAccess.AcquireAsync(sk, ct)) {
                        if (!_customAlertRequests.TryGetValue(sk, out var requests)) {
                            throw new KeyNotFoundException($"Cannot unsubscribe client {clientAppId} from datatype {datatypeId} with no requests");
                        }

                        request = requests.FirstOrDefault(x => x.ClientAppId == clientAppId);
                        if (request == null) {
                            throw new DtpException("No request found");
                        }

                        await _analyticsDm.RemoveCustomAlertRequestAsync(request.RequestId, ct);
                        _customAlertRequests[sk].RemoveAll(r => r.RequestId == request.RequestId);
                        request.Stop();
                    }
                } catch (NoRecordsDeletedException) {
                    _log.Warning($"No record for {request.DatatypeId} {(request.ItemId.IsSpecific ? $"and item id {request.ItemId}" : "")} by client {clientAppId} was found in the database");
                    using (await _customAlertRequestsAccess.AcquireAsync(sk, ct)) {
                        _customAlertRequests[sk].RemoveAll(r => r.RequestId == request.RequestId);
                    }
                } catch (Exception e) {
                    var eMsg = $"Failed to cancel a request by client";
                    _log.Error(eMsg).Debug(e, $"{eMsg} {clientAppId} {datatypeId}{(itemId.IsSpecific ? $" {itemId}" : "")}");
                    throw new AggregateException(eMsg, e);
                }

                // Reset the state to Ready if there are no custom alert requests for the sk.DatatypeId
                try {
                    using var _ = await _customAlertRequestsAccess.AcquireAsync(sk, ct);
                    await ReturnToReadyIfUnrequestedAsync(sk.DatatypeId, ct);

                    return;
                } catch (Exception e) {
                    _log.Error(e, $"Failed to return the datatype state to {DatatypeState.Ready} after removing the last custom request");
                }


            } finally {
                linkedToken?.Dispose();
            }
        }

        private async Task ReturnToReadyIfUnrequestedAsync(DatatypeId datatypeId, CancellationToken ct) {
            // No subscribers; a datatype that no plugin describes has no state to return.
            if (GetMetadata(datatypeId) is not null && !_customAlertRequests.Any(kvp => kvp.Key.DatatypeId == datatypeId && kvp.Value.Any())) {
                await SetDatatypeStateInternalAsync(datatypeId, DatatypeState.Ready, UserRole.Consumer, ct);
            }
        }


        /// <summary>
        /// Subscribe for custom alerts by the given client app.
        /// Passing null ItemId and null parameters has the same effect as SubscribeForDefaultAlertsAsync() method. 
        /// </summary>
        /// <param name="clientAppId"></param>
        /// <param name="datatypeId"></param>
        /// <param name="itemId"></param>
        /// <param name="parameters"></param>
        /// <param name="observer"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task SubscribeForCustomAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
            IAlertParameters parameters, IObserver<IAlertDatatypeItem> observer, CancellationToken ct) {

            await _notificationSupport.WaitForStartAsync(ct);
            await SubscribeForAlertsInternalAsync(clientAppId, datatypeId, itemId, parameters, observer, ct);
        }


        /// <summary>
        /// Subscribe for default alerts by the given client app.
        /// </summary>
        /// <param name="clientAppId"></param>
        /// <param name="datatypeId"></param>
        /// <param name="itemId"></param>
        /// <param name="observer"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task SubscribeForDefaultAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
            IObserver<IAlertDatatypeItem> observer, CancellationToken ct) {

            await _notificationSupport.WaitForStartAsync(ct);
            await SubscribeForAlertsInternalAsync(clientAppId, datatypeId, itemId,
                (AvailableDatatypeMetadata.FirstOrDefault(m => m.DatatypeId == datatypeId) ?? throw new KeyNotFoundException($"Unknown datatype {datatypeId}")).DefaultAlertParameters, observer, ct);
        }


        /// <summary>
        /// Unsubscribe the given client from receiving alerts for the datatype.
        /// </summary>
        /// <param name="clientAppId"></param>
        /// <param name="datatypeId"></param>
        /// <param name="itemId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task UnsubscribeFromAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId,
            ItemId itemId, CancellationToken ct) {

            await _notificationSupport.WaitForStartAsync(ct);
            await UnsubscribeFromAlertsInternalAsync(clientAppId, datatypeId, itemId, ct);
        }


        /// <summary>
        /// Cancel all client observers.
        /// </summary>
        /// <param name="clientAppId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task UnsubscribeClientAsync(ClientAppId clientAppId, CancellationToken ct) {
            await _notificationSupport.WaitForStartAsync(ct);

            foreach (var (datatypeId, observers) in await GetObserversToRemoveAsync(clientAppId, ct)) {
                using var _ = await _observersAccess.DisposableWaitAsync(ct);
                if (!observers.Remove(clientAppId)) {
                    _log.Error("INVALID CONFIGURATION: Client is not subscribed to the datatypeId even though an observer was found");
                }
            }
        }


        /// <summary>
        /// Mark a datatype as Disabled or Ready.  Disabled datatypes cannot produce state and cannot be subscribed for alerts.
        /// Only the UI can make this change.  UI request handlers are async, so this must be an async method.
        /// </summary>
        /// <param name="datatypeId">Datatype to mark as Ready or Disabled.</param>
        /// <param name="state">DatatypeState [to set the datatype to]</param>
        /// <param name="role">UserRole usually "UI" so as to distinguish from API clients as they have no permission to make this request.</param>
        /// <param name="ct">CancellationToken enabling cancellation of this async method.</param>
        public async Task SetDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken ct) {
            await _notificationSupport.WaitForStartAsync(ct);
            await SetDatatypeStateInternalAsync(datatypeId, state, role, ct);
        }


        /// <summary>
        /// Returns the current state of the given DatatypeId.
        /// </summary>
        /// <param name="datatypeId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DatatypeState> GetDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct) {
            await _notificationSupport.WaitForStartAsync(ct);
            return GetDatatypeStateInternal(datatypeId);
        }

        #endregion // AlertManager : Public methods

    }
}
