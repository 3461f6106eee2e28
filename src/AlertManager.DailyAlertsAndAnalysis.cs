/*
 * Reads back stored daily alerts for a subscription and prepares and runs alert analysis for one
 * client. The lookup streams daily alert records for a datatype and time window, keeps only the
 * newest alert group, and filters that group's entries by comparing their stored parameter JSON
 * with the subscription's parameters. Dependency samples for a time window are fetched separately
 * and passed to the analysis, which runs the alert rules for one client and flattens the results.
 */
using Torritix.TechHub.Analytics.AlertManager.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities;
using Newtonsoft.Json;
using Torritix.TechHub.Analytics.Common;

namespace Torritix.TechHub.Analytics.AlertManager;

/// <summary>
/// DTP Analytics Alert Manager
/// </summary>
public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
{
    /// <summary>
    /// Utility function for getting the stored daily alerts that match the cached parameters from the data manager.
    /// </summary>
    private async Task<List<IAlertDatatypeItem>> CheckCacheOrDataManagerAsync( CacheKey cacheKey, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct )
    {
        // Records for the requested item, or for any item when itemId.IsAll, are grouped by
        // AlertId, and only the group whose latest Timestamp is greatest is kept. For example,
        // groups whose newest entries are at 09:00 and 10:00 yield the 10:00 group.
        try
        {
            // Check the data manager to see if there are any stored alerts
            var newestAlert
                = await _analyticsDm.LoadDailyAlertDataAsync( datatypeId, fromTime, toTime, ct )
                                    .Where( x => itemId.IsAll || x.Item1.ItemId == itemId )
                                    .GroupBy( x => x.Item1.AlertId )
                                    .OrderByDescendingAwait( x => x.MaxAsync( y => y.Item1.Timestamp ) )
                                    .FirstOrDefaultAsync( ct );

            // An empty stream gives a null group, which becomes an empty list, so the filter below
            // returns no alerts.
            var alerts = await ( newestAlert is null
                    ? ValueTask.FromResult( Enumerable.Empty<(IAlertDatatypeItem, string)>().ToList() )
                    : newestAlert.ToListAsync( ct ) );

            // Parameters are matched only within the newest group, so an older group with matching
            // parameters is never returned. Each JSON string is deserialized to the metadata's
            // AlertParametersType and compared with Equals.
            return alerts
                   .Where( x => cacheKey.Parameters.Equals(
                               JsonConvert.DeserializeObject( x.Item2, GetMetadata( datatypeId ).AlertParametersType ) ) )
                   .Select( x => x.Item1 )
                   .ToList();
        }
        catch ( Exception e )
        {
            // Failures are logged and then rethrown unchanged, so callers still see the original
            // exception.
            _log.Error( e, "Failed to get daily alerts from the data manager" );
            throw;
        }
    }


    private async Task<Dictionary<(Type, DatatypeId), List<DependencySample>>> GetDependenciesAsync( IAlertDatatypeMetadata metadata,
            DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct )
    {
        return await GetDependencySamplesAsync( metadata, fromTime, toTime, ct );
    }

    /// <summary>
    /// Run our analysis.
    /// </summary>
    private List<(IAlertParameters, IAlertDatatypeItem)> RunAnalysis( IAlertDatatypeMetadata metadata,
            ItemId itemId, ClientAppId clientAppId, IAlertParameters parameters,
            Dictionary<(Type, DatatypeId), List<DependencySample>> dependencies, CancellationToken ct )
    {
        // The single client and its parameters form a one-entry map, and the per-client result
        // lists are concatenated into one list.
        return RunAlertInternal( metadata, itemId, new () { { clientAppId, parameters } }, dependencies, ct ).Values.SelectMany(
            x => x ).ToList();
    }
}
