using System.Collections;

namespace Belnozo.Core;

/// <summary>A read-only view of a list, for a caller that hands its own list where a read-only one is asked for.</summary>
public sealed class ItemListView<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
