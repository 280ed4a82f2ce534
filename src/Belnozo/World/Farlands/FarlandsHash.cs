using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>
/// <c>--farlandshash</c>: three pinned numbers, computed from nothing but the fixtures, laid side by side - where the
/// ground is, what it stands on, and what stands in the tube. The hash IS the layer's manifest rebuilt for the source pin
/// discipline: the manifest tells an AUDIT an edit changed something, the hash is what a test COMPARES. Three sub-hashes on
/// purpose - a seat edit moves SEAT and modifier work moves POSITION, while a single product would tell neither author that
/// the other landed where it shouldn't have.
/// </summary>
public static class FarlandsHash
{
    // SOURCE PIN
    private const ulong Offset = 0xCBF29CE484222325UL;
    /// <summary>
    /// These are the 64-bit FNV-1a offset basis and prime; Mix folds one byte at a time, so
    /// changing either value moves every pinned line.
    /// </summary>
    private const ulong Prime = 0x100000001B3UL;

    /// <summary>Samples drawn over the disc. Pin runs read 300,000; the trawl's --farlands-hash took the same count, and
    /// that trawl's SEAT line stands to this build unchanged - the same sample over the same columns under the same reads.</summary>
    public const int Samples = 300000;

    public static int Run(string[] args)
    {
        // The culture is pinned so the N0 group separators in the printed lines stay the same on
        // every machine.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        // The seed is read from the second argument, and only when it parses as an int. Anything
        // else falls back to the fixed seed, so a bad argument still prints the pinned hash.
        int seed = args.Length > 1 && int.TryParse(args[1], out int s) ? s : 20261025;
        bool real = args.Contains("real");

        RingsSnapshot snap = WorldRings.Snapshot;
        var field = FarlandsField.Of(seed, snap);
        if (field is null)
        {
            Console.WriteLine("--farlandshash: the ring book has no fifth ring, or it is switched off");
            return 2;
        }

        Parts p = Compute(field, Samples);
        Console.WriteLine($"== Farlands hash: seed {seed}, ring 4/5 line r = {field.View.R3:N0}, layer version {1}, "
            + $"fingerprint {field.View.Fingerprint:x16}");
        Console.WriteLine($"  {p.Total:N0} columns drawn over the disc, {p.Located:N0} of them in the belt");
        Console.WriteLine($"  POSITION {p.Position:x16}   (Locate, and the plate hit of every located column)");
        Console.WriteLine($"  SEAT     {p.Seat:x16}   (the height model on a made-up natural ground)");
        Console.WriteLine($"  STRATA   {p.Strata:x16}   (the bands at six heights)");
        Console.WriteLine($"  ALL      {p.All:x16}");
        // The island records ride alongside the three pinned lines, not inside ALL: the pins stand exact.
        Console.WriteLine($"  ISLANDS  {FarlandsIslandTools.Hash(field):x16}   (step 5a: the island records of every third cell "
            + $"and 40 columns of each; not folded into ALL, so the pins above stand)");

        if (real)
            Console.WriteLine($"  REAL     {Real(seed, 20000):x16}   (the real generator's ShapeColumn with the layer on, "
                + $"20,000 located columns; depends on the older terrain's libm - printed, never pinned)");
        return 0;
    }

    /// <summary>Draws the stream the fixtures hash folds, in the same order over the same words - the trawl's run(ModField,
    /// seed, count) of its fp_pos, fp_seat and fp_strata, and the pinned all folds the three in that order, so no second
    /// roll of the dice is possible: if the trawl took it, the pin takes it.</summary>
    public static Parts Compute(FarlandsField field, int count)
    {
        var height = new FarlandsHeight(field);
        var rng = new FarlandsSelfTest.SplitMix(0xFA12UL ^ (ulong)field.Seed);
        ulong h1 = Offset, h2 = Offset, h3 = Offset;
        int located = 0, outer = field.View.Outer;

        for (int n = 0; n < count; n++)
        {
            int wx, wz;
            do
            {
                // The modulo maps the draw onto -outer..outer inclusive. It is slightly biased,
                // but the bias is part of the pinned stream.
                wx = (int)(rng.Next() % (ulong)(2 * outer + 1)) - outer;
                wz = (int)(rng.Next() % (ulong)(2 * outer + 1)) - outer;
            }
            // The rejection loop keeps only draws inside the outer circle and at or beyond a
            // radius of 31,000 blocks, since 31000² is 961,000,000. Products are taken in long
            // because a squared coordinate can pass int.MaxValue.
            while ((long)wx * wx + (long)wz * wz > (long)outer * outer
                || (long)wx * wx + (long)wz * wz < 961000000L);

            bool alive = field.Locate(wx, wz, out float r, out float t);
            h1 = Mix(h1, alive ? 1u : 0);
            // Floats are hashed by their bit pattern, so a change in the last bit of r or t moves
            // POSITION.
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(r));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(t));
            // Unlocated columns still fold their flag and floats into POSITION. They draw nothing
            // more from the generator, so the draw order for later columns depends on this branch.
            if (!alive) continue;
            located++;

