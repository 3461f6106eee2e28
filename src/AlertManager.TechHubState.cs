/*
 * Holds the fields the TechHub evaluations share, plus three computed members: a device filter
 * built anew from _hardwarePlatform on every read, an initialized flag that is true once
 * AvailableDatatypeMetadata is set, and a notification service created on first read and then
 * reused. The techbase map starts with an empty datatype list for every TechBase value, keyed by
 * that value's guid. An extension method loads the stored custom alert requests and wraps each one
 * in a CustomAlertRequest.
 */
using System.Collections.Concurrent;
using Torritix.Client.Framework.Common.Utilities;
using Torritix.TechHub.Analytics.Common.Extensions;
using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Output;
using Torritix.TechHub.Metadata.Constants;
using Torritix.TechHub.Platform.Common.Utilities;
using Torritix.TechHub.Platform.Common.Utilities.Services.ClientEssentials.OperatingSystemInfo;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Platform;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.Filter;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.Filter.Implementations;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Analytics.AlertManager
{
    /// <summary>The state the TechHub evaluations (AlertManager.TechHubEvaluations.cs) keep.</summary>
    public partial class AlertManager
    {
        /// <summary>
        /// The three platform sources are nullable, and _hardwarePlatform is handed to
        /// HardwareDeviceFilter as it is, null included.
        /// </summary>
        private readonly IAgentInfo? _agentInfo;
        private readonly IHardwarePlatform? _hardwarePlatform;
        private readonly IOperatingSystemInfo? _operatingSystemInfo;
        private readonly AsyncLock _lock = new();
        private Dictionary<DatatypeId, bool> _datatypesWithPendingStateChanges = new();
        // the alert datatypes whose subscriptions name each techbase, by techbase id
        private readonly Dictionary<Guid, List<DatatypeId>> _techBaseGuidsToDatatypeIds = Enum.GetValues<TechBase>().ToDictionary(tb => tb.GetTechBaseGuid(), _ => new List<DatatypeId>());
        private readonly List<DatatypeId> _datatypesToRetrieve = [];
        private readonly ConcurrentDictionary<Guid, List<TechBase>> _executedTechBases = new();
        private readonly List<AlertTriggered> _results = [];
        private List<AlertTriggered> _currentAlerts = [];
        private OsVersion? _osInfo;
        private bool _clearSynchronousAlertsOnStateChange;
        /// <summary>
        /// Starts at long.MaxValue, which is above any real tick count, so a smaller expiration
        /// replaces it when the minimum is taken.
        /// </summary>
        private long _customAlertRequestsMinExpirationTicks = long.MaxValue;
        /// <summary>
        /// Null until _dateTimeNotificationService is first read; that read creates the service
        /// with GetTechBaseRefreshDatetimeAsync and stores it here.
        /// </summary>
        private DateTimeNotificationService? _refreshNotificationService;

        /// <summary>Alerts run only for datatypes this device has the hardware for.</summary>
        private IDeviceFilter _deviceFilter => new HardwareDeviceFilter(_hardwarePlatform);

        /// <summary>The base has taken the alerters and their metadata.</summary>
        private bool _isInitialized => AvailableDatatypeMetadata is not null;

        /// <summary>Tells when the techbase refresh interval has passed since the stored refresh time.</summary>
        private DateTimeNotificationService _dateTimeNotificationService => _refreshNotificationService ??= new(GetTechBaseRefreshDatetimeAsync);

        private partial record SubscriptionKey
        {
            /// <summary>
            /// Uses default record equality, so two keys are equal when both DatatypeId and ItemId
            /// are equal; the ToString override plays no part.
            /// </summary>
            public static IEqualityComparer<SubscriptionKey> Comparer { get; } = EqualityComparer<SubscriptionKey>.Default;
        }
    }

    /// <summary>
    /// GetCustomAlertRequestsAsync calls ToList, so each stored request is wrapped once rather than
    /// on every enumeration.
    /// </summary>
    internal static class AlertDataManagerExtensions
    {
        /// <summary>
        /// One static log, passed to every CustomAlertRequest that GetCustomAlertRequestsAsync
        /// builds.
        /// </summary>
        private static readonly IDtpLog Log = new DtpLog("AlertManager");

        /// <summary>The stored custom alert requests.</summary>
        public static async Task<IEnumerable<CustomAlertRequest>> GetCustomAlertRequestsAsync(this IAnalyticsDataManager dataManager, CancellationToken ct)
            => (await dataManager.LoadCustomAlertRequestsAsync(ct)).Select(r => new CustomAlertRequest(r, Log)).ToList();
    }
}
