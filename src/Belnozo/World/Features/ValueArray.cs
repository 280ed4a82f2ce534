using System.Collections;

namespace Belnozo.World.Features;

/// <summary>
/// A read-only array that compares by its items, so records holding one compare by content.
/// </summary>
public sealed class ValueArray<T>(T[] items) : IReadOnlyList<T>, IEquatable<ValueArray<T>>
{
    private readonly T[] _items = items;

    public T this[int index] => _items[index];
    public int Count => _items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(ValueArray<T>? other) => other is not null && _items.AsSpan().SequenceEqual(other._items);
    public override bool Equals(object? obj) => Equals(obj as ValueArray<T>);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }
}
