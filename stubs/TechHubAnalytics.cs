// Stand-in for the host framework's analytics base (not the real framework): the services a TechHub analytics
// manager is built with, and the hooks and helpers its evaluations use.
using Torritix.Client.Framework.Agent;
using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Output;
using Torritix.TechHub.DataManager.Interfaces.ApiContracts;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Serialization;
using Torritix.TechHub.Sdk.Common.Utilities.PluginManagement;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Analytics.Common;

public abstract partial class BaseAnalyticsManager<TPlugin, TMetadata>
{
    private IAnalyticsDataManager? _dataManager;

    protected ISerializationFactory<JsonSerializationFormat> _serializationFactory = new SerializationFactory();

    /// <summary>The agent's plugins and their metadata; the factory the manager is built with may give another.</summary>
    protected IPluginManager<TPlugin, TMetadata> _pluginManager = new PluginManager<TPlugin, TMetadata>(AgentInstance.Current);

    /// <summary>What the base runs once its dependencies are found; null until then.</summary>
    protected Func<CancellationToken, Task>? OnDependenciesReady { get; private set; }

    /// <summary>The plugins run by the current evaluation.</summary>
    protected List<TPlugin> ExecutingPlugins { get; } = [];

    /// <summary>Takes the services the host built the manager with, in place of those found through the agent.</summary>
    protected void UseServices(ISerializationFactory<JsonSerializationFormat> serializationFactory, IAlertDataManager dataManager, IPluginHandlerFactory factory)
    {
        _serializationFactory = serializationFactory;
        _dataManager = dataManager;
        _pluginManager = factory.CreatePluginManager<TPlugin, TMetadata>();
    }

    /// <summary>Takes the alerters and their metadata.</summary>
    protected virtual Task InitializeAsync(CancellationToken ct)
    {
        LoadPlugins();
        return Task.CompletedTask;
    }

    /// <summary>Run when the manager stops.</summary>
    protected virtual Task UninitializeAsync(CancellationToken ct)
    {
        StartedPlugins = [];
        return Task.CompletedTask;
    }

    /// <summary>Takes the alerters again and logs them.</summary>
    protected virtual Task UpdatePluginManagerAsync(CancellationToken ct)
    {
        LoadPlugins();
        LogPluginInformation(StartedPlugins);
        return Task.CompletedTask;
    }

    protected virtual void LogPluginInformation(IEnumerable<TPlugin> plugins) => _log.Info($"{plugins.Count()} plugin(s)");

    protected void LogPluginAssemblyVersions()
    {
        foreach (var assembly in StartedPlugins.Select(p => p.GetType().Assembly.GetName()).DistinctBy(a => a.FullName))
        {
            _log.Info($"{assembly.Name} {assembly.Version}");
        }
    }

    /// <summary>Reads metadata from JSON.</summary>
    public virtual TMetadata DeserializeMetadata(string json) => (TMetadata)_serializationFactory.Deserialize(json, typeof(AlertDatatypeMetadata))!;

    /// <summary>Whether a datatype's alerts may run: the plugin manager knows it.</summary>
    protected virtual async Task<bool> IsAllowed(DatatypeId datatypeId, CancellationToken ct) => await _pluginManager.GetDatatypeMetadataAsync(datatypeId) is not null;

    protected virtual IEnumerable<AlertTriggered> FilterAllowableResultsForSending(IEnumerable<AlertTriggered> results) => results;

    /// <summary>The plugins that raised the results.</summary>
    protected virtual IAsyncEnumerable<TPlugin> GetPluginsForResults(IEnumerable<AlertTriggered> results, CancellationToken ct)
        => _pluginManager.GetPluginsAsync(results.Where(r => r.Alert is not null).Select(r => new PluginFilter(r.Alert!.AlertMetadata.AlertDatatypeId)), ct);

    /// <summary>Sends the results that may be sent, with the plugins that raised them, to the client request handler.</summary>
    protected async Task NotifyRegisteredClientsAsync(IEnumerable<AlertTriggered> results, ClientRequestHandlerId handlerId, Version? version, CancellationToken ct)
    {
        var allowed = FilterAllowableResultsForSending(results).ToList();
        var senders = new List<TPlugin>();
        await foreach (var plugin in GetPluginsForResults(allowed, ct))
        {
            _log.Trace($"Sending the alerts of {plugin.Name}");
            senders.Add(plugin);
        }

        if (!_pluginManager.GetRegisteredClientRequestHandlers().TryGetValue(handlerId, out var handler))
        {
            throw new KeyNotFoundException($"No client request handler {handlerId}");
        }

        await handler.SendEventAsync(allowed, senders, version, ct);
    }

