/*
 * Holds one float per stat kind, indexed by the kind's number. Values written through the indexer
 * are clamped to that kind's catalog range, and ToDictionary and FromDictionary convert a block to
 * and from a name-keyed map.
 */
namespace Belnozo.Items;

public sealed class StatBlock
{
    private readonly float[] _values = new float[StatCatalog.Count];

    public float this[StatKind kind]
    {
        get => _values[(int)kind];
        // Setting Move Speed to 0.8 stores 0.5, the catalog maximum.
        set => _values[(int)kind] = Math.Clamp(value, StatCatalog.MetaFor(kind).Min, StatCatalog.MetaFor(kind).Max);
    }

    public static StatBlock Defaults()
    {
        var block = new StatBlock();
        foreach (var meta in StatCatalog.Meta)
            block[meta.Kind] = meta.Default;
        return block;
    }

    public StatBlock Clone()
    {
        var copy = new StatBlock();
        Array.Copy(_values, copy._values, _values.Length);
        return copy;
    }

    public void Add(StatBlock other)
    {
        for (int i = 0; i < _values.Length; i++)
            _values[i] += other._values[i];
    }

    public Dictionary<string, float> ToDictionary()
    {
        var map = new Dictionary<string, float>();
        for (int i = 0; i < _values.Length; i++)
            if (_values[i] != 0f) map[((StatKind)i).ToString()] = _values[i];
        return map;
    }

    public static StatBlock FromDictionary(Dictionary<string, float>? map)
    {
        var block = new StatBlock();
        // A null map gives all zeros, not the catalog defaults.
        if (map == null) return block;
        foreach (var (name, value) in map)
            if (Enum.TryParse<StatKind>(name, ignoreCase: true, out var kind))
                block[kind] = value;
        return block;
    }
}
