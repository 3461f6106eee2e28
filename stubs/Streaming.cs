// Stand-in for the host's data streaming (not the real host): data published to a datatype reaches the
// observers subscribed to it.
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces;

/// <summary>
/// Subscriptions live in one dictionary under a lock, each keyed by a fresh id. Publish copies the
/// matching observers under the lock, then calls OnNext outside it, giving every observer the same
/// materialized list. Unsubscribing an unknown id throws KeyNotFoundException.
/// </summary>
public interface IPrivateDataStreamingSupport
{
    Task<DatatypeSubscriptionId> SubscribeToDatatypeAsync(DatatypeId datatypeId,
        IObserver<(DatatypeId DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> Items)> observer, CancellationToken ct);

    Task UnsubscribeFromDatatypeAsync(DatatypeSubscriptionId subscriptionId, CancellationToken ct);
}

public class DataStreamingSupport : IPrivateDataStreamingSupport
{
    private readonly Dictionary<DatatypeSubscriptionId, (DatatypeId DatatypeId, IObserver<(DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>>)> Observer)> _subscriptions = new();

    public Task<DatatypeSubscriptionId> SubscribeToDatatypeAsync(DatatypeId datatypeId,
        IObserver<(DatatypeId DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> Items)> observer, CancellationToken ct)
    {
        var id = DatatypeSubscriptionId.New();
        lock (_subscriptions)
        {
            _subscriptions[id] = (datatypeId, observer);
        }

        return Task.FromResult(id);
    }

    public Task UnsubscribeFromDatatypeAsync(DatatypeSubscriptionId subscriptionId, CancellationToken ct)
    {
        lock (_subscriptions)
        {
            if (!_subscriptions.Remove(subscriptionId))
            {
                throw new KeyNotFoundException($"No subscription {subscriptionId}");
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>The datatypes that have at least one subscriber.</summary>
    public IReadOnlyCollection<DatatypeId> SubscribedDatatypes
    {
        get
        {
            lock (_subscriptions)
            {
                return _subscriptions.Values.Select(s => s.DatatypeId).Distinct().ToList();
            }
        }
    }

    /// <summary>Hands the items to every observer of the datatype.</summary>
    public void Publish(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> items)
    {
        List<IObserver<(DatatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>>)>> observers;
        lock (_subscriptions)
        {
            observers = _subscriptions.Values.Where(s => s.DatatypeId == datatypeId).Select(s => s.Observer).ToList();
        }

        var list = items.ToList();
        foreach (var observer in observers)
        {
            observer.OnNext((datatypeId, list));
        }
    }
}
