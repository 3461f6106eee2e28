// Stand-in for the host framework's analytics base and helpers (not the real framework): the base class that
// finds the alerters, data managers and analytics services through the agent and runs the instrumentation analyses,
// a per-key cache, and the admin state watcher.
using System.Diagnostics.CodeAnalysis;
using Torritix.Client.Framework.Agent;
using Torritix.TechHub.Analytics.Common.BaseManager;
using Torritix.TechHub.Analytics.Common.Emitters;
using Torritix.TechHub.Analytics.AnalysisManager.Interfaces;
using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Analytics.Common;

/// <summary>
/// The base of an analytics manager plugin. Once started it takes the alerter plugins registered with the agent and
/// their datatype metadata, then calls <see cref="OnBaseInitialized"/>. The data managers are the agent's.
/// </summary>
public abstract partial class BaseAnalyticsManager<TPlugin, TMetadata>
    where TPlugin : class, IAlerter
    where TMetadata : class, IAlertDatatypeMetadata
{
    private readonly AgentInstance _agent = AgentInstance.Current;
    private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected readonly IDtpLog _log;
    protected readonly CancellationTokenSource _tokenSource = new();

    /// <summary>The analytics app's own client id; data addressed to it is its own.</summary>
    protected readonly ClientAppId _analyticsAppId = new("{6f1d2b4e-7c3a-4f0e-9b8d-2a5c1e7f9d30}");

    protected Dictionary<DatatypeId, TMetadata> _datatypeMetadataDict = new();

    protected BaseAnalyticsManager(string logId)
    {
        _log = new DtpLog(logId);
    }

    protected IAnalyticsDataManager? _analyticsDm => _dataManager ?? _agent.GetPlugin<IAnalyticsDataManager>();

    protected IInstrumentationDataManager? _instrumentationDm => _agent.GetPlugin<IInstrumentationDataManager>();

    /// <summary>The metadata of every started alerter; null until initialized.</summary>
    protected IEnumerable<TMetadata>? AvailableDatatypeMetadata { get; private set; }

    protected IEnumerable<TPlugin> StartedPlugins { get; private set; } = [];

    protected IEnumerable<TMetadata> GetDatatypeMetadata() => AvailableDatatypeMetadata ?? [];

    protected TMetadata? GetMetadata(DatatypeId datatypeId) => _datatypeMetadataDict.GetValueOrDefault(datatypeId);

    protected static void ValidateTimeParameters(DateTimeOffset fromTime, DateTimeOffset toTime, IDtpLog log)
    {
        if (fromTime > toTime)
        {
            log.Warning($"Rejected the window {fromTime:O} - {toTime:O}");
            throw new ArgumentException($"The start {fromTime:O} is after the end {toTime:O}", nameof(fromTime));
        }
    }

    protected CancellationTokenSource LinkToken(CancellationToken ct) => CancellationTokenSource.CreateLinkedTokenSource(_tokenSource.Token, ct);

    protected void OnStart() => _started.TrySetResult();

    protected void OnStop()
    {
        _tokenSource.Cancel();
        UninitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Waits for the start, initializes (the base part takes the alerters and their metadata), then reports the base initialized.</summary>
    protected async Task ExecuteBaseInitializationAsync()
    {
        await _started.Task;
        try
        {
            OnDependenciesReady = InitializeAsync;
            await OnDependenciesReady(_tokenSource.Token);
            OnBaseInitialized(InitializationState.Initialized);
        }
        catch (Exception e)
        {
            _log.Error(e, "The base initialization failed");
            OnBaseInitialized(InitializationState.NotInitialized);
        }
    }

    /// <summary>Called by the host when the alerters' metadata may have changed: reloads it and brings the requests in step.</summary>
    public async Task RefreshMetadataAsync(CancellationToken ct)
    {
        LoadPlugins();
        await ControlRequestsAsync(ct);
    }

    protected virtual void OnBaseInitialized(InitializationState state)
    {
    }

    /// <summary>Brings the requests the manager holds in step with the metadata.</summary>
    protected abstract Task ControlRequestsAsync(CancellationToken ct);

    /// <summary>The analysis manager the manager works with.</summary>
    protected virtual IAnalysisManager? GetAnalysisManager() => null;

    /// <summary>The samples of each of the metadata's dependencies with a timestamp in [fromTime, toTime), keyed by item type and datatype.</summary>
    protected async Task<Dictionary<(Type, DatatypeId), List<DependencySample>>> GetDependencySamplesAsync(TMetadata metadata, DateTimeOffset fromTime,
                                                                                                        DateTimeOffset toTime, CancellationToken ct)
    {
        var samples = new Dictionary<(Type, DatatypeId), List<DependencySample>>();
        foreach (var rule in metadata.DependencyRules)
        {
            var datatypeId = ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(rule.DatatypeType)!).Metadata.DatatypeId;
            samples[(rule.DatatypeType, datatypeId)] = _instrumentationDm is { } dm
                ? (await dm.GetSamplesAsync(datatypeId, fromTime, toTime, ct)).Select(s => new DependencySample { Data = s.Data, Id = s.Id }).ToList()
                : [];
        }

        return samples;
    }

    /// <summary>The input quality: the share of the metadata's dependencies that delivered samples.</summary>
    protected double ComputeScore(TMetadata metadata, DateTimeOffset fromTime, DateTimeOffset toTime, Dictionary<Type, List<DependencySample>> dependencies)
    {
        var rules = metadata.DependencyRules.Count();
        return rules == 0 ? 1.0 : (double)dependencies.Count(kvp => kvp.Value.Count > 0) / rules;
    }

    private void LoadPlugins()
    {
        StartedPlugins = _agent.GetPlugins<TPlugin>();
        _datatypeMetadataDict = StartedPlugins.SelectMany(p => p.GetDatatypeMetadata()).Cast<TMetadata>().ToDictionary(m => m.DatatypeId);
        AvailableDatatypeMetadata = _datatypeMetadataDict.Values.ToList();
    }

    // The instrumentation analyses: the host hands the base the dependency info of new instrumentation, and the base runs
    // PerformAnalyses over it with the framework's services, which the host registers with the agent.

    /// <summary>A sample of a dependency as the analyses see it: its item, how it is retrieved and how many of its items.</summary>
    public class DependencySample : Torritix.TechHub.Common.PluginInterfaces.Analytics.DependencySample
    {
        public DependencySample()
        {
        }

        [SetsRequiredMembers]
        public DependencySample(int datatypeCount, IInstrumentationItem source, Torritix.TechHub.Sdk.Metadata.RetrievalOptions retrievalOptions)
        {
            Data = source;
            Source = source;
            DatatypeCount = datatypeCount;
            RetrievalOptions = (int)retrievalOptions;
        }

        [SetsRequiredMembers]
        public DependencySample(IInstrumentationItem source, DatatypeRetrieval retrieval) : this(retrieval.Count, source, retrieval.Options)
        {
        }

        public IInstrumentationItem Source { get; set; } = null!;

        public int DatatypeCount { get; init; }

        public int RetrievalOptions { get; init; }
    }

    /// <summary>A sample and the profile of the dependencies it feeds, each with its retrieval.</summary>
    public class DependencyInfo(IInstrumentationItem source, IEnumerable<DependencySample> profile)
    {
        public IInstrumentationItem? Source { get; } = source;

        public List<DependencySample> Profile { get; } = profile.ToList();
    }

    /// <summary>The scope an ingested collection has when it belongs under none.</summary>
    protected const RetrievalScope invalidRetrievalScope = RetrievalScope.None;

    /// <summary>The dependency info of the last analysis pass.</summary>
    protected IReadOnlyList<DependencyInfo> CurrentDependencyInfo { get; private set; } = [];

    protected MetadataProvider MetadataProvider => Service<MetadataProvider>();

    protected ConfigurationManager ConfigurationManager => Service<ConfigurationManager>();

    protected bool ProcessHistoricalAnalysis => ConfigurationManager.ProcessHistoricalAnalysis;

    protected CollectionManager CollectionManager => Service<CollectionManager>();

    protected SyntheticManager SyntheticManager => Service<SyntheticManager>();

    protected AnalysisExecutionManager AnalysisExecutionManager => Service<AnalysisExecutionManager>();

    /// <summary>The alerter manager over the started alerters and the emitters registered with the agent.</summary>
    protected AlerterManager AlerterManager => new(StartedPlugins, MetadataProvider, _agent.GetPlugins<IEmitter>(), _instrumentationDm);

    /// <summary>Called by the host with the dependency info of new instrumentation: holds it and runs the analyses over it.</summary>
    public async Task AnalyzeDependenciesAsync(IEnumerable<DependencyInfo> dependencyInfo)
    {
        CurrentDependencyInfo = dependencyInfo.ToList();
        await PerformAnalyses();
    }

    /// <summary>Analyses <see cref="CurrentDependencyInfo"/>.</summary>
    protected virtual Task PerformAnalyses() => Task.CompletedTask;

    /// <summary>Hands the alerts to the submission target.</summary>
    protected Task SubmitOneItem(IAlertsDatatypeCollection alerts) => Service<AnalyticsSubmissionTarget>().SubmitAsync(alerts, _tokenSource.Token);

    private T Service<T>() where T : class => _agent.GetPlugin<T>() ?? throw new PluginNotReadyException($"No {typeof(T).Name} is registered with the agent");
}

