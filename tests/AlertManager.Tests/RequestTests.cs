/*
 * Exercises the alert manager plugin's custom alert requests and datatype states. Most tests use
 * an ExampleHost, start the plugin with Started.StartAsync and act through the plugin. They then
 * check the plugin's answers and also the requests and states the host's data manager has stored.
 * Two nested helpers replace collaborators: a log that keeps only warnings and errors, and a data
 * manager whose next save can be made to throw.
 */
using AlertHost;
using Torritix.TechHub.Analytics.DataManager;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Configuration;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Analytics.AlertManager;
using Xunit;

namespace AlertManager.Tests;

/// <summary>Custom alert requests, default requests and datatype states.</summary>
public class RequestTests
{
    /// <summary>
    /// Disk usage datatype used by most tests; holding a request moves it from Ready to Requested,
    /// and releasing every request moves it back.
    /// </summary>
    private static readonly DatatypeId Disk = ExampleHost.DiskUsageAlert.DatatypeId;
    /// <summary>
    /// A second client, so tests can check that one client's requests and cancels leave another's
    /// alone.
    /// </summary>
    private static readonly ClientAppId OtherApp = new("{8e7d6c5b-4a39-4281-9f0e-1d2c3b4a5968}");
    // the plugin's own app id for the default requests it holds
    private static readonly ClientAppId DefaultApp = new("{ef49f010-23d3-4ce6-9cfc-2921c82b8500}");
    /// <summary>
    /// Same limits for every request built by Request, so requests differ only by app, datatype,
    /// item and duration.
    /// </summary>
    private static readonly ThresholdParameters Limits = new(5, 50);

    /// <summary>
    /// A missing item becomes new ItemId(null), and a missing duration becomes
    /// Timeout.InfiniteTimeSpan, which OnlyFiniteRequestsExpire shows is never expired.
    /// </summary>
    private static CustomAlertRequestData Request(ClientAppId app, DatatypeId datatypeId, string? item = null, TimeSpan? duration = null)
        => new(app, datatypeId, new ItemId(item), Limits, duration ?? Timeout.InfiniteTimeSpan);

