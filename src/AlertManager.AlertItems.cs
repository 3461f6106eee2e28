/*
 * Finishes a batch of alerts by giving them all one newly generated alert id, the production type,
 * the analysed time window, the plugin's id and version, and an input-quality score from
 * ComputeScore. Collection and analysis summaries are built from the dependency samples, grouped
 * per datatype id, before the loop. Every alert is then given those same summaries, and the shared
 * id is returned.
 */
using Torritix.TechHub.Analytics.AlertManager.Comparers;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Analytics.AlertManager;

/// <summary>
/// Plugin responsible for aggregating metadata
/// </summary>
public partial class AlertManager
    : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>
    , IAlertManager
{
    private AlertId UpdateDatatypeItems(
        IEnumerable<(IAlertParameters Parameters, IAlertDatatypeItem Item)> alerts,
        IAlertDatatypeMetadata metadata,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        Dictionary<(Type DatatypeType, DatatypeId DatatypeId), List<DependencySample>> dependencies)
    {
        // Collection items that this comparer, given the CollectionId member name, treats as equal
        // are counted once.
        var collectionComparer = new CollectionDatatypeItemComparer<CollectionId>(nameof(ICollectionDatatypeItem.CollectionId));

        // Each datatype with collection samples becomes a count of distinct collections and their
        // summed intervals; a null interval adds zero, so intervals of 2000 ms, none and 500 ms
        // give CollectionInfo(3, 2.5 s). ToDictionary throws if two dependency keys share a
        // DatatypeId.
        var collectionDetails = dependencies
        .Where(kvp => kvp.Value.Any(x => x.Data is ICollectionDatatypeItem))
        .Select(kvp => new
        {
            kvp.Key.DatatypeId,
            Datatypes = kvp.Value.SelectWhere<DependencySample, IDatatypeItem>(x => x.Data, d => d is ICollectionDatatypeItem)
            .Cast<ICollectionDatatypeItem>()
            .Distinct(collectionComparer),
        })
        .ToDictionary(
            kvp => kvp.DatatypeId,
            kvp => kvp.Datatypes)
        .ToDictionary(
            kvp => kvp.Key,
            kvp => new CollectionInfo(kvp.Value.Count(), TimeSpan.FromMilliseconds(kvp.Value.Sum(x => x.Interval?.TotalMilliseconds ?? 0))))
        .Select(kvp => (kvp.Key, kvp.Value));

        var analysisComparer = new AnalysisDatatypeItemComparer<AnalysisId>(nameof(IAnalysisDatatypeItem.AnalysisId));

        // Each datatype with analysis samples is reduced to the FromTime dates of its distinct
        // analyses.
        var analysisDetails = dependencies
        .Where(kvp => kvp.Value.Any(x => x.Data is IAnalysisDatatypeItem))
        .Select(kvp => new
        {
            kvp.Key.DatatypeId,
            Datatypes = kvp.Value.SelectWhere<DependencySample, IDatatypeItem>(x => x.Data, d => d is IAnalysisDatatypeItem)
            .Cast<IAnalysisDatatypeItem>()
            .Distinct(analysisComparer),
        })
        .ToDictionary(
            kvp => kvp.DatatypeId,
            kvp => new AnalysisInfo(kvp.Datatypes.Select(x => x.FromTime.ToDateOnly())))
        .Select(kvp => (kvp.Key, kvp.Value));

        var alertId = GuidIdentifier<AlertId>.New();

        // Re-keyed by DatatypeType alone: the samples of dependency keys that share a type are taken together.
        var inputQuality = ComputeScore(metadata, fromTime, toTime, dependencies.GroupBy(kvp => kvp.Key.DatatypeType).ToDictionary(g => g.Key, g => g.SelectMany(kvp => kvp.Value).ToList()));

        foreach (var alertTuple in alerts)
        {
            var alert = alertTuple.Item;
            alert.AlertId = alertId;
            alert.InputQuality = inputQuality;
            alert.AlertType = AlertType.Production;
            alert.FromTime = fromTime;
            alert.ToTime = toTime;
            alert.PluginId = metadata.PluginId;
            alert.PluginVersion = metadata.PluginVersion;
            // All alerts get the same summary sequences rather than separate copies.
            alert.CollectionDetails = collectionDetails;
            alert.AnalysisDetails = analysisDetails;
        }

        return alertId;
    }
}
