/*
 * Builds the example host with an active profile naming the publisher-managed alert, then starts
 * the plugin and waits for it to initialize. It prints the plugin details, each alert datatype's
 * state, and the streamed-datatype count before and after stopping.
 */
using AlertHost;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

// The host: an agent with its services, an active configuration profile, and the alert manager plugin.
var host = new ExampleHost();
host.DataManager.Profiles.Add(new ConfigurationProfile(Guid.NewGuid(), "Servers", ProfileState.Active, [ExampleHost.ServiceCrashAlert.DatatypeId]));

var plugin = host.Start();
// Every GetDatatypeStateAsync call below shares this token, so together they must finish within
// ten seconds of this line.
using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"Plugin: {info.PluginName} {info.PluginVersion} {info.PluginGuid:B} - {info.PluginDescription}");

// The result of WaitUntilAsync is not checked: after polling every 20 ms for up to ten seconds,
// the next line prints whatever state was reached.
await ExampleHost.WaitUntilAsync(async () => await plugin.GetCurrentInitializationStateAsync() == InitializationState.Initialized, TimeSpan.FromSeconds(10));
Console.WriteLine($"Initialization: {await plugin.GetCurrentInitializationStateAsync()}");

// the profile enables the publisher-managed datatype once the stored requests are restored
await ExampleHost.WaitUntilAsync(async () => await plugin.GetDatatypeStateAsync(ExampleHost.ServiceCrashAlert.DatatypeId, timeout.Token) == DatatypeState.Enabled,
                                 TimeSpan.FromSeconds(5));
foreach (var metadata in ExampleHost.Metadata)
{
    Console.WriteLine($"  {metadata.Name,-22} {metadata.AlertType,-17} {await plugin.GetDatatypeStateAsync(metadata.DatatypeId, timeout.Token)}");
}

Console.WriteLine($"Streams subscribed: {host.Streaming.SubscribedDatatypes.Count}");
plugin.OnStopPlugin();
Console.WriteLine($"Stopped; streams subscribed: {host.Streaming.SubscribedDatatypes.Count}");
