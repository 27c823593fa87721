// Stand-in for IReadOnlySet<T> of .NET 5 (net48's HashSet<T> implements no such interface): a
// read-only view over a set, made implicitly from the HashSet<T> the program hands over.
using System.Collections;

namespace System.Collections.Generic;

internal sealed class IReadOnlySet<T>(ISet<T> set) : IReadOnlyCollection<T>
{
    public int Count => set.Count;
    public bool Contains(T item) => set.Contains(item);
    public bool IsSubsetOf(IEnumerable<T> other) => set.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<T> other) => set.IsSupersetOf(other);
    public bool Overlaps(IEnumerable<T> other) => set.Overlaps(other);
    public bool SetEquals(IEnumerable<T> other) => set.SetEquals(other);
    public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();

    public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    public static implicit operator IReadOnlySet<T>(SortedSet<T> set) => new(set);
}
