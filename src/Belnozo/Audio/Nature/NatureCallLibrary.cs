using Belnozo.Core;

namespace Belnozo.Audio.Nature;

/// <summary>
/// One playable set of clips per call family. The default library is the
/// synthesised calls; any family can be swapped for recordings.
/// </summary>
internal sealed class NatureCallLibrary
{
    private readonly Dictionary<string, short[][]> _clips =
        new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Families => _clips.Keys;
    public int ClipCount => _clips.Values.Sum(v => v.Length);

    public bool Has(string family) => _clips.ContainsKey(family);
    public short[][]? Variants(string family) =>
        _clips.TryGetValue(family, out var v) ? v : null;

    public static NatureCallLibrary MakeAll()
    {
        var lib = new NatureCallLibrary();
        foreach (var family in NatureCalls.All)
        {
            var variants = new short[family.Variants][];
            for (var i = 0; i < family.Variants; i++)
                variants[i] = ToPcm(NatureCalls.Make(family, i));
            lib._clips[family.Name] = variants;
        }
        return lib;
    }

    /// <summary>Replaces a family's recordings with real ones, if any were found.</summary>
    public void Replace(string family, IReadOnlyList<float[]> recordings)
    {
        // An empty list leaves the current clips, synthesised or earlier recordings, in place.
        if (recordings.Count == 0) return;
        _clips[family] = recordings.Select(ToPcm).ToArray();
    }

    /// <summary>
    /// Adopts every clip the sound bank holds under <c>nature_&lt;family&gt;</c>.
    /// Returns the families that had some, by name.
    /// </summary>
    public List<string> TakeRecordings(SoundBank bank)
    {
        var adopted = new List<string>();
        foreach (var family in NatureCalls.All)
        {
            var clips = bank.Variants($"nature_{family.Name}");
            if (clips.Count == 0) continue;
            // Every variant held under the bank key becomes a float buffer; the family is replaced
            // only when at least one exists.
            Replace(family.Name, new[] { clips }.SelectMany(c => c)
                .Select(c => c.Samples).ToArray());
            adopted.Add(family.Name);
        }
        return adopted;
    }

    public static short[] ToPcm(float[] samples)
    {
        var pcm = new short[samples.Length];
        for (var i = 0; i < samples.Length; i++)
            pcm[i] = (short)(Math.Clamp(samples[i], -1f, 1f) * 32767);
        return pcm;
    }
}