    /// <summary>
    /// Register saves the request through the data manager and returns its id. Submit holds
    /// OtherApp's request in memory only. The datatype stays Requested while either request is
    /// held.
    /// </summary>
    [Fact]
    public async Task RegisterStoresSubmitDoesNotAndCancelReturnsToReady()
    {
        var host = new ExampleHost();
        var plugin = await Started.StartAsync(host);

        var stored = await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk), default);
        await plugin.SubmitCustomAlertRequestAsync(Request(OtherApp, Disk), default);

        // Only the registered request reaches the store; the submitted one must not be listed.
        Assert.Equal(stored, Assert.Single(host.DataManager.CustomAlertRequests).RequestId);
        Assert.Equal(DatatypeState.Requested, await plugin.GetDatatypeStateAsync(Disk, default));

        await plugin.CancelCustomAlertRequestAsync(ExampleHost.ClientApp, Disk, ItemId.All, default);
        Assert.Empty(host.DataManager.CustomAlertRequests);
        // ClientApp's request is gone, but OtherApp's submitted request still holds the datatype
        // in Requested.
        Assert.Equal(DatatypeState.Requested, await plugin.GetDatatypeStateAsync(Disk, default));
        await plugin.CancelCustomAlertRequestAsync(OtherApp, Disk, ItemId.All, default);
        Assert.Equal(DatatypeState.Ready, await plugin.GetDatatypeStateAsync(Disk, default));
    }

    /// <summary>
    /// Covers the refusals: a duplicate, a datatype that takes no requests, a cancel with nothing
    /// to cancel, a failed save and an administrator-disabled datatype.
    /// </summary>
    [Fact]
    public async Task RequestsThatCannotBeHeldAreRefused()
    {
        var dm = new FailingOnceDataManager();
        var host = new ExampleHost(dm);
        var plugin = await Started.StartAsync(host);
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk), default);

        // Same app, datatype and item as the request registered just above.
        await Assert.ThrowsAsync<DuplicateRequestException>(() => plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk), default));
        // The memory alert's datatype refuses requests with InvalidOperationException, while Disk
        // accepts them.
        await Assert.ThrowsAsync<InvalidOperationException>(() => plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, ExampleHost.MemoryAlert.DatatypeId), default));
        // OtherApp holds no request yet; the failed cancel surfaces as an AggregateException.
        await Assert.ThrowsAsync<AggregateException>(() => plugin.CancelCustomAlertRequestAsync(OtherApp, Disk, ItemId.All, default));

        // a request whose saving fails is taken out of memory again, so the same one can be made later
        dm.FailNextSave = true;
        await Assert.ThrowsAsync<IOException>(() => plugin.RegisterCustomAlertRequestAsync(Request(OtherApp, Disk), default));
        // FailNextSave reset itself on the failed call, so this save reaches the base store.
        await plugin.RegisterCustomAlertRequestAsync(Request(OtherApp, Disk), default);

        await plugin.SetDatatypeStateAsync(Disk, DatatypeState.AdminDisabled, UserRole.Administrator, default);
        // A new item ("c:") is refused as well, so the refusal comes from the state and not from a
        // duplicate.
        await Assert.ThrowsAsync<DisabledDatatypeException>(() => plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk, "c:"), default));
        // Disabling also blocks running the default alert, not only new requests.
        await Assert.ThrowsAsync<DisabledDatatypeException>(() => plugin.RunDefaultAlertAsync(ExampleHost.ClientApp, Disk, ItemId.All, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now, default));
    }

    /// <summary>
    /// Checks that only a positive finite duration expires a request: 100 ms expires, while
    /// TimeSpan.Zero and infinite do not.
    /// </summary>
    [Fact]
    public async Task OnlyFiniteRequestsExpire()
    {
        var host = new ExampleHost();
        var plugin = await Started.StartAsync(host);

        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk, "c:", TimeSpan.FromMilliseconds(100)), default);
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk, "d:", TimeSpan.Zero), default);
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk, "e:"), default);
        // cancelled before it expires and made anew: the old request's expiry leaves the new one
        await plugin.RegisterCustomAlertRequestAsync(Request(OtherApp, Disk, "f:", TimeSpan.FromMilliseconds(100)), default);
        await plugin.CancelAllClientRequestsAsync(OtherApp, default);
        await plugin.RegisterCustomAlertRequestAsync(Request(OtherApp, Disk, "f:"), default);

        // Waits for "c:" to expire, which leaves d:, e: and f: in the store.
        Assert.True(await ExampleHost.WaitUntilAsync(() => Task.FromResult(host.DataManager.CustomAlertRequests.Count == 3), TimeSpan.FromSeconds(5)));
        // Extra delay lets the first "f:" request's 100 ms expiry come due; it must not remove the
        // new "f:" request.
        await Task.Delay(200);
        Assert.Equal(["d:", "e:", "f:"], host.DataManager.CustomAlertRequests.Select(r => r.ItemId.Value).Order());
        // the expired one is gone from memory too
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk, "c:"), default);
    }

    /// <summary>
    /// Sixty days is longer than a single .NET timer can wait (about 49.7 days). The test only
    /// checks that stopping such a watch logs a warning rather than an error.
    /// </summary>
    [Fact]
    public void ARequestLongerThanOneTimerWaitIsWatched()
    {
        var log = new WarningsAndErrors();
        var request = new CustomAlertRequest(Request(ExampleHost.ClientApp, Disk, duration: TimeSpan.FromDays(60)), log);

        // The expiry callback does nothing; the watch is stopped long before it could run.
        request.WatchExpiry(_ => Task.CompletedTask);
        request.Stop();

        // the watch was waiting: stopped, it ends cancelled, not failed
        Assert.True(SpinWait.SpinUntil(() => log.Lines.Count > 0, TimeSpan.FromSeconds(5)));
        // Exactly one line is logged, and it is at warning level.
        Assert.StartsWith("Warning", Assert.Single(log.Lines));
    }

    [Fact]
    public async Task CancelAllClientRequestsLeavesOtherClients()
    {
        var host = new ExampleHost();
        var plugin = await Started.StartAsync(host);
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk), default);
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk, "c:"), default);
        await plugin.RegisterCustomAlertRequestAsync(Request(OtherApp, Disk), default);

        // Removes both of ClientApp's requests, the one for all items and the one for "c:", and
        // keeps OtherApp's.
        await plugin.CancelAllClientRequestsAsync(ExampleHost.ClientApp, default);

        Assert.Equal(OtherApp, Assert.Single(host.DataManager.CustomAlertRequests).ClientAppId);
    }

    /// <summary>
    /// Changes the shared static SubscribeDefaultAlerts flag, so the finally block restores it for
    /// the tests that run after this one.
    /// </summary>
    [Fact]
    public async Task DefaultRequestsFollowTheMetadata()
    {
        var host = new ExampleHost();
        var plugin = await Started.StartAsync(host);
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk), default);
        try
        {
            // Refreshing twice checks that the default request is added only once.
            await plugin.RefreshMetadataAsync(default);
            await plugin.RefreshMetadataAsync(default);
            // The default request is held under DefaultApp, so a submit with that app id for Disk
            // is a duplicate.
            await Assert.ThrowsAsync<DuplicateRequestException>(() => plugin.SubmitCustomAlertRequestAsync(Request(DefaultApp, Disk), default));

            ExampleHost.DiskUsageAlert.SubscribeDefaultAlerts = false;
            await plugin.RefreshMetadataAsync(default);
            await plugin.RefreshMetadataAsync(default);

            // With defaults off, the store is empty, including ClientApp's request registered
            // before, and Disk is back to Ready.
            Assert.Empty(host.DataManager.CustomAlertRequests);
            Assert.Equal(DatatypeState.Ready, await plugin.GetDatatypeStateAsync(Disk, default));
            // DefaultApp's request is no longer held, so the same submit now succeeds.
            await plugin.SubmitCustomAlertRequestAsync(Request(DefaultApp, Disk), default);
        }
        finally
        {
            ExampleHost.DiskUsageAlert.SubscribeDefaultAlerts = true;
        }
    }

    [Fact]
    public async Task AdministratorStateChangesAreStoredAndControlTheRequests()
    {
        var host = new ExampleHost();
        var plugin = await Started.StartAsync(host);
        var changes = new List<(DatatypeState, DatatypeState)>();
        plugin.DatatypeStateChanged += (_, e) => changes.Add((e.PreviousState, e.CurrentState));
        await plugin.RegisterCustomAlertRequestAsync(Request(ExampleHost.ClientApp, Disk), default);

        // An unknown datatype id is refused with KeyNotFoundException, not given a default state.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => plugin.GetDatatypeStateAsync(DatatypeId.New(), default));
        // A consumer may not set an administrator state.
        await Assert.ThrowsAsync<ConfigurationException>(() => plugin.SetDatatypeStateAsync(Disk, DatatypeState.AdminDisabled, UserRole.Consumer, default));

        await plugin.SetDatatypeStateAsync(Disk, DatatypeState.AdminEnabled, UserRole.Administrator, default);
        // AdminEnabled brings in the plugin's default request, so a submit under DefaultApp is a
        // duplicate.
        await Assert.ThrowsAsync<DuplicateRequestException>(() => plugin.SubmitCustomAlertRequestAsync(Request(DefaultApp, Disk), default));

        await plugin.SetDatatypeStateAsync(Disk, DatatypeState.AdminDisabled, UserRole.Administrator, default);
        // The administrator's change is saved by the data manager as well as applied in memory.
        Assert.Equal(DatatypeState.AdminDisabled, host.DataManager.DatatypeStates[Disk]);
        Assert.Equal(DatatypeState.AdminDisabled, await plugin.GetDatatypeStateAsync(Disk, default));
        // Disabling drops every held request from the store.
        Assert.Empty(host.DataManager.CustomAlertRequests);
        // The last event shows the move from AdminEnabled to AdminDisabled.
        Assert.Equal((DatatypeState.AdminEnabled, DatatypeState.AdminDisabled), changes.Last());

        // A consumer may not move a datatype out of AdminDisabled either.
        await Assert.ThrowsAsync<ConfigurationException>(() => plugin.SetDatatypeStateAsync(Disk, DatatypeState.Ready, UserRole.Consumer, default));
    }

    [Fact]
    public async Task AdminStateWatcherAppliesWhatIsWrittenUnderItsKey()
    {
        var host = new ExampleHost();
        var plugin = await Started.StartAsync(host);

        // Writes a value named "Set" as "datatypeId=State" under the product key's
        // AlertDatatypeState subkey. The watcher applies it asynchronously, hence the wait below.
        host.Agent.Settings.Write(Path.Join(host.Agent.RegKeyAppProduct!.Name, "AlertDatatypeState"), "Set", $"{Disk}=AdminDisabled");

        Assert.True(await ExampleHost.WaitUntilAsync(async () => await plugin.GetDatatypeStateAsync(Disk, default) == DatatypeState.AdminDisabled, TimeSpan.FromSeconds(5)));
        Assert.Equal(DatatypeState.AdminDisabled, host.DataManager.DatatypeStates[Disk]);
    }

    /// <summary>
    /// Log that records only Warning and Error lines, each prefixed by its level; the other levels
    /// drop their parts and return the log so chained calls still work.
    /// </summary>
    private sealed class WarningsAndErrors : IDtpLog
    {
        public List<string> Lines { get; } = [];

        public IDtpLog Trace(params object?[] parts) => this;

        public IDtpLog Debug(params object?[] parts) => this;

        public IDtpLog Info(params object?[] parts) => this;

        public IDtpLog Warning(params object?[] parts) => Add("Warning", parts);

        public IDtpLog Error(params object?[] parts) => Add("Error", parts);

        private IDtpLog Add(string level, object?[] parts)
        {
            // Lines is locked because the expiry watch can log from another thread while SpinUntil
            // reads the count.
            lock (Lines)
            {
                Lines.Add($"{level} {string.Join(" ", parts)}");
            }

            return this;
        }
    }

    /// <summary>
    /// Data manager whose next save throws IOException once and then passes saves to the base
    /// store.
    /// </summary>
    private sealed class FailingOnceDataManager : AnalyticsDataManager
    {
        public bool FailNextSave { get; set; }

        public override Task SaveCustomAlertRequestAsync(CustomAlertRequestData request, CancellationToken ct)
        {
            if (FailNextSave)
            {
                // Reset before throwing, so only one save fails.
                FailNextSave = false;
                throw new IOException("The store is unavailable");
            }

            return base.SaveCustomAlertRequestAsync(request, ct);
        }
    }
}
