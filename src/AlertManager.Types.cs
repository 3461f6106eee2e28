namespace Torritix.TechHub.Analytics.AlertManager;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common.Utilities;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.BaseClasses.AnalyticsManager;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Analytics.Common;

/// <summary>An analysis results processor plugin to generate alerts based on rules.</summary>
[DtpPlugin("{9db632b8-6544-4bff-bc05-786db0b30f8f}", Name, Description)]
[DtpPublisher]
[PublishedInterface(typeof(IAlertManager))]
public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
{
    private static readonly AgentPluginInfo _agentPluginInfo = new()
    {
        PluginName = Name,
        PluginGuid = Torritix.TechHub.Common.PluginInformation.Analytics.AlertManager.Guid,
        PluginVersion = "2.2.2.7456",
        PluginDescription = Description,
        PluginEnabled = true,
        PluginApiVersion = "2.2.2.7456",
    };

    private void Manager_InitializationStateNotification(object? s, InitializationStateEventArgs e)
    {
        this.OnBaseInitialized(e.CurrentState);
    }

    /// <summary>
    /// Starts the manager by subscribing to initialization state changes.
    /// If the manager is already initialized, the initialized notification is raised right away.
    /// </summary>
    /// <returns>A task that completes when the manager has been started.</returns>
    private async Task StartManagerAsync()
    {
        // Subscribe to initialization state changes to handle transitions between initialized and not initialized states
        this.InitializationStateNotification += this.Manager_InitializationStateNotification;

        var state = await this.GetCurrentInitializationStateAsync();
        if (state == InitializationState.Initialized)
        {
            this.OnBaseInitialized(InitializationState.Initialized);
        }
    }

    // A record to represent a unique subscription key with optional specifications
    private partial record SubscriptionKey
    {
        public SubscriptionKey(DatatypeId datatypeId, ItemId itemId)
        {
            this.DatatypeId = datatypeId;
            this.ItemId = itemId;
        }

        public DatatypeId DatatypeId { get; init; }

        public ItemId ItemId { get; init; } = ItemId.All;

        // Override ToString to produce a unique string representation
        public override string ToString()
        {
            return $"{this.DatatypeId}|{this.ItemId}";
        }
    }

    private record ObserverAndParameters(
        IObserver<IAlertDatatypeItem> Observer,
        IAlertParameters Params);

    // A record to represent a unique key for the cache.
    private record CacheKey(DatatypeId DatatypeId, DateOnly Date, IAlertParameters Parameters)
    {
        // A key for an arbitrary window; it equals no daily key.
        public CacheKey(ClientAppId clientAppId, DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, IAlertParameters parameters)
            : this(datatypeId, DateOnly.FromDateTime(fromTime.LocalDateTime), parameters)
        {
            Window = (fromTime, toTime);
        }

        public (DateTimeOffset From, DateTimeOffset To)? Window { get; }
    }

    // A record to represent a unique key for the running alerts.
    private record RunningAlertKey(DatatypeId DatatypeId, ItemId ItemId, DateOnly Date, IAlertParameters Parameters);

    /// <summary>
    /// Observer class to handle new data types.
    /// </summary>
    /// <param name="datatypeId">The datatype which this observer is watching for.</param>
    /// <param name="alertManager">A reference to the parent <see cref="BaseAnalyticsManager{TPlugin, TMetadata}"/> for callbacks.</param>
    private class DatatypeObserver(DatatypeId datatypeId, AlertManager alertManager) : IObserver<(DatatypeId DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> Items)>
    {
        private readonly DatatypeId _datatypeId = datatypeId;
        private readonly AlertManager _alertManager = alertManager;

        /// <inheritdoc />
        public void OnCompleted()
        {
        }

        /// <inheritdoc />
        public void OnError(Exception error)
        {
        }

        /// <inheritdoc />
        public void OnNext((DatatypeId DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> Items) value)
        {
            var (datatypeId, data) = value;

            // Was any of it sent directly to us? Throw away
            if (data.Any(x => x.ClientAppIds.Contains(_alertManager._analyticsAppId)))
            {
                return;
            }

            // Ignore other datatypes
            if (datatypeId != _datatypeId)
            {
                return;
            }

            Task.Run(
                async () =>
            {
                try
                {
                    // Run the real-time alerts
                    await this._alertManager.RunRealTimeAlertAsync(datatypeId, data.Select(x => x.Item), this._alertManager._tokenSource.Token);
                }
                catch (Exception ex)
                {
                    this._alertManager._log.Warning($"Failed to process alerts for {datatypeId}: {ex}");
                }
            });
        }
    }

    /// <summary>
    /// A comparer to be used to compare rules by their DatatypeId.
    /// </summary>
    private class RuleComparerByDatatypeId : IEqualityComparer<DependencyRulesBase>
    {
        /// <inheritdoc />
        public bool Equals(DependencyRulesBase x, DependencyRulesBase y)
        {
            return GetDatatypeId(x.DatatypeType) == GetDatatypeId(y.DatatypeType);
        }

        /// <inheritdoc />
        public int GetHashCode([DisallowNull] DependencyRulesBase obj)
        {
            return GetDatatypeId(obj.DatatypeType).GetHashCode();
        }

        private static DatatypeId GetDatatypeId(Type datatypeType)
        {
            return ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(datatypeType)).Metadata.DatatypeId;
        }
    }
}
