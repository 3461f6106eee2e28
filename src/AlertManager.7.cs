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
        #region Subscribing & Unsubscribing

        /// <summary>
        /// Subscribes to the Instrumentation Manager for datatype data.
        /// </summary>
        private async Task SubscribeToDatatypesAsync()
        {
            using var _ = await _subscriptionSync.SpinAsync(Timeout.InfiniteTimeSpan, _tokenSource.Token);

            if (_subscribed) return;
            if (_streaming == null) return;

            try
            {
                var rulesRequiringDataByType = AvailableDatatypeMetadata
                                               .Where(m => m.AlertType == AlertType.Statistical)
                                               .SelectMany(m => m.DependencyRules)
                                               .Where(d => (d.RetrievalOptions & RetrievalOptions.Streaming) > 0)
                                               .Distinct(new RuleComparerByDatatypeId());

                if (!rulesRequiringDataByType.Any()) return;

                foreach (var rule in rulesRequiringDataByType)
                {
                    try
                    {
                        var datatypeId = ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(rule.DatatypeType)).Metadata.DatatypeId;
                        _log.Info($"Subscribing for {rule.DatatypeType.Name} data notifications...");
                        var subscription = await _streaming.SubscribeToDatatypeAsync(datatypeId, new DatatypeObserver(datatypeId, this), _tokenSource.Token);
                        _log.Info($"Added subscription for {rule.DatatypeType.Name} with id {subscription}");
                        _subscriptions.Add(subscription);
                    }
                    catch(Exception e)
                    {
                        _log.Warning($"Failed to subscribed for {rule.DatatypeType.Name} notifications: {e}");
                    }
                }

                _subscribed = _subscriptions.Any();
            }
            catch (Exception e)
            {
                _log.Error($"An exception occurred in {nameof(SubscribeToDatatypesAsync)}: {e}");
                _subscribed = false;
            }
        }

        #endregion

        /// <summary>
        /// Seeds the internal datatype states cache.
        /// </summary>
        private async Task LoadDatatypeStatesAsync(CancellationToken ct)
        {
            try
            {
                if (_datatypesLoaded) return;
                using var _ = await _datatypeLoadSync.SpinAsync(Timeout.InfiniteTimeSpan, _tokenSource.Token);

                if (_datatypesLoaded) return;

                if (_analyticsDm == null) throw new PluginNotReadyException($"The Data Manager dependency has not been initialized yet");
                if (AvailableDatatypeMetadata?.Any() != true) throw new PluginNotReadyException($"The analyzers have not been initialized yet");

                foreach (var metadata in AvailableDatatypeMetadata)
                {
                    try
                    {
                        var storedDefaultState = await _analyticsDm.LoadDatatypeStateAsync(metadata.DatatypeId, ct);
                        if (!storedDefaultState.IsValid())
                        {
                            await _analyticsDm.SaveIfNotFoundDatatypeStateAsync(metadata.DatatypeId, metadata.Name, metadata.Version, metadata.DefaultState, ct);
                            storedDefaultState = metadata.DefaultState;
                        }

                        using (await _datatypeStatesAccess.AcquireAsync(metadata.DatatypeId, ct))
                        {
                            _datatypeStates[metadata.DatatypeId] = storedDefaultState;
                        }

                        if (DatatypeStateChanged != null) await DatatypeStateChanged.SafeInvokeAsync(this, new DatatypeStateChangedEventArgs(metadata.DatatypeId, DatatypeState.Disabled, storedDefaultState));

                        _log.Trace(metadata.DatatypeId, $"{nameof(LoadDatatypeStatesAsync)}: added with state {storedDefaultState}!");
                        _defaultsSubmitted[metadata.DatatypeId] = false;
                        if (storedDefaultState == DatatypeState.Enabled)
                        {
                            var request = new CustomAlertRequestData(_defaultAppId, metadata.DatatypeId, ItemId.All, metadata.DefaultAlertParameters, Timeout.InfiniteTimeSpan);
                            await RegisterCustomAlertInMemoryAsync(request, metadata, ct);
                            _defaultsSubmitted[metadata.DatatypeId] = true;
                        }
                    }
                    catch (Exception e)
                    {
                        var message = "Failed to load the datatype state.";
                        _log.Error(metadata.DatatypeId, message).Debug(metadata.DatatypeId, e, message);
                    }
                }

                _datatypesLoaded = true;
            }
            catch (Exception e)
            {
                _log.Warning($"An exception occurred during {nameof(LoadDatatypeStatesAsync)}: {e}");
            }
        }

        /// <summary>
        /// Loads the active configuration profiles and submits their alert requests.
        /// </summary>
        private async Task LoadConfigurationProfilesAsync(CancellationToken ct)
        {
            try
            {
                if (_profilesLoaded) return;
                using var _ = await _profilesSync.SpinAsync(Timeout.InfiniteTimeSpan, ct);

                if (_profilesLoaded) return;

                if (_analyticsDm == null) throw new PluginNotReadyException($"The Data Manager dependency has not been initialized yet");

                var profiles = await _analyticsDm.LoadConfigurationProfilesAsync(ct);

                foreach (var profile in profiles.Where(p => p.State == ProfileState.Active))
                {
                    foreach (var datatypeId in profile.DatatypeIds)
                    {
                        var datatypeMetadata = GetMetadata(datatypeId);

                        if (datatypeMetadata == null)
                        {
                            _log.Info($"{datatypeId} is not an alert datatypeId");
                            continue;
                        }

                        try
                        {
                            if (datatypeMetadata.AlertType == AlertType.Triggered)
                            {
                                await SetDatatypeStateInternalAsync(datatypeId, DatatypeState.Enabled, UserRole.User, ct);
                                _log.Info($"Enabled datatype {datatypeId} for profile {profile.ProfileName}");
                                continue;
                            }

                            var request = new CustomAlertRequestData(new ClientAppId(profile.ProfileId.ToString()), datatypeId, ItemId.All, datatypeMetadata.DefaultAlertParameters, Timeout.InfiniteTimeSpan);

                            await RegisterCustomAlertRequestInternalAsync(request, DatabaseBehavior.DoNotStore, ct);
                            _log.Info($"Requested datatype {datatypeId} for profile {profile.ProfileName}");
                        }
                        catch (Exception e)
                        {
                            _log.Error($"Failed to submit configuration profile custom alert request for datatypeId {datatypeId}").Debug(e);
                        }
                    }
                }

                _profilesLoaded = true;
            }
            catch (Exception e)
            {
                _log.Warning($"An exception occurred during {nameof(LoadConfigurationProfilesAsync)}: {e}");
            }
        }

        /// <summary>
        /// Loads <see cref="ICustomAlertRequestOptions"/> from the database.
        /// </summary>
        private async Task LoadCustomAlertsAsync(CancellationToken ct)
        {
            var requestsToRemove = new List<CustomAlertRequestData>();

            async Task RemoveUnusedRequestsAsync()
            {
                var missing     = requestsToRemove.Where(r => GetDatatypeState(r.DatatypeId) != DatatypeState.Enabled).ToList();
                var missingConv = missing.Select(r => (r.ClientAppId, r.DatatypeId, r.ItemId));

                if (!missing.Any()) return;

                if (await _analyticsDm.RemoveCustomAlertRequestsAsync(missingConv, ct))
                {
                    foreach (var mc in missing) requestsToRemove.Remove(mc);
                }
                else
                {
                    _log.Error("Failed to remove unused custom alert requests!");
                }
            }

            try
            {
                if (_customAlertsLoaded) return;
                using var _ = await _customAlertsSync.SpinAsync(Timeout.InfiniteTimeSpan, ct);

                if (_customAlertsLoaded) return;

                if (_analyticsDm == null) throw new PluginNotReadyException($"The Data Manager dependency has not been initialized yet");

                _log.Trace($"{nameof(LoadCustomAlertsAsync)}: Attempting to load collection requests");
                var collectionOptions = await _analyticsDm.LoadCustomAlertRequestsAsync(ct);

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
                        if (option.DatatypeState != DatatypeState.Enabled)
                        {
                            requestsToRemove.Add(option);
                            continue;
                        }

                        var parameters = (IAlertParameters)JsonConvert.DeserializeObject(option.ParametersString, GetMetadata(option.DatatypeId).AlertParametersType);
                        var request = CustomAlertRequestData.Create(option.ClientAppId, option.DatatypeId, option.ItemId, parameters, option.RequestId, option.Received, option.Duration);

                        await RegisterCustomAlertRequestInternalAsync(request, DatabaseBehavior.DoNotStore, ct);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e, "Failed to restore a custom alert request");
                    }
                }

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
                var snapshot = new List<DatatypeSubscriptionId>(_subscriptions);
                foreach (var subscription in snapshot)
                {
                    try
                    {
                        await _streaming.UnsubscribeFromDatatypeAsync(subscription, _tokenSource.Token);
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

        /// <summary>
        /// Loads the metadata in response to the <see cref="BaseAnalyticsManager{TPlugin,TDatatypeMetadata}._managersInitialized"/> event being raised.
        /// </summary>
        /// <param name="state"></param>
        private async void OnBaseInitialized(InitializationState state)
        {
            try
            {
                if (_baseInitialized) return;
                _baseInitialized = state == InitializationState.Initialized;
                if (!_baseInitialized) return;

                if (!_subscribed)
                {
                    await SubscribeToDatatypesAsync();
                }
                if (!_datatypesLoaded)
                {
                    await LoadDatatypeStatesAsync(_tokenSource.Token);
                }
                if (_notificationSupport.InitializationConditionsMet())
                {
                    _notificationSupport.SignalInitialization();
                }
                if (!_customAlertsLoaded)
                {
                    await LoadCustomAlertsAsync(_tokenSource.Token);
                }
                if (!_profilesLoaded)
                {
                    await LoadConfigurationProfilesAsync(_tokenSource.Token);
                }
            }
            catch (Exception e)
            {
                _log.Error($"An unexpected exception occurred during {nameof(OnBaseInitialized)}: {e}");
            }
        }

        #endregion
    }
}
