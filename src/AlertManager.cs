using System.Diagnostics;
using System.Runtime.InteropServices;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Dtos;
using Torritix.Client.Framework.Common.Logging;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.AnalysisManager;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Analytics.Common.Database.DTOs;
using Torritix.TechHub.Analytics.Common.Database.DTOs.CustomAlert;
using Torritix.TechHub.Analytics.Common.Database.Persistence.CustomAlert;
using Torritix.TechHub.Analytics.Common.Database.Persistence.CustomAlert.Types;
using Torritix.TechHub.Analytics.Common.Database.Persistence.DatabaseMigrations;
using Torritix.TechHub.Analytics.Common.Database.Persistence.DTOs;
using Torritix.TechHub.Analytics.Common.Database.Persistence.Types;
using Torritix.TechHub.Analytics.Common.Exceptions;
using Torritix.TechHub.Analytics.Common.Resources;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Models.Metadata.Datatypes;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using static Torritix.TechHub.Analytics.AnalysisManager.Utilities.DatatypeAlerts;
using Torritix.TechHub.Analytics.Common.Database.DTOs.CustomAlert;
using static Torritix.TechHub.Common.Utilities.Constants.Database;
using Torritix.TechHub.Metadata.Attributes;
using Torritix.TechHub.Platform.Common.Database.Persistence.ExtensionMethods;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Resources;
using Torritix.TechHub.Sdk.Common.Utilities.Constants;

namespace Torritix.TechHub.Analytics.AlertManager;

/// <summary>
/// Central location for datatype alert management.  Datatypes that genenerate alerts register with this
/// plugin when initialized.  All other plugins that wish to gather alerts for specific datatypes and items
/// can communicate directly with this plugin to gather that information.
/// </summary>
[DtpPlugin("{9db632b8-6544-4bff-bc05-786db0b30f8f}",
           name: Name,
           description: Description)]
