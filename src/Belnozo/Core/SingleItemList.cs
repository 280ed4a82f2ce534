using System.Collections;

namespace Belnozo.Core;

/// <summary>A read-only list of exactly one item, for a caller that hands a single thing where a list is asked for.</summary>
public sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return item; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
