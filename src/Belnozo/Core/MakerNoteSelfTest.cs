using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The proof for the title card: that the game's icon is the committed one
/// in every size Windows draws, and that the maker's note is readable, wraps,
/// and holds long enough to be read.
/// </summary>
public static class MakerNoteSelfTest
{
    public static int Run()
    {
        int fails = 0;

        fails += Check("the game's icon carries every size Windows draws, and the window wears the committed icon", () =>
        {
            byte[] icon = AppIcon.Ico();
            // The committed icon is looked for one level above the content root, under
            // src/Belnozo.
            string committed = Path.Combine(
                Directory.GetParent(Paths.ContentRoot)!.FullName,
                "src", "Belnozo", "app-icon.ico");
            if (!File.Exists(committed))
            {
                Console.WriteLine("    no icon at " + committed + " - run tools/AppIcon/make-icon.ps1");
                return false;
            }
            // The file on disk is the thing Windows is given.
            if (!File.ReadAllBytes(committed).SequenceEqual(icon))
            {
                Console.WriteLine("    the embedded icon is not the committed app-icon.ico - rebuild");
                return false;
            }
            var tiles = AppIcon.Tiles(icon);
            // Each of these sizes must be present; any one missing fails the check and names the
            // sizes found.
            foreach (int size in new[] { 16, 24, 32, 48, 256 })
                if (!tiles.Any(t => t.Size == size))
                {
                    Console.WriteLine($"    no {size}-pixel tile (has {string.Join(", ", tiles.Select(t => t.Size))})");
                    return false;
                }
            // 256 by 256, in a PNG chunk rather than a BMP - BMP tops out at
            // 255 in those bytes, and a wrapped dimension is a slightly
            // squashed icon nothing else would catch.
            var big = tiles.First(t => t.Size == 256);
            if (!big.Png
                || System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(big.Data.AsSpan(16)) != 256
                || System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(big.Data.AsSpan(20)) != 256)
            {
                Console.WriteLine("    the 256 tile is not a 256-pixel PNG");
                return false;
            }
            // The window is handed a 16 and a 32 of its own.
            var images = AppIcon.WindowImages();
            if (!images.Any(i => i.Size == 16) || !images.Any(i => i.Size == 32))
            {
                Console.WriteLine("    the window gets " + string.Join(", ", images.Select(i => i.Size))
                    + " - no 16 or no 32");
                return false;
            }
            // Each window image at least half opaque and in more than a
            // handful of colours.
            foreach (var (size, bgra) in images)
            {
                int opaque = 0;
                var colours = new HashSet<int>();
                for (int i = 0; i < bgra.Length; i += 4)
                    if (bgra[i + 3] >= 128)
                    {
                        opaque++;
                        colours.Add((bgra[i] << 16) | (bgra[i + 1] << 8) | bgra[i + 2]);
                    }
                if (opaque * 2 < size * size || colours.Count <= 8)
                {
                    Console.WriteLine($"    the {size} tile is {opaque} of {size * size} opaque in {colours.Count} colours");
                    return false;
                }
            }
            return true;
        });

        fails += Check("every character in the note is one the font can actually draw", () =>
        {
            foreach (string p in MakerNote.Paragraphs)
                foreach (char c in p)
                    if (c != ' ' && BitmapFont.IndexOf(c) == BitmapFont.IndexOf(' '))
                    {
                        Console.WriteLine($"    the note contains '{c}', which the font draws as a blank");
                        return false;
                    }
            return true;
        });

        fails += Check("the note wraps inside its column without losing or reordering a word", () =>
        {
            foreach (string p in MakerNote.Paragraphs)
                for (int width = 24; width <= 90; width += 6)
                {
                    var lines = MakerNote.Wrap(p, width);
                    foreach (string l in lines)
                        if (l.Length > width)
                        {
                            Console.WriteLine($"    at {width} characters a line came out {l.Length} long");
                            return false;
                        }
                    // Not `lines.Sum(l => l.Length)` against the source length:
                    // wrapping keeps AT MOST one space between words, but two in
                    // a row are legal in the source, so that sum falls short
                    // while losing nothing. Rejoining is what the reader gets.
                    if (string.Join(" ", lines) is { } rejoined && rejoined != p)
                    {
                        Console.WriteLine($"    at {width} characters the words came back changed");
                        return false;
                    }
                }
            return true;
        });

        fails += Check("the note holds long enough to read every word of itself", () =>
        {
            int n = 0;
            foreach (string p in MakerNote.Paragraphs)
                n += p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            // 5 a second is already brisk for reading aloud. Setting this at
            // what the hold happened to be would pass by construction.
            float needed = n / 5f;
            if (MakerNote.HoldSeconds < needed)
            {
                Console.WriteLine($"    {n} words hold for {MakerNote.HoldSeconds:F1}s -"
                    + $" under the {needed:F1}s even a fast reader needs");
                return false;
            }
            return true;
        });

        // The plate is solid when the note starts and gone when it ends, and
        // the words arrive after it rather than with it.
        fails += Check("the note takes the plate over solid, so the card before it leaves no gap", () =>
        {
            // Nothing of the layer below is readable through the note's first
            // frame.
            if (MakerNote.PlateAlpha(MakerNote.HoldSeconds) < 1f)
            {
                Console.WriteLine("    the plate is not solid on the first frame - there is the gap");
                return false;
            }
            // And stays solid until its last second: a plate that thinned
            // earlier would show the menu through the middle of the card.
            float thin = 0f;
            // Samples the hold at 60 frames a second and keeps the earliest time the plate was
            // below solid. With FadeOut at 0.6, thin comes out just under 0.6.
            for (float t = MakerNote.HoldSeconds; t > 0f; t -= 1f / 60f)
                if (MakerNote.PlateAlpha(t) < 1f)
                    thin = MathF.Max(thin, t);
            // FadeOut may grow up to one second before this check fails.
            if (thin > 1f)
            {
                Console.WriteLine($"    the plate begins fading {thin:F2}s before the end -"
                    + " that is a hole in the middle of the card, not a hand-off to the menu");
                return false;
            }
            if (MakerNote.PlateAlpha(0f) > 0f)
            {
                Console.WriteLine("    the plate never leaves - the menu never arrives");
                return false;
            }
            // InkAlpha at the first frame must be 0, so a FadeIn of 0 fails here.
            if (MakerNote.InkAlpha(MakerNote.HoldSeconds) > 0f)
            {
                Console.WriteLine("    the words are fully up on the first frame - nothing arrives at all");
                return false;
            }
            return true;
        });

        Console.WriteLine(fails == 0 ? "All title card checks passed." : $"{fails} title card check(s) FAILED.");
        return fails;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A check that throws counts as failed, and the remaining checks still run.
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
