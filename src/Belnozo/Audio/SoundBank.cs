/*
 * Loads every WAV in a folder, resampled to the engine rate and averaged down to mono, and groups
 * files whose names differ only by a numeric suffix under one base-name key. Lookups are
 * case-insensitive, and a random variant or the first one can be fetched per key. Files that fail
 * to decode or come out empty are skipped without stopping the load.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Belnozo.Audio;

/// <summary>sounds/*.wav resampled to the output rate and mixed to mono. Variants share a base name.</summary>
public sealed class SoundBank
{
    public sealed class Clip { public required string Name { get; init; } public required float[] Samples { get; init; } }
    private readonly Dictionary<string, List<Clip>> _clips = new(StringComparer.OrdinalIgnoreCase);
    public int SoundCount => _clips.Count;
    public int ClipCount => _clips.Values.Sum(v => v.Count);
    public IEnumerable<string> Names => _clips.Keys;
    public bool Has(string name) => _clips.ContainsKey(name);

    public SoundBank(string directory)
    {
        if (!Directory.Exists(directory)) { Console.WriteLine($"No sound folder at '{directory}' - the game will be silent."); return; }
        // Ordinal sorting fixes variant order within each list, so First returns the same clip on
        // every run.
        foreach (string path in Directory.EnumerateFiles(directory, "*.wav").OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                float[] s = Decode(path);
                if (s.Length == 0) continue;
                string file = Path.GetFileNameWithoutExtension(path), key = BaseName(file);
                // Files sharing a base name, such as npc_cry_1 and npc_cry_2, append to one list.
                if (!_clips.TryGetValue(key, out var list)) _clips[key] = list = new();
                list.Add(new Clip { Name = file, Samples = s });
            }
            catch (Exception ex) { Console.WriteLine($"Sound '{Path.GetFileName(path)}' failed to load: {ex.Message}"); }
        }
    }
    internal SoundBank(IEnumerable<(string Name, float[] Samples)> clips)
    {
        // Test-style entries bypass BaseName, and a repeated name replaces the earlier list.
        foreach (var (n, s) in clips) _clips[n] = new() { new() { Name = n, Samples = s } };
    }

    /// <summary>"npc_cry_1" -> "npc_cry" (trailing _N = variant). Names without a number stay whole.</summary>
    public static string BaseName(string file)
    {
        int u = file.LastIndexOf('_');
        // A missing or leading underscore, or one at the very end, leaves the name whole.
        if (u <= 0 || u == file.Length - 1) return file;
        // Any non-digit after the last underscore means it is not a variant, so "npc_cry_a" stays
        // whole.
        for (int i = u + 1; i < file.Length; i++) if (!char.IsDigit(file[i])) return file;
        return file[..u];
    }

    /// <summary>One variant per call, at random.</summary>
    public Clip? Pick(string name, Random random)
    {
        if (!_clips.TryGetValue(name, out var list) || list.Count == 0) return null;
        return list.Count == 1 ? list[0] : list[random.Next(list.Count)];
    }
    public Clip? First(string name) => _clips.TryGetValue(name, out var list) && list.Count > 0 ? list[0] : null;
    /// <summary>
    /// A miss yields a fresh empty list, never null.
    /// </summary>
    public IReadOnlyList<Clip> Variants(string name) => _clips.TryGetValue(name, out var list) ? list : new List<Clip>();

    private static float[] Decode(string path)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider src = reader;
        if (src.WaveFormat.SampleRate != AudioEngine.Format.SampleRate)
            src = new WdlResamplingSampleProvider(src, AudioEngine.Format.SampleRate);
        int ch = src.WaveFormat.Channels;
        // Only a starting capacity; the list grows past it if needed.
        var mono = new List<float>((int)(reader.Length / 2));
        var buf = new float[8192];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            if (ch == 1) { for (int i = 0; i < n; i++) mono.Add(buf[i]); }
            else for (int i = 0; i + ch - 1 < n; i += ch) { float s = 0; for (int c = 0; c < ch; c++) s += buf[i + c]; mono.Add(s / ch); }
        }
        return mono.ToArray();
    }
}
