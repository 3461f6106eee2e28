// Stand-in for the host framework's analytics contracts (not the real framework): states, roles, requests,
// alerters and configuration profiles.
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics;

/// <summary>
/// The state of an alert datatype. Values start at 1, so that <c>default</c> means "none stored".
/// Where the plugin's pieces spell one state two ways, both names are given.
/// </summary>
public enum DatatypeState
{
    Uninitialized = 1,
    Ready,
    /// <summary>A client holds a request for the datatype.</summary>
    Requested,
    Enabled,
    AlwaysOn = Enabled,
    /// <summary>An administrator turned the datatype on.</summary>
    Active,
    AdminEnabled = Active,
    /// <summary>An administrator turned the datatype off.</summary>
    Dormant,
    AdminDisabled = Dormant,
}

public enum UserRole
{
    Consumer = 1,
    System,
    Custom,
    Administrator,
}

/// <summary>The parameters an alerter runs with; implementations compare by value.</summary>
public partial interface IAlertParameters;

public interface ICustomAlertRequest;

/// <summary>A client's request for alerts of a datatype and item with its own parameters.</summary>
public class CustomAlertRequestData
{
    public CustomAlertRequestData(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IAlertParameters? parameters, TimeSpan duration)
        : this(clientAppId, datatypeId, itemId, parameters, CustomAlertRequestId.New(), DateTimeOffset.UtcNow, duration)
    {
    }

    private CustomAlertRequestData(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IAlertParameters? parameters,
                                   CustomAlertRequestId requestId, DateTimeOffset received, TimeSpan duration)
    {
        ClientAppId = clientAppId;
        DatatypeId = datatypeId;
        ItemId = itemId;
        Parameters = parameters!;
        RequestId = requestId;
        Received = received;
        Duration = duration;
    }

    public static CustomAlertRequestData Create(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IAlertParameters? parameters,
                                                CustomAlertRequestId requestId, DateTimeOffset received, TimeSpan duration)
        => new(clientAppId, datatypeId, itemId, parameters, requestId, received, duration);

    public ClientAppId ClientAppId { get; }

    public DatatypeId DatatypeId { get; }

    public ItemId ItemId { get; }

    public IAlertParameters Parameters { get; }

    public CustomAlertRequestId RequestId { get; }

    public DateTimeOffset Received { get; }

    /// <summary>Zero, <see cref="Timeout.InfiniteTimeSpan"/> or <see cref="TimeSpan.MaxValue"/> never expire.</summary>
    public TimeSpan Duration { get; }

    public DateTimeOffset Expires => Duration > TimeSpan.Zero && Duration != TimeSpan.MaxValue
        ? Received + Duration
        : DateTimeOffset.MaxValue;

    /// <summary>The parameters as stored JSON; filled by the data manager when it loads a request.</summary>
    public string ParametersString { get; set; } = "";

    /// <summary>The stored state of the request's datatype; filled by the data manager when it loads a request.</summary>
    public DatatypeState DatatypeState { get; set; }
}

/// <summary>An alerter plugin: it turns the samples of a datatype's dependencies into alert items.</summary>
public interface IAlerter
{
    IEnumerable<IAlertDatatypeMetadata> GetDatatypeMetadata();

    /// <summary>Runs the alert once for each client's parameters, over the samples of each dependency type.</summary>
    Dictionary<ClientAppId, IEnumerable<(IAlertParameters parameters, IAlertDatatypeItem item)>> RunAlert(
        DatatypeId datatypeId, ItemId itemId, Dictionary<ClientAppId, IAlertParameters> parameters,
        Dictionary<Type, IEnumerable<IDatatypeItem>> dependencies, CancellationToken ct);

    string Name => GetType().Name;

    DatatypeId PluginId => new(GetType().GUID);

    Version Version => GetType().Assembly.GetName().Version ?? new(1, 0);

    /// <summary>What the alerter's alerts look like, their targets among them.</summary>
    Output.Alert Alert => new() { AlertMetadata = new() { AlertDatatypeId = PluginId } };

    /// <summary>Runs the alerter once; the alerts it raises. One that raises none by itself returns none.</summary>
    Task<IEnumerable<Output.AlertTriggered>> RunAsync(CancellationToken ct) => Task.FromResult<IEnumerable<Output.AlertTriggered>>([]);

    /// <summary>Resets the active state of one of its alert datatypes; one without an active state has nothing to reset.</summary>
    Task ResetActiveStateAsync(DatatypeId alertDatatypeId, CancellationToken ct) => Task.CompletedTask;
}

public class DatatypeStateChangedEventArgs(DatatypeId datatypeId, DatatypeState previousState, DatatypeState currentState) : EventArgs
{
    public DatatypeId DatatypeId { get; } = datatypeId;

    public DatatypeState PreviousState { get; } = previousState;

    public DatatypeState CurrentState { get; } = currentState;
}

public interface IDatatypeStateManagement
{
    event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;

    Task SetDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken ct);

    Task<DatatypeState> GetDatatypeStateAsync(DatatypeId datatypeId, CancellationToken ct);
}

public enum ProfileState
{
    Active = 1,
    Inactive,
    /// <summary>A client asked for a change that is not made yet.</summary>
    ChangeRequested,
    Adding,
    Setting,
}

/// <summary>A configuration profile: a named set of datatypes to watch.</summary>
public interface IConfigurationProfile
{
    Guid ProfileId { get; }

    string ProfileName { get; }

    ProfileState State { get; }

    IEnumerable<DatatypeId> DatatypeIds { get; }
}

public record ConfigurationProfile(Guid ProfileId, string ProfileName, ProfileState State, IEnumerable<DatatypeId> DatatypeIds) : IConfigurationProfile;
