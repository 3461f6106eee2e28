// Stand-in for a TechHub alerter plugin of the host (not a real alerter): it reports the alerts whose condition
// the device raised, and restarts an alert datatype when asked to reset its active state.
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.PluginInterfaces.Output;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics;

public class TechHubAlerter(DatatypeId pluginId, string name, IEnumerable<string> targets, params IAlertDatatypeMetadata[] metadata) : IAlerter
{
    private readonly HashSet<DatatypeId> _raised = [];
    private readonly List<DatatypeId> _resets = [];

    public string Name => name;

    public DatatypeId PluginId => pluginId;

    public Alert Alert => new() { AlertMetadata = new() { AlertDatatypeId = pluginId }, Targets = targets.ToList() };

    /// <summary>The alert datatypes whose active state was reset, in order.</summary>
    public IReadOnlyList<DatatypeId> ActiveStateResets { get { lock (_raised) return _resets.ToList(); } }

    /// <summary>The device met the condition of the alert datatype: it is reported until cleared.</summary>
    public void Raise(DatatypeId alertDatatypeId)
    {
        lock (_raised) _raised.Add(alertDatatypeId);
    }

    public void Clear(DatatypeId alertDatatypeId)
    {
        lock (_raised) _raised.Remove(alertDatatypeId);
    }

    public IEnumerable<IAlertDatatypeMetadata> GetDatatypeMetadata() => metadata;

    /// <summary>Computes nothing on demand: each client gets no items.</summary>
    public Dictionary<ClientAppId, IEnumerable<(IAlertParameters parameters, IAlertDatatypeItem item)>> RunAlert(
        DatatypeId datatypeId, ItemId itemId, Dictionary<ClientAppId, IAlertParameters> parameters,
        Dictionary<Type, IEnumerable<IDatatypeItem>> dependencies, CancellationToken ct)
        => parameters.ToDictionary(kvp => kvp.Key, _ => Enumerable.Empty<(IAlertParameters, IAlertDatatypeItem)>());

    /// <summary>One triggered alert for each of its alert datatypes that is raised.</summary>
    public Task<IEnumerable<AlertTriggered>> RunAsync(CancellationToken ct)
    {
        lock (_raised)
        {
            return Task.FromResult<IEnumerable<AlertTriggered>>(metadata.Where(m => _raised.Contains(m.AlertDatatypeId))
                .Select(m => new AlertTriggered
                {
                    Alert = new Alert { AlertMetadata = new() { AlertDatatypeId = m.AlertDatatypeId, AlertType = m.AlertType }, Targets = targets.ToList() },
                })
                .ToList());
        }
    }

    /// <summary>Records that the alert datatype's active state was reset.</summary>
    public Task ResetActiveStateAsync(DatatypeId alertDatatypeId, CancellationToken ct)
    {
        lock (_raised)
        {
            _resets.Add(alertDatatypeId);
        }

        return Task.CompletedTask;
    }
}
