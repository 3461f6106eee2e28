// Stand-in for a client request handler plugin of the host (not a real one): instead of passing the events on to
// the clients registered with it, it keeps each event it is handed.
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Output;

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;

/// <summary>An event handed to the handler: the alerts, the alerters that raised them and the sender's version.</summary>
public record ClientEvent(IReadOnlyList<AlertTriggered> Alerts, IReadOnlyList<IAlerter> Senders, Version? Version);

public class ClientRequestHandlerStandIn(ClientRequestHandlerId id) : IClientRequestHandler
{
    private readonly List<ClientEvent> _events = [];

    public ClientRequestHandlerId Id => id;

    /// <summary>The events received, in order.</summary>
    public IReadOnlyList<ClientEvent> Events { get { lock (_events) return _events.ToList(); } }

    public Task SendEventAsync(IEnumerable<AlertTriggered> alerts, IEnumerable<IAlerter> senders, Version? version, CancellationToken ct)
    {
        lock (_events)
        {
            _events.Add(new ClientEvent(alerts.ToList(), senders.ToList(), version));
        }

        return Task.CompletedTask;
    }
}