    protected Task<IEnumerable<TMetadata>> GetAllDatatypeMetadataAsync(CancellationToken ct)
        => Task.FromResult<IEnumerable<TMetadata>>(_pluginManager.GetMetadataWithSource().Select(m => m.Metadata).ToList());

    protected Task<List<DatatypeMetadataWithSource<TMetadata, TPlugin>>> GetMetadataForDatatypesAsync(IEnumerable<DatatypeId> datatypeIds, CancellationToken ct)
    {
        var ids = datatypeIds.ToHashSet();
        return Task.FromResult(_pluginManager.GetMetadataWithSource().Where(m => ids.Contains(m.Metadata.DatatypeId)).ToList());
    }

    /// <summary>The plugins with at least one allowed datatype.</summary>
    protected async Task<IEnumerable<TPlugin>> GetPluginsAsync(CancellationToken ct)
    {
        var plugins = new List<TPlugin>();
        foreach (var plugin in _pluginManager.GetPlugins())
        {
            foreach (var metadata in plugin.GetDatatypeMetadata())
            {
                if (await IsAllowed(metadata.DatatypeId, ct))
                {
                    plugins.Add(plugin);
                    break;
                }
            }
        }

        return plugins;
    }

    /// <summary>Runs the selected plugins one by one; the alerts of those that did not fail.</summary>
    protected async Task<IEnumerable<AlertTriggered>> ExecutePluginsAsync(Func<Task<IEnumerable<TPlugin>>> getPlugins, Func<TPlugin, bool> select,
                                                                          Func<TPlugin, CancellationToken, Task<IEnumerable<AlertTriggered>>> run,
                                                                          Func<TPlugin, Exception, Task> onError, CancellationToken ct)
    {
        var results = new List<AlertTriggered>();
        foreach (var plugin in (await getPlugins()).Where(select))
        {
            try
            {
                results.AddRange(await run(plugin, ct));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                await onError(plugin, e);
            }
        }

        return results;
    }

    /// <summary>
    /// Runs, once each, the plugins whose metadata holds one of the rules, and adds the alerts they raise for those
    /// metadata to <paramref name="results"/>.
    /// </summary>
    protected async Task ExecuteSuppliersAsync(IEnumerable<DependencyRulesBase> rules, List<AlertTriggered> results, CancellationToken ct)
    {
        var ruleList = rules.ToList();
        foreach (var plugin in _pluginManager.GetPlugins())
        {
            var supplied = plugin.GetDatatypeMetadata().Where(m => m.DependencyRules.Any(ruleList.Contains)).Select(m => m.AlertDatatypeId).ToHashSet();
            if (supplied.Count == 0 || ExecutingPlugins.Contains(plugin))
            {
                continue;
            }

            ExecutingPlugins.Add(plugin);
            try
            {
                var alerts = await plugin.RunAsync(ct);
                results.AddRange(alerts.Where(a => a.Alert is not null && supplied.Contains(a.Alert.AlertMetadata.AlertDatatypeId)));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.Error($"The supplier {plugin.Name} failed: {e.Message}");
            }
        }
    }

    /// <summary>Resets the active state of the alert datatypes with the plugins that raise them.</summary>
    protected async Task SetDatatypesActiveStateAsync(IEnumerable<DatatypeId> alertDatatypeIds, CancellationToken ct)
    {
        var ids = alertDatatypeIds.ToHashSet();
        foreach (var plugin in _pluginManager.GetPlugins())
        {
            foreach (var metadata in plugin.GetDatatypeMetadata().Where(m => ids.Contains(m.AlertDatatypeId)))
            {
                await plugin.ResetActiveStateAsync(metadata.AlertDatatypeId, ct);
            }
        }
    }

    /// <summary>Every stored sample of the metadata's dependencies.</summary>
    protected Task<Dictionary<(Type, DatatypeId), List<DependencySample>>> QueryDependenciesAsync(TMetadata metadata, CancellationToken ct)
        => GetDependencySamplesAsync(metadata, DateTimeOffset.MinValue, DateTimeOffset.MaxValue, ct);
}
