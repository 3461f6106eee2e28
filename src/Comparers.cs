using System.Reflection;

namespace Torritix.TechHub.Analytics.AlertManager.Comparers;

/// <summary>Treats two items as equal when the member named in the constructor holds equal values.</summary>
public abstract class MemberEqualityComparer<TItem, TMember>(string memberName) : IEqualityComparer<TItem>
{
    private object? Value(TItem? item) => item?.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);

    public bool Equals(TItem? x, TItem? y) => Equals(Value(x), Value(y));

    public int GetHashCode(TItem obj) => Value(obj)?.GetHashCode() ?? 0;
}

/// <summary>Collection items are equal when their <typeparamref name="T"/> member is.</summary>
public class CollectionDatatypeItemComparer<T>(string memberName)
    : MemberEqualityComparer<Torritix.TechHub.Common.PluginInterfaces.Instrumentation.ICollectionDatatypeItem, T>(memberName);

/// <summary>Analysis items are equal when their <typeparamref name="T"/> member is.</summary>
public class AnalysisDatatypeItemComparer<T>(string memberName)
    : MemberEqualityComparer<Torritix.TechHub.Common.PluginInterfaces.Instrumentation.IAnalysisDatatypeItem, T>(memberName);
