using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;

namespace Torritix.TechHub.Analytics.AlertManager
{
    public partial class AlertManager
    {
        /// <summary>What the data manager records of a sample that fed an alert.</summary>
        private static DependencyType GetDependencyType(IDatatypeItem data)
            => data is IAnalysisDatatypeItem ? DependencyType.Analysis : DependencyType.Collection;
    }
}

// Imported by AlertManager.PublicMethods.cs; the plugin has no event processors of its own.
namespace Torritix.TechHub.Analytics.AlertManager.EventProcessors
{
}
