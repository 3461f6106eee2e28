// Stand-in for the host's analytics data manager (not the real one): what the TechHub evaluations keep there,
// in memory: active alerts, techbase refresh times and interval, change lists, profiles and analysis results.
using Torritix.TechHub.Analytics.DataManager.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.DataManager.Interfaces.ApiContracts;
using Torritix.TechHub.DataManager.Interfaces.ApiContracts.Contracts;
using Torritix.TechHub.Metadata.Constants;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Analytics.DataManager.Interfaces
{
    public partial interface IAnalyticsDataManager
    {
        /// <summary>Logs what the store holds.</summary>
        void DisplayProperties();

        Task<IEnumerable<ActiveAlert>> GetActiveAlertsAsync(CancellationToken ct);

        /// <summary>Stamps the techbase as refreshed now.</summary>
        Task SetTechBaseRefreshDatetimeAsync(TechBase tb, CancellationToken ct);

        /// <summary>The oldest refresh stamp of the techbases; null when none was stamped.</summary>
        Task<DateTime?> GetTechBaseRefreshDatetimeAsync(CancellationToken ct);

        /// <summary>The seconds between techbase refreshes.</summary>
        long GetTechBaseRefreshInterval(CancellationToken ct);

        Task<int> GetChangeListsCountAsync(CancellationToken ct);

        Task<IEnumerable<IConfigurationProfile>> GetConfigurationProfilesAsync(ProfileState state, CancellationToken ct);

        /// <summary>Stores the profiles as they are now; the stored profiles.</summary>
        Task<IConfigurationProfile[]> SetConfigurationProfilesAsync(IEnumerable<IConfigurationProfile> profiles, CancellationToken ct);

        Task<IEnumerable<AnalysisResult>> GetAnalysisResultAsync(AnalysisResultRequest request, CancellationToken ct);
    }
}

namespace Torritix.TechHub.DataManager.Interfaces.ApiContracts
{
    /// <summary>The data manager an alert manager is built with.</summary>
    public interface IAlertDataManager : IAnalyticsDataManager;
}

namespace Torritix.TechHub.Analytics.DataManager
{
    public partial class AnalyticsDataManager : IAlertDataManager
    {
        private readonly Dictionary<TechBase, DateTime> _techBaseRefreshes = new();
        private readonly IDtpLog _log = new DtpLog(nameof(AnalyticsDataManager));

        public List<ActiveAlert> ActiveAlerts { get; } = [];

        /// <summary>The change lists received from upstream and not yet processed.</summary>
        public List<string> ChangeLists { get; } = [];

        public long TechBaseRefreshIntervalSeconds { get; set; } = 24 * 60 * 60;

        public List<AnalysisResult> AnalysisResults { get; } = [];

        /// <summary>Each profile stored by <see cref="SetConfigurationProfilesAsync"/>, with the state it was stored in.</summary>
        public List<(IConfigurationProfile Profile, ProfileState State)> StoredProfileStates { get; } = [];

        public void DisplayProperties()
        {
            lock (_sync)
            {
                _log.Trace($"Requests {_requests.Count}, alerts {_alerts.Count}, profiles {Profiles.Count}, active alerts {ActiveAlerts.Count}, change lists {ChangeLists.Count}");
            }
        }

        public Task<IEnumerable<ActiveAlert>> GetActiveAlertsAsync(CancellationToken ct)
        {
            lock (_sync) return Task.FromResult<IEnumerable<ActiveAlert>>(ActiveAlerts.ToList());
        }

        public Task SetTechBaseRefreshDatetimeAsync(TechBase tb, CancellationToken ct)
        {
            lock (_sync) _techBaseRefreshes[tb] = DateTime.Now;
            return Task.CompletedTask;
        }

        public Task<DateTime?> GetTechBaseRefreshDatetimeAsync(CancellationToken ct)
        {
            lock (_sync) return Task.FromResult(_techBaseRefreshes.Count == 0 ? (DateTime?)null : _techBaseRefreshes.Values.Min());
        }

        public long GetTechBaseRefreshInterval(CancellationToken ct) => TechBaseRefreshIntervalSeconds;

        public Task<int> GetChangeListsCountAsync(CancellationToken ct)
        {
            lock (_sync) return Task.FromResult(ChangeLists.Count);
        }

        public Task<IEnumerable<IConfigurationProfile>> GetConfigurationProfilesAsync(ProfileState state, CancellationToken ct)
        {
            lock (_sync) return Task.FromResult<IEnumerable<IConfigurationProfile>>(Profiles.Where(p => p.State == state).ToList());
        }

        public Task<IConfigurationProfile[]> SetConfigurationProfilesAsync(IEnumerable<IConfigurationProfile> profiles, CancellationToken ct)
        {
            lock (_sync)
            {
                var stored = profiles.ToArray();
                foreach (var profile in stored)
                {
                    if (!Profiles.Contains(profile))
                    {
                        Profiles.Add(profile);
                    }

                    StoredProfileStates.Add((profile, profile.State));
                }

                return Task.FromResult(stored);
            }
        }

        /// <summary>The results of the datatype (and item, unless empty) whose time lies within the window.</summary>
        public Task<IEnumerable<AnalysisResult>> GetAnalysisResultAsync(AnalysisResultRequest request, CancellationToken ct)
        {
            lock (_sync)
            {
                return Task.FromResult<IEnumerable<AnalysisResult>>(AnalysisResults
                    .Where(r => r.DatatypeId == request.DatatypeId && (request.AnalysisItemId == Guid.Empty || r.AnalysisItemId == request.AnalysisItemId)
                                && r.Time >= request.FromTime && r.Time <= request.ToTime)
                    .ToList());
            }
        }
    }
}
