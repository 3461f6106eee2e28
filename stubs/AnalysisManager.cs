// Stand-in for the host's analysis manager plugin (not the real plugin): the alert manager only needs it to be
// registered with the agent before it starts.
namespace Torritix.TechHub.Analytics.AnalysisManager.Interfaces
{
    public interface IAnalysisManager;

    public class AnalysisManagerStandIn : IAnalysisManager;
}
