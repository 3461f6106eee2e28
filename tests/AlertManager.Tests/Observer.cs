using Torritix.TechHub.Common.PluginInterfaces.Analytics;

namespace AlertManager.Tests;

/// <summary>Keeps the alerts it is told of.</summary>
internal sealed class Observer : IObserver<IAlertDatatypeItem>
{
    public List<IAlertDatatypeItem> Received { get; } = [];

    public void OnNext(IAlertDatatypeItem value)
    {
        lock (Received)
        {
            Received.Add(value);
        }
    }

    public void OnCompleted() { }

    public void OnError(Exception error) { }
}
