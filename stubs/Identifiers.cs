// Stand-in for the host framework's identifier types (not the real framework): small value records.
namespace Torritix.TechHub.Sdk.Common.Identifiers;

/// <summary>An identifier backed by a Guid; <see cref="New"/> makes a fresh one.</summary>
public abstract record GuidIdentifier<T>(Guid Value) where T : GuidIdentifier<T>
{
    public static T New() => (T)Activator.CreateInstance(typeof(T), Guid.NewGuid())!;

    public override string ToString() => Value.ToString("B");
}

public record DatatypeId(Guid Value) : GuidIdentifier<DatatypeId>(Value)
{
    public override string ToString() => base.ToString();

    public static DatatypeId Empty { get; } = new(Guid.Empty);

    public static implicit operator Guid(DatatypeId id) => id.Value;

    public static implicit operator DatatypeId(Guid id) => new(id);
}

public record ClientAppId(Guid Value) : GuidIdentifier<ClientAppId>(Value)
{
    public ClientAppId(string value) : this(Guid.Parse(value)) { }

    public override string ToString() => base.ToString();
}

public record CustomAlertRequestId(Guid Value) : GuidIdentifier<CustomAlertRequestId>(Value)
{
    public override string ToString() => base.ToString();

    /// <summary>The id in full, braces included.</summary>
    public string FullId => Value.ToString("B");
}

public record AlertId(Guid Value) : GuidIdentifier<AlertId>(Value)
{
    public override string ToString() => base.ToString();

    /// <summary>The alert datatype the alert belongs to, where the one raising it tells.</summary>
    public DatatypeId? DatatypeId { get; init; }
}

public record CollectionId(Guid Value) : GuidIdentifier<CollectionId>(Value)
{
    public override string ToString() => base.ToString();
}

public record AnalysisId(Guid Value) : GuidIdentifier<AnalysisId>(Value)
{
    public override string ToString() => base.ToString();
}

public record DatatypeSubscriptionId(Guid Value) : GuidIdentifier<DatatypeSubscriptionId>(Value)
{
    public override string ToString() => base.ToString();
}

/// <summary>The item of a datatype (a drive, a sensor, ...); <see cref="All"/> stands for every item.</summary>
public record ItemId(string? Value)
{
    public static ItemId All { get; } = new((string?)null);

    public bool IsAll => Value is null;

    public bool IsSpecific => !IsAll;

    public override string ToString() => Value ?? "*";
}