[DtpPublisher]
[PublishedInterface(typeof(IAlertManager))]
public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>,
                                    IAgentPlugin,
                                    IAlertManager,
                                    IInitializationNotificationSupport,
                                    IDatatypeStateManagement
{
    /// <inheritdoc />
    public event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;
    private readonly Dictionary<SubscriptionKey, List<CustomAlertRequest>> _customAlertRequests = new(); // client/datatype/item -> observers
    private readonly KeyedSemaphore<SubscriptionKey> _customAlertRequestsAccess = new();
    private readonly Dictionary<SubscriptionKey, Dictionary<ClientAppId, ObserverAndParameters>> _observers = new(); // client/datatype/item -> observers
    private readonly SemaphoreSlim _observersAccess = new(1, 1);
    private readonly KeyedSemaphore<RunningAlertKey> _runningAlertsAccess = new();
    private const string Name = "Alert Manager Plugin";
    private const string LogId = "AlertManager";
    private const string Description = "Manages DTP alerts.";
    private readonly List<DatatypeSubscriptionId> _subscriptions = [];
    private readonly AsyncSpinLock _subscriptionSync = new();
    private readonly Dictionary<DatatypeId, DatatypeState> _datatypeStates = new();
    private readonly KeyedSemaphore<DatatypeId> _datatypeStatesAccess = new();
    private readonly DatatypeCache<IAlertDatatypeItem, CacheKey> _datatypeCache;
    private readonly AsyncSpinLock _datatypeLoadSync = new();
    private readonly AsyncSpinLock _customAlertsSync = new();
    private readonly AsyncSpinLock _profilesSync = new();
    private readonly InitializationNotificationSupport _notificationSupport;
    private readonly PluginDependencyHelper _pluginHelper;
    private bool _baseInitialized;
    private bool _subscribed;
    private volatile bool _datatypesLoaded;
    private volatile bool _customAlertsLoaded;
    private volatile bool _profilesLoaded;
    private readonly AdminDatatypeStateWatcher<IAlertDatatypeMetadata> _stateWatcher;

    private IAnalysisManager? _analysisManager => _pluginHelper.GetPlugin<IAnalysisManager>();
    private IPrivateDataStreamingSupport? _streaming => _pluginHelper.GetPlugin<IPrivateDataStreamingSupport>();

    private readonly ClientAppId _defaultAppId = new ClientAppId("{ef49f010-23d3-4ce6-9cfc-2921c82b8500}");
    private readonly Dictionary<DatatypeId, bool> _defaultsSubmitted = new();

    /// <summary>
    ///     The constructor for the Alert Manager.
    /// </summary>
    /// <param name="agent">The agent in which this plugin is indirectly instantiated in.</param>
    public AlertManager(IAgent agent)
        : base(LogId)
    {
        _pluginHelper = new PluginDependencyHelper(agent, _log, [ typeof(IAnalysisManager), typeof(IPrivateDataStreamingSupport) ], e =>
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // we were notified that a dependency is being initialized.. if we aren't subscribed or
                    // datatypes are not loaded, then this is our chance to retry, since we might have missed
                    // our only opportunity to load and inform datatypes of our need to use them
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

                    if (!_profilesLoaded)
                    {
                        await LoadConfigurationProfilesAsync(_tokenSource.Token);
                    }

                    if (!_customAlertsLoaded)
                    {
                        await LoadCustomAlertsAsync(_tokenSource.Token);
                    }
                }
                catch (Exception ex)
                {
                    // ignore any exceptions in this continuation task
                    _log.Warning($"An unexpected exception occurred while responding to plugin availability: {ex}");
                }
            }, _tokenSource.Token);

            if (_notificationSupport.InitializationConditionsMet())
            {
                _notificationSupport.SignalInitialization();
            }
        });

        _notificationSupport = new InitializationNotificationSupport(this, _log,
        [
            () => _analysisManager is not null,
            () => _streaming is not null,
            () => _subscribed,
            () => _datatypesLoaded,
        ]);
        _notificationSupport.InitializationStateNotification += (s, e) => InitializationStateNotification?.SafeInvoke(s, e);

        // nonblocking initialization
        _ = Task.Run(async () =>
        {
            await ExecuteBaseInitializationAsync();
        });

        _datatypeCache = new DatatypeCache<IAlertDatatypeItem, CacheKey>(_log);

        _stateWatcher = new AdminDatatypeStateWatcher<IAlertDatatypeMetadata>(this,
            Path.Join(AgentInstance.Current.RegKeyAppProduct?.Name ?? "HKLM:\\SOFTWARE\\Torritix\\DTP.Analytics.SubAgent", "AlertDatatypeState"),
            "Set",
            _log);
    }

    /// <inheritdoc />
    public AgentPluginInfo GetAgentPluginInfo() => _agentPluginInfo;

    /// <inheritdoc />
    public void OnStartPlugin()
    {
        _log?.Trace("Starting...");
        using (new Disposable(() => _log?.Trace("Started."), _log))
        {
            base.OnStart();
        }
    }

    /// <inheritdoc />
    public void OnStopPlugin()
    {
        _log?.Trace("Stopping...");
        using (new Disposable(() => _log?.Trace("Stopped."), _log))
        {
            _stateWatcher?.Dispose();
            UnsubscribeFromDatatypes();
            base.OnStop();
        }
    }

    /// <summary>
    /// Debug logic for performance metrics and timing on operations.
    /// </summary>
    /// <param name="p">A Performance object.</param>
    /// <param name="timedData">A string identifying what has timing data.</param>
    private void Log(Performance p,
                     string timedData)
    {
        _log.Trace($"{timedData} took : {p.ExecutionTimeSpan:hh\\:mm\\:ss\\.fff}");
    }

    /// <summary>
    /// Runs a custom alert for the given parameters and returns the OBSERVABLE alert result.
    /// </summary>
    /// <param name="clientAppId">The identifier of the client executing this alert.</param>
    /// <param name="datatypeId">The identifier of the datatype for which to report alerts.</param>
    /// <param name="itemId">The specific item for which to report alerts.</param>
    /// <param name="fromTime">The start date and time for the window over which to produce alerts.</param>
    /// <param name="toTime">The end date and time for the window over which to produce alerts.</param>
    /// <param name="parameters">The parameters for the custom alert</param>
    /// <param name="ct">The cancellation token from the caller.</param>
    /// <returns>An enumerable of items matching the alert criteria.</returns>
    public async Task<IEnumerable<IAlertDatatypeItem>> RunCustomAlertAsync(ClientAppId clientAppId,
                                                                           DatatypeId datatypeId,
                                                                           ItemId itemId,
                                                                           DateTimeOffset fromTime,
                                                                           DateTimeOffset toTime,
                                                                           IAlertParameters? parameters,
                                                                           CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        using var linkedToken = LinkToken(ct);

        ThrowIfDisabledDatatype(datatypeId);

        // Validate time parameters
        ValidateTimeParameters(fromTime, toTime, _log);

        var metadata = GetMetadata(datatypeId);

        return await RunComputedAlertInternalAsync(clientAppId, metadata, itemId, fromTime, toTime, parameters, linkedToken.Token);
    }

    /// <summary>
    /// Triggers a default alert for the given parameters and returns the OBSERVABLE alert result
    /// </summary>
    /// <param name="clientAppId">The identifier of the client executing this alert.</param>
    /// <param name="datatypeId">The identifier of the datatype for which to report alerts.</param>
    /// <param name="itemId">The specific item for which to report alerts.</param>
    /// <param name="fromTime">The start date and time for the window over which to produce alerts.</param>
    /// <param name="toTime">The end date and time for the window over which to produce alerts.</param>
    /// <param name="ct">The cancellation token from the caller.</param>
    /// <returns>An enumerable of items matching the alert criteria.</returns>
    public async Task<IEnumerable<IAlertDatatypeItem>> RunDefaultAlertAsync(ClientAppId clientAppId,
                                                                            DatatypeId datatypeId,
                                                                            ItemId itemId,
                                                                            DateTimeOffset fromTime,
                                                                            DateTimeOffset toTime,
                                                                            CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        using var linkedToken = LinkToken(ct);

        ThrowIfDisabledDatatype(datatypeId);

        // Validate time parameters
        ValidateTimeParameters(fromTime, toTime, _log);

        var metadata = GetMetadata(datatypeId);

        return await RunComputedAlertInternalAsync(clientAppId, metadata, itemId, fromTime, toTime, metadata.DefaultAlertParameters, linkedToken.Token);
    }

    /// <summary>
    /// Runs a custom daily alert for the given parameters and returns the OBSERVABLE alert result.
    /// </summary>
    /// <param name="clientAppId">The identifier of the client executing this alert.</param>
    /// <param name="datatypeId">The identifier of the datatype for which to report alerts.</param>
    /// <param name="itemId">The specific item for which to report alerts.</param>
    /// <param name="alertDate">The date over which to produce daily alerts.</param>
    /// <param name="parameters">The parameters for the custom alert</param>
    /// <param name="ct">The cancellation token from the caller.</param>
    /// <returns>An enumerable of items matching the alert criteria.</returns>
    public async Task<IEnumerable<IAlertDatatypeItem>> RunCustomDailyAlertAsync(ClientAppId clientAppId,
                                                                                DatatypeId datatypeId,
                                                                                ItemId itemId,
                                                                                DateOnly alertDate,
                                                                                IAlertParameters? parameters,
                                                                                CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        using var linkedToken = LinkToken(ct);

        ThrowIfDisabledDatatype(datatypeId);

        return await RunDailyAlertInternalAsync(clientAppId, datatypeId, itemId, alertDate, parameters, linkedToken.Token);
    }

    /// <summary>
    /// Triggers a default alert for the given parameters and returns the OBSERVABLE alert result
    /// </summary>
    /// <param name="clientAppId">The identifier of the client executing this alert.</param>
    /// <param name="datatypeId">The identifier of the datatype for which to report alerts.</param>
    /// <param name="itemId">The specific item for which to report alerts.</param>
    /// <param name="alertDate">The date over which to produce daily alerts.</param>
    /// <param name="ct">The cancellation token from the caller.</param>
    /// <returns>An enumerable of items matching the alert criteria.</returns>
    public async Task<IEnumerable<IAlertDatatypeItem>> RunDefaultDailyAlertAsync(ClientAppId clientAppId,
                                                                                 DatatypeId datatypeId,
                                                                                 ItemId itemId,
                                                                                 DateOnly alertDate,
                                                                                 CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        using var linkedToken = LinkToken(ct);

        ThrowIfDisabledDatatype(datatypeId);

        var metadata = GetMetadata(datatypeId);

        return await RunDailyAlertInternalAsync(clientAppId, datatypeId, itemId, alertDate, metadata.DefaultAlertParameters, linkedToken.Token);
    }

    private async Task<IEnumerable<IAlertDatatypeItem>> RunDailyAlertInternalAsync(ClientAppId clientAppId,
                                                                                   DatatypeId datatypeId,
                                                                                   ItemId itemId,
                                                                                   DateOnly alertDate,
                                                                                   IAlertParameters? parameters,
                                                                                   CancellationToken ct)
    {
        // Validate date parameters
        IEnumerable<IAlertDatatypeItem>? ranAllResult = default;
        var offset = DateTimeOffset.Now.GetLocalUtcOffset();

        var from = alertDate.ToLocalMidnight(offset);
        var to = alertDate.AddDays(1).ToLocalMidnight(offset);
        ValidateTimeParameters(from, to, _log);

        var cacheKey = new CacheKey(datatypeId, alertDate, parameters);
        var requestSpecificKey = new RunningAlertKey(datatypeId, itemId, alertDate, parameters);

        IDisposable? locked = null;
        IDisposable? lockedAll = null;
        try
        {
            // prevent others from waiting on us before we've even started
            // if we can't lock this key, we're already running

            if (!_runningAlertsAccess.TryAcquire(requestSpecificKey, out locked))
            {
                var results = await WaitForRunningAlertAsync(clientAppId, datatypeId, itemId, from, to, cacheKey, requestSpecificKey, now => now >= to, ct);
                if (results.Any())
                {
                    // we were already awaiting this run.. let that out call complete, so we'll be done here
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran alert");
                    return results;
                }
            }

            // if a concurrent call for a specific item ran alert-all, we can use that data
            // for this specific item instead of rerunning the query
            var runAllKey = new RunningAlertKey(datatypeId, ItemId.All, alertDate, parameters);
            if (itemId.IsSpecific && !_runningAlertsAccess.TryAcquire(runAllKey, out lockedAll))
            {
                ranAllResult = await WaitForRunningAlertAsync(clientAppId, datatypeId, itemId, from, to, cacheKey, runAllKey, now => now >= to, ct);

                // we were already awaiting this run.. let that out call complete, so we'll be done here
                if (ranAllResult.Any())
                {
                    _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a concurrently ran alert for all items");
                    return ranAllResult;
                }
            }

            // if we're here with both locks still held, we're responsible for running the alert

            // first.. is the requested data already cached?
            var cached = await CheckForCachedDataAsync(clientAppId, datatypeId, itemId, from, to, cacheKey, now => now >= to, ct);
            if (cached.Any())
            {
                _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a previously cached or stored alert");
                return cached;
            }

            // no cached data; run a new alert
            _log.Debug($"Fulfilling {clientAppId} request for {datatypeId}{(itemId.IsSpecific ? $" and itemId {itemId}" : "")} from a fresh alert");
            return await RunAlertAndUpdateCacheAsync(clientAppId, datatypeId, itemId, from, to, parameters, cacheKey, ct);
        }
        finally
        {
            locked?.Dispose();
            lockedAll?.Dispose();
        }
    }

    /// <summary>
    /// Submits a custom alert request to the HostAgent for running
    /// </summary>
    /// <param name="customAlertRequest">Custom Alert Request Model</param>
    /// <param name="ct">cancellation token</param>
    /// <returns>id of registered custom alert request</returns>
    public async Task<CustomAlertRequestId> SubmitCustomAlertRequestAsync(CustomAlertRequestData customAlertRequest, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);        
        using CancellationTokenSource linkedToken = _tokenSource.LinkToken(ct);

        return await RegisterCustomAlertRequestInternalAsync(customAlertRequest, DatabaseBehavior.DoNotStore, linkedToken.Token);
    }

    /// <summary>
    /// Registers a custom alert request with the HostAgent for running
    /// </summary>
    /// <param name="customAlertRequest">Custom Alert Request Model</param>
    /// <param name="ct">cancellation token</param>
    /// <returns>id of registered custom alert request</returns>
    public async Task<CustomAlertRequestId> RegisterCustomAlertRequestAsync(CustomAlertRequestData customAlertRequest,
                                                                            CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(customAlertRequest);
        await _notificationSupport.WaitForStartAsync(ct);
        using CancellationTokenSource linkedToken = _tokenSource.LinkToken(ct);

        return await RegisterCustomAlertRequestInternalAsync(customAlertRequest, DatabaseBehavior.Store, linkedToken.Token);
    }

}
