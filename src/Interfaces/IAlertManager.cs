/*
 * Declares the asynchronous operations callers use against the alert manager. Every member takes a
 * CancellationToken, and most are keyed by a client app id, a datatype id and an item id. A time
 * span comes either as a DateTimeOffset window or as a single DateOnly day, and alert results come
 * back as sequences of IAlertDatatypeItem.
 */
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Analytics.AlertManager.Interfaces;

/// <summary>
/// The alert manager's published interface: other plugins and client apps run, cache, request and subscribe to
/// alerts through it.
/// </summary>
public interface IAlertManager
{
    /// <summary>
    /// The window runs from fromTime to toTime, and parameters is nullable here, unlike in
    /// GetCachedAlertRequestResultAsync and SubscribeForCustomAlertsAsync.
    /// </summary>
    Task<IEnumerable<IAlertDatatypeItem>> RunCustomAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime,
                                                              DateTimeOffset toTime, IAlertParameters? parameters, CancellationToken ct);

    /// <summary>
    /// Covers the same window as RunCustomAlertAsync but takes no parameters.
    /// </summary>
    Task<IEnumerable<IAlertDatatypeItem>> RunDefaultAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime,
                                                               DateTimeOffset toTime, CancellationToken ct);

    /// <summary>
    /// Covers one DateOnly day instead of a DateTimeOffset window.
    /// </summary>
    Task<IEnumerable<IAlertDatatypeItem>> RunCustomDailyAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateOnly alertDate,
                                                                   IAlertParameters? parameters, CancellationToken ct);

    Task<IEnumerable<IAlertDatatypeItem>> RunDefaultDailyAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateOnly alertDate,
                                                                    CancellationToken ct);

    /// <summary>
    /// Takes no parameters, so the day's result is named by client, datatype, item and date alone.
    /// </summary>
    Task<IEnumerable<IAlertDatatypeItem>> GetDailyAlertResultAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateOnly alertDate,
                                                                   CancellationToken ct);

    /// <summary>
    /// Here the parameters argument is required, not nullable.
    /// </summary>
    Task<IEnumerable<IAlertDatatypeItem>> GetCachedAlertRequestResultAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime,
                                                                           DateTimeOffset toTime, IAlertParameters parameters, CancellationToken ct);

    Task<IEnumerable<IAlertDatatypeItem>> GetCachedComputedAlertResultAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime,
                                                                            DateTimeOffset toTime, CancellationToken ct);

    /// <summary>
    /// Register and Submit take the same request data and both return a CustomAlertRequestId.
    /// </summary>
    Task<CustomAlertRequestId> RegisterCustomAlertRequestAsync(CustomAlertRequestData customAlertRequest, CancellationToken ct);

    Task<CustomAlertRequestId> SubmitCustomAlertRequestAsync(CustomAlertRequestData customAlertRequest, CancellationToken ct);

    /// <summary>
    /// Cancels by client, datatype and item, not by the CustomAlertRequestId that Register or
    /// Submit return.
    /// </summary>
    Task CancelCustomAlertRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct);

    /// <summary>
    /// Takes only the client id, so it reaches every request of that client.
    /// </summary>
    Task CancelAllClientRequestsAsync(ClientAppId clientAppId, CancellationToken ct);

    /// <summary>
    /// The observer receives the IAlertDatatypeItem values pushed for this subscription.
    /// </summary>
    Task SubscribeForCustomAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IAlertParameters parameters,
                                       IObserver<IAlertDatatypeItem> observer, CancellationToken ct);

    Task SubscribeForDefaultAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IObserver<IAlertDatatypeItem> observer, CancellationToken ct);

    Task SubscribeForAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IObserver<IAlertDatatypeItem> observer, CancellationToken ct);

    /// <summary>
    /// Names a subscription by the same client, datatype and item that the subscribe methods take,
    /// with no observer argument.
    /// </summary>
    Task UnsubscribeFromAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct);

    /// <summary>
    /// The client-wide counterpart of UnsubscribeFromAlertsAsync.
    /// </summary>
    Task UnsubscribeClientAsync(ClientAppId clientAppId, CancellationToken ct);
}
