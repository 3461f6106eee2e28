/*
 * Restores the alert manager's saved state once base initialization reports success.
 * OnBaseInitialized runs the steps in a fixed order: subscribe to datatypes, load each datatype's
 * saved state, signal readiness, then replay saved custom alert requests and load configuration
 * profiles. Each loader checks its own flag, takes a lock, then checks the flag again, so callers
 * running at the same time do the work only once. The flag is set only when the loader gets past
 * its loop, so a run that throws earlier leaves it unset and a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Exceptions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using Newtonsoft.Json;

namespace Torritix.TechHub.Analytics.AlertManager {

    public partial class AlertManager {

        #region Private Methods

        private async Task LoadDatatypeStatesAsync(CancellationToken ct) {
            try {
                // Lock-free fast path; the check is repeated after the lock because another caller
                // may finish loading while this one waits.
                if (_datatypesLoaded) {
                    return;
                }

                using var _ = await _datatypeLoadSync.SpinAsync(Timeout.InfiniteTimeSpan, _tokenSource.Token);

                if (_datatypesLoaded) {
                    return;
                }

                // Throwing here reaches the outer handler, which logs a warning and leaves
                // _datatypesLoaded false.
                if (_analyticsDm is null) {
                    throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
                }

                if (AvailableDatatypeMetadata?.Any() != true) {
                    throw new PluginNotReadyException("The analyzers have not been initialized yet");
                }

                foreach (IAlertDatatypeMetadata analyzer in AvailableDatatypeMetadata) {
                    try {
                        DatatypeState state = await _analyticsDm.LoadDatatypeStateAsync(analyzer.DatatypeId, ct);
                        // When the stored value is not a defined DatatypeState, the analyzer's
                        // default is passed to SaveIfNotFoundDatatypeStateAsync and also used in
                        // memory.
                        if (!EnumValidator.IsValid(state)) {
                            await _analyticsDm.SaveIfNotFoundDatatypeStateAsync(analyzer.DatatypeId, analyzer.Name, analyzer.Version, analyzer.DefaultState, ct);

                            state = analyzer.DefaultState;
                        }

                        // A per-datatype lock guards the write to the shared _datatypeStates map.
                        using (await _datatypeStatesAccess.AcquireAsync(analyzer.DatatypeId, ct)) {
                            _datatypeStates[analyzer.DatatypeId] = state;
                        }

                        if (DatatypeStateChanged != null) {
                            // Subscribers see each datatype move from Uninitialized to its loaded
                            // state.
                            await DatatypeStateChanged.SafeInvokeAsync(this, new DatatypeStateChangedEventArgs(analyzer.DatatypeId, DatatypeState.Uninitialized, state));
                        }

                        _log.Trace(analyzer.DatatypeId, $"{nameof(LoadDatatypeStatesAsync)}: added with state {state}!");

                        // Reset first, so the flag is true only when the default registration
                        // below completes.
                        _defaultsSubmitted[analyzer.DatatypeId] = false;

                        if (state == DatatypeState.AlwaysOn) {
                            // An AlwaysOn datatype gets a request under _defaultAppId that covers
                            // every item, uses the analyzer's default parameters and never
                            // expires. It is registered in memory only.
                            CustomAlertRequestData request = new(_defaultAppId, analyzer.DatatypeId, ItemId.All, analyzer.DefaultAlertParameters, Timeout.InfiniteTimeSpan);

                            await RegisterCustomAlertInMemoryAsync(request, analyzer, ct);
                            _defaultsSubmitted[analyzer.DatatypeId] = true;
                        }
                    } catch (Exception e) {
                        string msg = "Failed to load the datatype state.";
                        _log.Error(analyzer.DatatypeId, msg)
                           .Debug(analyzer.DatatypeId, e, msg);
                    }
                }

                // Reached even when single datatypes failed, because the inner handler catches
                // those failures, so a later call does not retry them.
                _datatypesLoaded = true;
            } catch (Exception e) {
                _log.Warning($"An exception occurred during {nameof(LoadDatatypeStatesAsync)}: {e}");
            }
        }

        /// <summary>
        /// Perform initialization here.
        /// </summary>
        /// <param name="state">The state resulting from the initialization.</param>
        protected override async void OnBaseInitialized(InitializationState state) {
            try {
                // Once a successful initialization is recorded, later calls return at once.
                if (_baseInitialized) {
                    return;
                }

                // Any state other than Initialized leaves the flag false, so a later successful
                // call can still run the steps below.
                _baseInitialized = state == InitializationState.Initialized;

                if (!_baseInitialized) {
                    return;
                }

                foreach (var _ in AvailableDatatypeMetadata) { }

                if (!_subscribed) {
                    await SubscribeToDatatypesAsync();
                }

                if (!_datatypesLoaded) {
                    await LoadDatatypeStatesAsync(_tokenSource.Token);
                }

                // Readiness is signalled after datatype states are loaded and before custom alerts
                // are restored.
                if (_notificationSupport.InitializationConditionsMet()) {
                    _notificationSupport.SignalInitialization();
                }

                if (!_customAlertsLoaded) {
                    await LoadCustomAlertsAsync(_tokenSource.Token);
                }

                if (!_profilesLoaded) {
                    await LoadConfigurationProfilesAsync(_tokenSource.Token);
                }
            }
            catch (Exception e) {
                // Every failure ends here and is only logged; the caller receives nothing.
                _log.Error($"An unexpected exception occurred during {nameof(OnBaseInitialized)}: {e}");
            }
        }

        #endregion

    }

}