            Fate fate = field.Position(wx, wz, r, t, out PlateHit plate);
            h1 = Mix(h1, (uint)fate);
            h1 = Mix(h1, (uint)plate.Id);
            h1 = Mix(h1, (uint)plate.FineId);
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.Edge));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.FineEdge));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.HalfWidth));
            h1 = Mix(h1, (byte)((plate.Dead ? 1 : 0) | (plate.FineDead ? 2 : 0)));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.Frag));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.Lift));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.Tilt));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.ThickScale));
            h1 = Mix(h1, (ulong)BitConverter.SingleToInt32Bits(plate.FineAmp));

            // The step-2 stand-in nature, drawn after all the position words - the trawl's exact draw order.
            ulong raw = rng.Next();
            // The nature height spans 20..330 from the low bits. The cliff test reads bits from 20
            // up of the same draw, so adding a draw here would shift every later column.
            int nature = 20 + (int)(raw % 311UL);
            bool cliff = (raw >> 20) % 4 == 0 && nature < 92;
            // Both branches of the cliff choice give 92. The draw is kept only so the stream stays
            // in step.
            var nat = new FarNature(nature, cliff ? 92 : 92, River: false, Lake: false);

            FarColumn c = height.Seat(wx, wz, r, t, fate, plate, nat);
            h2 = Mix(h2, (byte)c.Kind);
            h2 = Mix(h2, (uint)c.Top);
            h2 = Mix(h2, (uint)c.Floor);
            h2 = Mix(h2, (uint)c.Lift);
            h2 = Mix(h2, (uint)c.Water);
            h2 = Mix(h2, (byte)((c.FreeWater ? 1 : 0) | (c.Strata ? 2 : 0) | (c.NoKarst ? 4 : 0)));

            float warp = height.StrataWarp(wx, wz);
            h3 = Mix(h3, (ulong)BitConverter.SingleToInt32Bits(warp));
            for (int k = 0; k < 6; k++)
            {
                // Each of the six probe heights takes 7 bits from the same draw, shifted by 7*k,
                // reduced mod 400 and offset by 40, giving a range of -40..359. This reuses the
                // nature draw rather than drawing again.
                int band = FarlandsHeight.BandOf((int)((raw >> (7 * k)) % 400) - 40, warp);
                h3 = Mix(h3, (uint)band);
                h3 = Mix(h3, (byte)height.BandBlock(band));
            }
        }

        // Total is the requested count, not the number of draws; the rejection loop may draw many
        // more values.
        return new Parts(h1, h2, h3, located, count);
    }

    /// <summary>The one observation the pipeline cannot fold: the REAL generator's column for the same stream - the live ground
    /// over the belt, the NATURAL line the air will cut from, the knob's layering wherever it fires, and the one fact that
    /// decides whether anyone floats over it (the column's own river record, so the trawl's flag - the sdf plane at the
    /// column, against the record's own width - is exactly the record's own answer here). Printed, never folded (the belt rests
    /// on the native sincos via the ground's own door).</summary>
    [SuppressMessage("Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
        Justification = "A process demonstration: the worker threads are daemons that die with the process.")]
    public static ulong Real(int seed, int count)
    {
        var terrain = TerrainGenerator.WithFarlands(seed, true);
        terrain.PrepareRivers();
        while (!terrain.RiversReady) Thread.Sleep(10);
        RingsSnapshot book = WorldRings.Snapshot;
        // The caller has already checked that this field exists, so the null-forgiving operator is
        // used here.
        FarlandsField field = FarlandsField.Of(seed, book)!;
        // This uses a different salt from Compute, so the REAL stream is not the same column set
        // as the pinned stream.
        var rng = new FarlandsSelfTest.SplitMix(0xFA13UL ^ (ulong)seed);
        var features = new List<WorldFeature>();
        ulong h = Offset;
        int outer = field.View.Outer;

        // n advances only on located columns, so count is the number of belt columns folded, not
        // the number of draws.
        for (int n = 0; n < count;)
        {
            int wx = (int)(rng.Next() % (ulong)(2 * outer + 1)) - outer;
            int wz = (int)(rng.Next() % (ulong)(2 * outer + 1)) - outer;
            if (!field.Locate(wx, wz, out float r, out float t)) continue;

            // The feature list is reused and cleared for every column, so entries never carry over
            // from one column to the next.
            features.Clear();
            var isle = new IsleContext(present: false, default);
            terrain.ShapeColumn(wx, wz, features, book, in isle, out ColumnShape s, out Biome biome, out _);
            h = Mix(h, (uint)s.Height);
            h = Mix(h, (uint)s.Floor);
            h = Mix(h, (uint)s.Lift);
            h = Mix(h, (uint)s.WaterLevel);
            h = Mix(h, (byte)((s.FreeWater ? 1 : 0) | (s.Strata ? 2 : 0) | (s.NoKarst ? 4 : 0) | (s.River ? 8 : 0)));
            h = Mix(h, (byte)biome);
            n++;
        }
        return h;
    }

    private static ulong Mix(ulong hash, ulong value)
    {
        // Always folds all eight little-endian bytes, even for a bool or a byte value, so the
        // width of a field never changes the stream.
        for (int i = 0; i < 64; i += 8)
        {
            hash ^= (byte)(value >> i);
            hash *= Prime;
        }
        return hash;
    }

    /// <summary>The three sub-hashes and what they decompose. All is the pin; the parts are for finding out which author moved
    /// the number - the trawl's diagnostic, now in the pins: a seat edit moves SEAT and leaves POSITION alone.</summary>
    public readonly record struct Parts(ulong Position, ulong Seat, ulong Strata, int Located, int Total)
    {
        /// <summary>
        /// ALL folds the three sub-hashes in the order position, seat, strata. Reordering them
        /// changes the pin even when every part is unchanged.
        /// </summary>
        public ulong All => Mix(Mix(Mix(Offset, Position), Seat), Strata);
    }
}
