// Stand-in for an alerter plugin of the host (not a real alerter): raises an alert item for every measurement
// outside the parameters' LowValue/HighValue.
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics;

/// <summary>The limits a measurement must stay within.</summary>
public partial record ThresholdParameters(double LowValue, double HighValue) : IAlertParameters;

public class ThresholdAlerter(params IAlertDatatypeMetadata[] metadata) : IAlerter
{
    public IEnumerable<IAlertDatatypeMetadata> GetDatatypeMetadata() => metadata;

    public Dictionary<ClientAppId, IEnumerable<(IAlertParameters parameters, IAlertDatatypeItem item)>> RunAlert(
        DatatypeId datatypeId, ItemId itemId, Dictionary<ClientAppId, IAlertParameters> parameters,
        Dictionary<Type, IEnumerable<IDatatypeItem>> dependencies, CancellationToken ct)
    {
        var samples = dependencies.Values.SelectMany(s => s).OfType<MeasurementItem>()
                                  .Where(s => itemId.IsAll || s.ItemId == itemId)
                                  .ToList();

        return parameters.ToDictionary(kvp => kvp.Key, kvp =>
        {
            var limits = (ThresholdParameters)kvp.Value;
            return samples.Where(s => s.Value < limits.LowValue || s.Value > limits.HighValue)
                          .Select(s => (kvp.Value, (IAlertDatatypeItem)new AlertDatatypeItem { AlertId = AlertId.New() with { DatatypeId = datatypeId }, ItemId = s.ItemId, Timestamp = s.Timestamp, Value = s.Value }))
                          .ToList()
                          .AsEnumerable();
        });
    }
}