/// <summary>Keeps lists of items per key, with the time they were stored.</summary>
public class DatatypeCache<TItem, TKey>(IDtpLog log) where TItem : IDatatypeItem where TKey : notnull
{
    private readonly Dictionary<TKey, (DateTimeOffset Stored, List<TItem> Items)> _entries = new();

    public void Update(TKey key, List<TItem> items)
    {
        lock (_entries)
        {
            _entries[key] = (DateTimeOffset.UtcNow, items);
        }

        log.Trace($"Cached {items.Count} item(s) under {key}");
    }

    /// <summary>The key's items of the item (every item for <see cref="ItemId.All"/>) stored within <paramref name="maxAge"/>; null if none.</summary>
    public List<TItem>? Get(TKey key, ItemId itemId, TimeSpan maxAge)
    {
        lock (_entries)
        {
            return _entries.TryGetValue(key, out var entry) && DateTimeOffset.UtcNow - entry.Stored <= maxAge
                ? entry.Items.Where(i => itemId.IsAll || i.ItemId == itemId).ToList()
                : null;
        }
    }
}

/// <summary>
/// Watches a value of the agent's settings store (the stand-in for a registry value). Writing
/// "datatypeId=State;datatypeId=State" to it sets those states with the administrator's role.
/// </summary>
public sealed class AdminDatatypeStateWatcher<TMetadata> : IDisposable where TMetadata : IDatatypeMetadata
{
    private readonly SettingsStore _settings = AgentInstance.Current.Settings;
    private readonly IDatatypeStateManagement _owner;
    private readonly string _key;
    private readonly string _valueName;
    private readonly IDtpLog _log;

    public AdminDatatypeStateWatcher(IDatatypeStateManagement owner, string key, string valueName, IDtpLog log)
    {
        (_owner, _key, _valueName, _log) = (owner, key, valueName, log);
        _settings.ValueWritten += OnValueWritten;
    }

    public void Dispose() => _settings.ValueWritten -= OnValueWritten;

    private void OnValueWritten(string key, string name, string value)
    {
        if (key != _key || name != _valueName)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            foreach (var pair in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                try
                {
                    var parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);
                    await _owner.SetDatatypeStateAsync(new DatatypeId(Guid.Parse(parts[0])), Enum.Parse<DatatypeState>(parts[1], true), UserRole.Administrator, CancellationToken.None);
                }
                catch (Exception e)
                {
                    _log.Warning($"Failed to apply the admin datatype state '{pair}': {e}");
                }
            }
        });
    }
}
