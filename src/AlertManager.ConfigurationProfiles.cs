/*
 * Applies the active configuration profiles, at most once per successful load. It reads the
 * profiles from the analytics data manager and walks the alert datatypes each active profile
 * names. A publisher-managed datatype is switched to Enabled. Any other alert datatype gets a
 * custom alert request under a client app id built from the profile id. A flag checked before and
 * after taking _profilesSync keeps concurrent callers from applying profiles twice, and failures
 * are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Analytics.Common;
using Torritix.TechHub.Analytics.AlertManager.Interfaces;

namespace Torritix.TechHub.Analytics.AlertManager;

public partial class AlertManager : BaseAnalyticsManager<IAlerter, IAlertDatatypeMetadata>, IAlertManager
{
    private async Task LoadConfigurationProfilesAsync(CancellationToken ct)
    {
        // This check takes no lock. The flag is read again once _profilesSync is held, because
        // another caller may have finished loading while this one waited.
        if (this._profilesLoaded)
        {
            return;
        }

        // Every exception reaches the warning log at the bottom, including PluginNotReadyException
        // and cancellation. The flag then stays false, so a later call starts over.
        try
        {
            using IDisposable _ = await this._profilesSync.SpinAsync(ct: ct);

            if (!this._profilesLoaded)
            {
                if (this._analyticsDm is null)
                {
                    throw new PluginNotReadyException("The Data Manager dependency has not been initialized yet");
                }

                List<IConfigurationProfile> profiles = await this._analyticsDm.LoadConfigurationProfilesAsync(ct: ct);
                // Only Active profiles are applied. A datatype named by two active profiles gets
                // two requests, one per profile id.
                foreach (IConfigurationProfile profile in profiles.Where(p => p.State == ProfileState.Active))
                {
                    foreach (DatatypeId datatypeId in profile.DatatypeIds)
                    {
                        //make sure it's actually registered as an alert datatype
                        IAlertDatatypeMetadata? metadata = this.GetMetadata(datatypeId);
                        // GetMetadata returns null for an id that is not a registered alert
                        // datatype; such ids are logged and skipped.
                        if (metadata is null)
                        {
                            this._log.Info($"{datatypeId} is not an alert datatypeId");
                            continue;
                        }

                        // Errors are caught per datatype, so one failing entry does not stop the
                        // rest. The loaded flag is still set afterwards, so a failed entry is not
                        // retried by a later call.
                        try
                        {
                            //if it's publisher managed, set the state to enabled
                            if (metadata.AlertType == Torritix.TechHub.Metadata.Interfaces.AlertType.PublisherManaged)
                            {
                                // Example: a "Servers" profile naming a publisher-managed crash
                                // alert sets that datatype to Enabled and registers no request for
                                // it.
                                await this.SetDatatypeStateInternalAsync(datatypeId, DatatypeState.Enabled, UserRole.Custom, ct: ct);
                                this._log.Info($"Enabled datatype {datatypeId} for profile {profile.ProfileName}");
                                continue;
                            }

                            //otherwise, we need to tell the publisher to inform us when events occur - ie a custom alert request...
                            CustomAlertRequestData customAlertRequestData = new CustomAlertRequestData(new ClientAppId(profile.ProfileId.ToString()), datatypeId, ItemId.All, metadata.DefaultAlertParameters, Timeout.InfiniteTimeSpan);
                            // The request covers ItemId.All with the datatype's default parameters
                            // and never times out. It is registered with
                            // DatabaseBehavior.DoNotStore, the same behaviour used for requests
                            // restored from storage.
                            await this.RegisterCustomAlertRequestInternalAsync(customAlertRequestData, DatabaseBehavior.DoNotStore, ct: ct);
                            this._log.Info($"Requested datatype {datatypeId} for profile {profile.ProfileName}");
                        }
                        catch (Exception ex)
                        {
                            this._log.Error($"Failed to submit configuration profile custom alert request for datatypeId {datatypeId}").Debug(ex);
                        }
                    }
                }

                this._profilesLoaded = true;
            }
        }
        catch (Exception ex)
        {
            this._log.Warning($"An exception occurred during {nameof(LoadConfigurationProfilesAsync)}: {ex}");
        }
    }

}
