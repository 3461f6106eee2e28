using AlertHost;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Plugin = Torritix.TechHub.Analytics.AlertManager.AlertManager;

namespace AlertManager.Tests;

internal static class Started
{
    /// <summary>Starts the plugin on the host and waits until it serves calls.</summary>
    public static async Task<Plugin> StartAsync(ExampleHost host)
    {
        var plugin = host.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await plugin.GetDatatypeStateAsync(ExampleHost.MemoryAlert.DatatypeId, cts.Token);
        return plugin;
    }
}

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
