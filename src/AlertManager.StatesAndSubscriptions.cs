/*
 * Adds to the alert manager the paths that subscribe a client to alerts with a datatype's default
 * parameters, change a datatype's state under role rules, and hook custom alerts to source data
 * delivered by .NET events. A state change reads the previous state while holding the datatype's
 * access handle, rejects non-administrators touching the admin-disabled state, persists
 * administrator changes and passes them on to custom alert requests, then records the new state
 * and raises DatatypeStateChanged. Datatype subscription runs under _subscriptionSync and sets
 * _subscribed only when at least one subscription exists, so a later call can try again.
 */
namespace Torritix.TechHub.Analytics.AlertManager
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.TechHub.Analytics.AlertManager.Interfaces;
    using Torritix.TechHub.Analytics.Common;
    using Torritix.TechHub.Common;
    using Torritix.TechHub.Common.Attributes;
    using Torritix.TechHub.Common.PluginInterfaces;
    using Torritix.TechHub.Common.PluginInterfaces.Analytics;
    using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
    using Torritix.TechHub.Common.Utilities.Extensions;
    using Torritix.TechHub.Configuration;
    using Torritix.TechHub.Metadata.Interfaces;
    using Torritix.TechHub.Sdk.Common;
    using Torritix.TechHub.Sdk.Common.Identifiers;
    using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
    using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;
    using Torritix.TechHub.Sdk.Common.Utilities.Tasks;
    using Torritix.TechHub.Sdk.Exceptions;
    using Torritix.TechHub.Sdk.Metadata;

    /// <summary>
    ///     Manages DTP alerts.
    /// </summary>
    public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
    {
        private enum DatabaseBehavior
        {
            Store = 1,
            DoNotStore = 2
        }

        public async Task SubscribeForAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IObserver<IAlertDatatypeItem> observer, CancellationToken ct)
        {
            // Waits for notification support to report that it has started before subscribing;
            // cancelling ct ends the wait.
            await this._notificationSupport.WaitForStartAsync(ct);
            // The parameters come from the matching datatype's DefaultAlertParameters, so callers
            // of this method cannot supply their own.
            await this.SubscribeForAlertsInternalAsync(clientAppId, datatypeId, itemId, (this.AvailableDatatypeMetadata.FirstOrDefault(m => m.DatatypeId == datatypeId) ?? throw new KeyNotFoundException($"Unknown datatype {datatypeId}")).DefaultAlertParameters, observer, ct);
        }

        private async Task SetDatatypeStateInternalAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken ct)
        {
            // Rejects calls made while AvailableDatatypeMetadata is still null.
            if (this.AvailableDatatypeMetadata == null) {
                throw new DtpException("Cannot call SetDatatypeStateAsync before the collectors have been started.");
            }

            IAlertDatatypeMetadata metadata = this.GetMetadata(datatypeId);
            if (metadata == null) {
                throw new ArgumentException("No metadata corresponds to id datatypeId", nameof(datatypeId));
            }

            DatatypeState previousState = default(DatatypeState);
            // Only the read of the previous state happens while the per-datatype access handle is
            // held.
            using (await this._datatypeStatesAccess.AcquireAsync(datatypeId, ct)) {
                previousState = this.GetDatatypeStateInternal(datatypeId);
            }

            // Example: a non-administrator moving AdminDisabled to Enabled, or Enabled to
            // AdminDisabled, is rejected, while Enabled to Disabled passes this check.
            if ((previousState == DatatypeState.AdminDisabled || state == DatatypeState.AdminDisabled) && role != UserRole.Administrator) {
                throw new ConfigurationException($"A caller with role {role} cannot change a datatype from/to {DatatypeState.AdminDisabled}");
            }

            // Administrator changes are persisted first; a false result or an exception aborts
            // before the in-memory state changes or any event is raised.
            if (role == UserRole.Administrator) {
                try {
                    if (!await this._analyticsDm.UpdateDatatypeStateAsync(datatypeId, state, ct)) {
                        throw new DtpException("The admin state change was not persisted to the DB");
                    }
                }
                catch (Exception ex) {
                    this._log.Error(ex, "Failed to persist admin state change");
                    throw;
                }

                // For custom alerts, the administrator's new state is passed to
                // ControlRequestsAsync together with the metadata.
                if (metadata.AlertType == AlertType.Custom) {
                    await this.ControlRequestsAsync(metadata, state, ct);
                }
            }

            try {
                // Example: a custom datatype that is AdminEnabled and asked to become Enabled
                // keeps AdminEnabled while any entry in _customAlertRequests has this datatype id,
                // and returns without raising DatatypeStateChanged; for an administrator caller
                // the database update has already run by this point.
                if (metadata.AlertType == AlertType.Custom && previousState == DatatypeState.AdminEnabled && state == DatatypeState.Enabled && this._customAlertRequests.Any(r => r.Key.DatatypeId == datatypeId)) {
                    this._log.Info("Ignoring request for " + metadata.Name + " to become dormant as it is currently enabled with active requests");
                    return;
                }

                // Overwrites any existing entry for the id.
                this._datatypeStates[datatypeId] = state;
            }
            catch (Exception ex) {
                this._log.Error("Failed to change the state of a datatype").Debug(datatypeId, ex);
                throw;
            }

            // Raised only after the state was stored; previousState and state are passed even when
            // they are equal.
            if (this.DatatypeStateChanged != null) {
                await this.DatatypeStateChanged.SafeInvokeAsync(this, new DatatypeStateChangedEventArgs(datatypeId, previousState, state));
            }
        }

        private async Task SubscribeToDatatypesAsync()
        {
            // Waits without a timeout, so concurrent calls run one at a time; only _tokenSource
            // can cancel the wait.
            using (await this._subscriptionSync.SpinAsync(Timeout.InfiniteTimeSpan, this._tokenSource.Token)) {
                // Does nothing once subscribed or while _streaming is null.
                if (this._subscribed || this._streaming == null) {
                    return;
                }

                try {
                    // Collects the source rules of custom alerts that are delivered by .NET
                    // events, de-duplicated with RuleComparerByDatatypeId.
                    IEnumerable<DependencyRulesBase> rules = this.AvailableDatatypeMetadata
                                                                 .Where(m => m.AlertType == AlertType.Custom)
                                                                 .SelectMany(m => m.DependencyRules)
                                                                 .Where(d => d.RetrievalOptions == RetrievalOptions.DotNetEvent)
                                                                 .Distinct(new RuleComparerByDatatypeId());
                    // Returning here leaves _subscribed false.
                    if (!rules.Any()) {
                        return;
                    }

                    foreach (DependencyRulesBase rule in rules) {
                        try {
                            // The id is read from the metadata of a new instance of the rule's
                            // DatatypeType, which must implement
                            // IMetadataProvider<IDatatypeMetadata> and have a public parameterless
                            // constructor.
                            DatatypeId datatypeId = ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(rule.DatatypeType)).Metadata.DatatypeId;
                            this._log.Info("Subscribing for " + rule.DatatypeType.Name + " data notifications...");
                            // Each subscription gets its own DatatypeObserver bound to this
                            // manager and the source datatype id.
                            DatatypeSubscriptionId subscriptionId = await this._streaming.SubscribeToDatatypeAsync(datatypeId, new DatatypeObserver(datatypeId, this), this._tokenSource.Token);
                            this._log.Info($"Added subscription for {rule.DatatypeType.Name} with id {subscriptionId}");
                            this._subscriptions.Add(subscriptionId);
                        }
                        catch (Exception ex) {
                            // A failure for one rule is logged and the loop moves on to the next
                            // rule.
                            this._log.Warning($"Failed to subscribed for {rule.DatatypeType.Name} notifications: {ex}");
                        }
                    }

                    // Example: three rules with one failure leave two ids in _subscriptions and
                    // set _subscribed true; if all fail it stays false, so a later call tries
                    // again.
                    this._subscribed = this._subscriptions.Any();
                    return;
                }
                catch (Exception ex) {
                    this._log.Error($"An exception occurred in {nameof(SubscribeToDatatypesAsync)}: {ex}");
                }

                // Reached only after an exception outside the per-rule handling.
                this._subscribed = false;
            }
        }
    }
}
