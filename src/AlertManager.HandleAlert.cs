using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Common.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Processors.Commands;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Sdk.Common.Utilities;

namespace Torritix.TechHub.Analytics.AlertManager;


/// <summary>
/// Manages alerts.
/// </summary>
// ReSharper disable once ClassNeverInstantiated.Global
public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
{
  /// <summary>
  /// Called to run callbacks for real-time alerts. RunRealTimeAlertAsync calls it for each enabled or requested
  /// datatype, and will only be called after new data is added to the database.
  /// </summary>
  /// <param name="metadata">The metadata for the data type. It should be one that has real-time alert
  /// callbacks: only a datatype that depends on the streamed datatype runs on its data.</param>
  /// <param name="ct">Used to cancel the task.</param>
  private async Task HandleAlert(IAlertDatatypeMetadata metadata, DatatypeId datatypeId, IEnumerable<ICollectionDatatypeItem> data, Performance performance, Performance dependenciesPerformance, CancellationToken ct)
  {
    var dependencies = await dependenciesPerformance.MeasureExecutionAsync(() =>
                                                                             GetMetadataAnalyticDataAsync(metadata, ct));

    var start = dependencies.Keys.FirstOrDefault(k => k.Item2 == datatypeId);
    if (!dependencies.ContainsKey(start))
    {
      return;
    }

    var startDependencies =
      (await _instrumentationDm.RetrieveCollectionDataIdsAsync(datatypeId, data, ct)
                               .ToListAsync(cancellationToken: ct));

    dependencies[start]
     .AddRange(data.Zip(startDependencies,
                        (d, id) => (d, id))
                   .Select(s => new DependencySample
                                  { Data = s.Item1,
                                    Id   = s.id }));

    // Find real-time alerts for this data type, and add them to the database.
    var       parametersByAppId = new Dictionary<ClientAppId, List<(IAlertParameters, IAlertDatatypeItem)>>();

    // the requests and observers are read under their locks: clients register and subscribe meanwhile
    List<(SubscriptionKey, List<CustomAlertRequest>)> heldRequests;
    using (await _customAlertRequestsAccess.AcquireAsync(ct))
    {
      heldRequests = _customAlertRequests.Where(kvp => kvp.Key.DatatypeId == metadata.DatatypeId).Select(kvp => (kvp.Key, kvp.Value.ToList())).ToList();
    }

    foreach (var (key, requests) in heldRequests)
    {
      var dict = requests.ToDictionary(x => x.ClientAppId, x => x.Parameters);

      Dictionary<ClientAppId, IAlertParameters> parametersByClient;
      using (await _observersAccess.DisposableWaitAsync(ct))
      {
        parametersByClient = AggregateParameterInstances(key, dict);
      }

      try
      {
        var alerts = performance.MeasureExecution(() => RunAlertInternal(metadata, key.ItemId, parametersByClient, dependencies, ct));

        foreach (var (clientAppId, alert) in alerts)
        {
          _ = parametersByAppId.TryAdd(clientAppId, []);

          if (parametersByAppId.ContainsKey(clientAppId))
          {
            parametersByAppId[clientAppId]
              .AddRange(alert);
          }
        }
      }
      finally
      {
        this.Log(performance, "Run Alert");
      }
    }


    if (!parametersByAppId.Any() || parametersByAppId.All(kvp => kvp.Value.Any() == false))
    {
      _log.Info($"No real-time alerts for {metadata.DatatypeId}");

      return;
    }

    var datatypeItems = parametersByAppId.SelectMany(kvp => kvp.Value);

    // Save the alert
    var dataRecords = this.UpdateDatatypeItems(datatypeItems, metadata, default, default, dependencies);

    CallbackClientAlerts(metadata.DatatypeId,
                         parametersByAppId.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.AsEnumerable()));
    
    var depCount = dependencies.Values.SelectMany(l => l)
                               .Count();
    
    var ds = parametersByAppId.SelectMany(kvp => kvp.Value.Select(x => (kvp.Key, x.Item1, x.Item2)))
                              .GroupBy(t => t.Item2)
                              .SelectMany(x => x.Select(t => (new ItemAndAppIds<IAlertDatatypeItem>(t.Item3,
                                                                                                    x.Select(d => d.Item1)),
                                                              x.Key)));

    await _analyticsDm.SaveAlertDatatypeAsync(metadata.DatatypeId, ds, ct);

    // Save the data records, the data records created by this alert, and the data-related data-records used for this alert:
    var count = await _analyticsDm.AddCollectionAndAnalysisAlertIdsAsync(dataRecords, dependencies.Values.SelectMany(x => x.Select(s => (GetDependencyType(s.Data), s.Id))), ct);

    if (count != depCount)
    {
      _log.Warning($"Only added {count}/{depCount} to the database!");
    }
  }
}
