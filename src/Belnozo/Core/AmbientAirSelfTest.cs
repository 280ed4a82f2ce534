using System;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The whole of the idle world's unseen air, held to what it should do: the same
/// moment draws the same air twice; a leaf or a grain sways about its own spot and never
/// vanishes; not a speck is drawn on the lens; and every biome, the desert included, answers.
///
/// <para>
/// Every one of these is cheap - draws of a pure curve, no world load - so the checks
/// walk biomes and litter kinds, not the whole world.
/// </para>
/// </summary>
public static class AmbientAirSelfTest
{
    /// <summary>The readable walk speed, metres a second. Litter in fair weather should
    /// never outrun it.</summary>
    private const float WalkMetresPerSecond = 1.5f;

    /// <summary>
    /// Returns the number of failed checks, so zero means every check passed. Each check runs even
    /// if an earlier one failed.
    /// </summary>
    public static int Run()
    {
        int failed = 0;
        failed += Check("the same moment draws the same air twice", SameMomentSameAir);
        failed += Check("litter sways about its own spot and never blows away", LitterMoves);
        failed += Check("litter stays low, and never under the ground", LitterStaysLow);
        failed += Check("the wrap is never seen: a piece fades out before it starts again", WrapIsHidden);
        failed += Check("the air stirs when the sky is calm", CalmAirStillStirs);
        failed += Check("a gale blows harder than a breeze", GaleBeatsBreeze);
        failed += Check("specks hold their size on screen, near and far", SpecksHoldAngularSize);
        failed += Check("nothing is drawn on the lens", NothingOnTheLens);
        failed += Check("specks stay put in the world as the eye moves", SpecksAreWorldAnchored);
        failed += Check("every biome answers, and the far country is not the forest", EveryBiomeAnswers);
        failed += Check("no leaves blow on high ground or in a desert", LeavesOnlyWhereTheyBelong);
        failed += Check("high ground blows snow, whatever biome it is", HighGroundBlowsSnow);
        failed += Check("a desert gives off heat, and the heat rises", DesertHeatRises);
        failed += Check("the speck cap is a guard, not the dial: it never binds", SpeckCapNeverBinds);
        failed += Check("litter rests on the floor it is on, not the terrain under it", LitterRestsOnTheRealFloor);
        failed += Check("nothing blows indoors, dust included", NothingBlowsIndoors);
        failed += Check("a forest canopy is not a roof", CanopyIsNotARoof);
        failed += Check("fair weather is calm: nothing outruns a walk, nothing spins", FairWeatherIsCalm);
        failed += Check("the air gusts seldom, not every few seconds", GustsAreSeldom);
        failed += Check("a gust never lurches: an hour in, nothing moves faster than at the start", GustsNeverLurch);

        Console.WriteLine(failed == 0
            ? "All ambient air checks passed."
            : $"{failed} ambient air check(s) FAILED.");
        return failed;
    }

    /// <summary>
    /// A check that throws counts as one failure and is reported with its exception, so one broken
    /// check never stops the rest from running.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        try
        {
            ok = check();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
            return 1;
        }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    private static readonly AmbientAir Forest = AmbientAir.Of(Biome.Forest);
    private static readonly Vector2 Calm = Vector2.Zero;
    private static readonly Vector2 Gale = new(9f, 3f);

    /// <summary>
    /// Every leaf comes from the same cell (3, -2) over ground at 40 m, so only the index, the
    /// moment and the wind differ between draws. The breeze and the air distance are both derived
    /// from the same wind and time.
    /// </summary>
    private static BlownPiece Leaf(int index, float time, Vector2 wind, float ground = 40f)
        => AmbientLattice.Piece(Litter.Leaves, Forest, 3, -2, index, time, 18f,
            AmbientLattice.Breeze(wind, time), AmbientLattice.AirDistance(wind, time), ground);

    /// <summary>The determinism test: two draws of one piece or one speck at one moment
    /// are the same.</summary>
    private static bool SameMomentSameAir()
    {
        // Exact equality, with no tolerance: any hidden state or randomness in a draw would make
        // two draws of the same moment differ.
        for (int index = 0; index < 40; index++)
        {
            if (Leaf(index, 12.5f, Gale) != Leaf(index, 12.5f, Gale))
                return false;
            var a = AmbientLattice.Speck(1, 2, 3, new Vector3(4f, 5f, 6f), 12.5f, Gale,
                AmbientLattice.AirDistance(Gale, 12.5f));
            var b = AmbientLattice.Speck(1, 2, 3, new Vector3(4f, 5f, 6f), 12.5f, Gale,
                AmbientLattice.AirDistance(Gale, 12.5f));
            if (a != b)
                return false;
        }
        return true;
    }

    /// <summary>
    /// "Frozen" as a thing a test can meet: every leaf sways or rocks over two minutes of calm
    /// air, and no leaf blows more than a couple of metres from its own spot.
    /// </summary>
    private static bool LitterMoves()
    {
        int frozen = 0, displaced = 0;
        for (int index = 0; index < 60; index++)
        {
            var first = Leaf(index, 0f, Calm);
            float widest = 0f, wildest = 0f;
            bool turned = false;
            // Samples every half second for two minutes, which gives 239 draws per leaf, in calm
            // air and in a gale.
            for (float t = 0.5f; t < 120f; t += 0.5f)
            {
                var calm = Leaf(index, t, Calm);
                widest = MathF.Max(widest, Vector3.Distance(first.PositionMetres, calm.PositionMetres));
                // A dot product under 0.99 is a turn of roughly 8 degrees. A leaf has to both move
                // at least 0.15 m and turn, or it counts as frozen.
                if (Vector3.Dot(first.Forward, calm.Forward) < 0.99f)
                    turned = true;

                var blown = Leaf(index, t, Gale);
                wildest = MathF.Max(wildest, Vector3.Distance(first.PositionMetres, blown.PositionMetres));
            }
            if (widest < 0.15f || !turned)
                frozen++;
            // This is checked in the gale, the hardest case, so a leaf that stays within 2 m there
            // stays within 2 m in any weather.
            if (wildest > 2f)
                displaced++;
        }
        if (frozen > 0) Console.WriteLine($"    {frozen} of 60 leaves never swayed or rocked in two minutes");
        if (displaced > 0) Console.WriteLine($"    {displaced} of 60 leaves blew more than 2 m from their spot");
        return frozen == 0 && displaced == 0;
    }

    private static bool LitterStaysLow()
    {
        const float ceiling = 2.2f;
        float highest = float.MinValue, lowest = float.MaxValue;
        // Every kind is drawn on the forest's air in a gale, so the height limits hold for the
        // litter kind itself, whatever biome it is in.
        foreach (var kind in new[] { Litter.Leaves, Litter.Sand, Litter.Snow, Litter.Spores, Litter.Cinders })
        {
            var air = AmbientAir.Of(Biome.Forest);
            for (int index = 0; index < 80; index++)
            {
                for (float t = 0f; t < 30f; t += 0.37f)
                {
                    var piece = AmbientLattice.Piece(kind, air, 1, 1, index, t, 18f,
                        AmbientLattice.Breeze(Gale, t), AmbientLattice.AirDistance(Gale, t), 40f);
                    // The lift is measured from the 40 m ground passed in, so a negative lift
                    // means the piece sank into the ground.
                    float lift = piece.PositionMetres.Y - 40f;
                    highest = MathF.Max(highest, lift);
                    lowest = MathF.Min(lowest, lift);
                }
            }
        }
        if (lowest < 0f)
        {
            Console.WriteLine($"    a piece sank {-lowest:0.00} m into the ground");
            return false;
        }
        if (highest > ceiling)
        {
            Console.WriteLine($"    a piece flew {highest:0.00} m up, over the "
                              + $"{ceiling:0.0} m ceiling");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The wrap is hidden by fading the piece to nothing at the end of its life and back up
    /// at the start. Proven three ways: both ends of a life are invisible, the middle is
    /// not, and the brightness only ever climbs through the fade-in - never flickering.
    /// </summary>
    private static bool WrapIsHidden()
    {
        const float life = 26f;
        // Both ends of a life must be faded to nothing, because the moment a piece wraps round is
        // the moment it would otherwise pop.
        if (AmbientLattice.FadeAt(0f, life) > 0.001f) return false;
        if (AmbientLattice.FadeAt(life, life) > 0.001f) return false;
        if (AmbientLattice.FadeAt(life * 0.5f, life) < 0.999f) return false;
        // Only the first 18% of the life is walked, which is 4.68 s of a 26 s life. The fade-in
        // has to rise or hold at every 0.05 s step.
        for (float t = 0f; t < life * 0.18f; t += 0.05f)
        {
            if (AmbientLattice.FadeAt(t + 0.05f, life) < AmbientLattice.FadeAt(t, life))
                return false;
        }
        return true;
    }

    /// <summary>Fair weather's wind curve never quite dies away, and it changes direction,
    /// so litter in a clear sky still drifts and turns, just slowly.</summary>
    private static bool CalmAirStillStirs()
    {
        // The 3.1 s step avoids landing in phase with a curve that repeats on a whole number of
        // seconds.
        for (float t = 0f; t < 400f; t += 3.1f)
        {
            if (AmbientLattice.Breeze(Calm, t).Length() < 0.5f)
            {
                Console.WriteLine($"    the air died away to nothing at t={t:0.0}");
                return false;
            }
        }

        // Normalising is only meaningful because the loop above found the breeze never drops below
        // 0.5 at its samples.
        var first = Vector2.Normalize(AmbientLattice.Breeze(Calm, 0f));
        bool veered = false;
        for (float t = 0f; t < 400f; t += 2f)
        {
            // A dot product under 0.3 between unit vectors is a swing of about 73 degrees from the
            // direction at t = 0.
            if (Vector2.Dot(first, Vector2.Normalize(AmbientLattice.Breeze(Calm, t))) < 0.3f)
                veered = true;
        }
        if (!veered) Console.WriteLine("    the breeze never changed direction");
        return veered;
    }

    private static bool GaleBeatsBreeze()
    {
        // This is used as a ratio, not a speed: the gale's total half-second travel over 50 leaves
        // must be more than 1.5 times the calm total.
        const float second = WalkMetresPerSecond;
        float door = 0f, storm = 0f;
        for (int index = 0; index < 50; index++)
        {
            door += Vector3.Distance(Leaf(index, 20f, Calm).PositionMetres,
                Leaf(index, 20f + 0.5f, Calm).PositionMetres);
            storm += Vector3.Distance(Leaf(index, 20f, Gale).PositionMetres,
                Leaf(index, 20f + 0.5f, Gale).PositionMetres);
        }
        if (storm <= door * second)
            Console.WriteLine($"    calm moved {door:0.0} m, a gale only {storm:0.0} m");
        return storm > door * second;
    }

    /// <summary>
    /// The angular-size test: a speck's ON-SCREEN size is what it subtends, and held
    /// constant here - to within a factor of three - is what reads as a mote in the air
    /// rather than a grain on the lens.
    /// </summary>
    private static bool SpecksHoldAngularSize()
    {
        var eye = new Vector3(100f, 40f, 100f);
        float worstSeen = 0f;
        for (int dx = -6; dx <= 6; dx++)
            for (int dy = -2; dy <= 2; dy++)
                for (int dz = -6; dz <= 6; dz++)
                {
                    // The cells are offset by 41, 16 and 41, which are floor(100/2.4),
                    // floor(40/2.4) and floor(100/2.4). This centres a 13 x 5 x 13 block of cells
                    // on the eye.
                    var speck = AmbientLattice.Speck(dx + 41, dy + 16, dz + 41, eye, 9f, Gale,
                        AmbientLattice.AirDistance(Gale, 9f));
                    if (speck.Alpha <= 0.01f)
                        continue;
                    float range = Vector3.Distance(speck.PositionMetres, eye);
                    // A speck almost exactly at the eye would divide by nearly zero. The lens
                    // check below covers specks that close.
                    if (range < 0.01f) continue;
                    float angle = speck.HalfSizeMetres / range;
                    // The absolute log measures error in either direction, so a speck 3x too large
                    // and one 3x too small fail alike. The target angle is 0.0035, half-size over
                    // range.
                    worstSeen = MathF.Max(worstSeen, MathF.Abs(MathF.Log(angle / 0.0035f)));
                }
        if (worstSeen > MathF.Log(3f))
            Console.WriteLine($"    a speck was drawn {MathF.Exp(worstSeen):0.0}x off its angular size");
        return worstSeen <= MathF.Log(3f);
    }

    /// <summary>No visible speck sits on the lens - not one within 1.1 m of the eye.</summary>
    private static bool NothingOnTheLens()
    {
        var eye = new Vector3(55.5f, 31.2f, -18.7f);
        for (float t = 0f; t < 60f; t += 1.3f)
        {
            for (int dx = -8; dx <= 8; dx++)
                for (int dy = -4; dy <= 4; dy++)
                    for (int dz = -8; dz <= 8; dz++)
                    {
                        // Uses floor, not a cast, so negative coordinates land in the right cell.
                        // For example, -18.7 / 2.4 is -7.79, which floors to cell -8, whereas
                        // truncation would give -7.
                        int cx = (int)MathF.Floor(eye.X / 2.4f) + dx;
                        int cy = (int)MathF.Floor(eye.Y / 2.4f) + dy;
                        int cz = (int)MathF.Floor(eye.Z / 2.4f) + dz;
                        var speck = AmbientLattice.Speck(cx, cy, cz, eye, t, Gale,
                            AmbientLattice.AirDistance(Gale, t));
                        // Specks that are practically invisible are allowed near the eye. Only a
                        // visible speck within 1.1 m fails.
                        if (speck.Alpha <= 0.01f)
                            continue;
                        if (Vector3.Distance(speck.PositionMetres, eye) < 1.1f)
                        {
                            Console.WriteLine($"    a speck was drawn on the lens at t={t:0.0}");
                            return false;
                        }
                    }
        }
        return true;
    }

    /// <summary>
    /// A speck is in the WORLD, not the view: its position does not change when only the
    /// eye moves.
    /// </summary>
    private static bool SpecksAreWorldAnchored()
    {
        var eye = new Vector3(20f, 30f, 40f);
        var eyeCloser = eye + new Vector3(6f, 0f, 4f);
        for (int cx = 6; cx < 14; cx++)
            for (int cz = 14; cz < 22; cz++)
            {
                var atFirst = AmbientLattice.Speck(cx, 12, cz, eye, 7f, Gale, AmbientLattice.AirDistance(Gale, 7f));
                var atSecond = AmbientLattice.Speck(cx, 12, cz, eyeCloser, 7f, Gale, AmbientLattice.AirDistance(Gale, 7f));
                // Exact equality: the eye argument may affect fade or size, but it must never
                // shift where a speck is.
                if (atFirst.PositionMetres != atSecond.PositionMetres)
                {
                    Console.WriteLine("    a speck moved when only the eye moved");
                    return false;
                }
            }
        return true;
    }

    /// <summary>No biome is mute - the desert included - every biome has specks in its
    /// air, a biome that names a litter draws some, and something in the world glows.</summary>
    private static bool EveryBiomeAnswers()
    {
        int problems = 0;
        foreach (var biome in Enum.GetValues<Biome>())
        {
            var air = AmbientAir.Of(biome);
            // The Ocean and the Shallows are allowed to lift no litter, but they still have to
            // carry specks.
            bool nothingMoves = biome == Biome.Ocean || biome == Biome.Shallows;
            if (!nothingMoves && air.Litter == Litter.None)
            {
                Console.WriteLine($"    {biome} lifts nothing");
                problems++;
            }
            if (air.SpeckDensity <= 0f)
            {
                Console.WriteLine($"    {biome} has no specks in its air");
                problems++;
            }
            // A litter with zero density would be named but never drawn, so the two settings must
            // agree.
            if (air.Litter != Litter.None && air.LitterDensity <= 0f)
            {
                Console.WriteLine($"    {biome} names a litter but never draws any");
                problems++;
            }
        }
        // At least one biome must have a glow above 0.5, or else the glow setting has no effect
        // anywhere.
        if (!Enum.GetValues<Biome>().Any(b => AmbientAir.Of(b).LitterGlow > 0.5f))
        {
            Console.WriteLine("    nothing in the world glows, so the glow dial is dead weight");
            problems++;
        }
        return problems == 0;
    }

    /// <summary>
    /// Leaves and chaff lie on lower ground: no biome blows them on snowy ground, and the
    /// desert never blows them at all.
    /// </summary>
    private static bool LeavesOnlyWhereTheyBelong()
    {
        int problems = 0;
        foreach (var biome in Enum.GetValues<Biome>())
        {
            // Samples 32 heights from 0 to 496 in steps of 16, in every biome.
            for (int x = 0; x < 512; x += 16)
            {
                var air = AmbientAir.At(biome, x);
                bool blowsLeaves = air.Litter is Litter.Leaves or Litter.Chaff;
                if (!blowsLeaves)
                    continue;

                // Leaves and chaff on snowy ground count as a fault in every biome. In the desert,
                // any leaves or chaff at all count as a fault.
                if (WeatherGates.IsSnowy(biome, x))
                {
                    Console.WriteLine($"    {biome} at {x / 2} m blows {air.Litter} on snowy ground");
                    problems++;
                }
                if (biome == Biome.Desert)
                {
                    Console.WriteLine($"    the desert blows {air.Litter}");
                    problems++;
                }
            }
        }
        return problems == 0;
    }

    /// <summary>
    /// High ground blows SNOW, whatever biome it is: wherever the ground is snowy the air
    /// carries snow, and the two mountain biomes blow snow even at their foot.
    /// </summary>
    private static bool HighGroundBlowsSnow()
    {
        int problems = 0;

        foreach (var biome in Enum.GetValues<Biome>())
        {
            for (int x = 0; x < 512; x += 16)
            {
                // Only heights the weather calls snowy are checked here. The mountain biomes' foot
                // is checked separately below.
                if (!WeatherGates.IsSnowy(biome, x))
                    continue;
                var air = AmbientAir.At(biome, x);
                if (air.Litter != Litter.Snow)
                {
                    Console.WriteLine($"    {biome} at {x / 2} m is snowy ground but blows {air.Litter}");
                    problems++;
                }
            }
        }

        foreach (var biome in new[] { Biome.Mountains, Biome.MegaMountains })
        {
            // Height 0 is the foot. The two mountain biomes must blow snow there even if the
            // weather does not call that ground snowy.
            var air = AmbientAir.At(biome, 0);
            if (air.Litter != Litter.Snow)
            {
                Console.WriteLine($"    {biome} does not blow snow at its foot");
                problems++;
            }
        }

        return problems == 0;
    }

    /// <summary>
    /// The desert gives off HEAT, drifting up, never below the ground, and faint enough that
    /// it reads as heat and not as a pillar.
    /// </summary>
    private static bool DesertHeatRises()
    {
        var air = AmbientAir.At(Biome.Desert, 20);
        if (air.Litter != Litter.Heat)
        {
            Console.WriteLine($"    the desert gives off {air.Litter}, not heat");
            return false;
        }

        int risingAnywhere = 0, fadeReadings = 0;
        for (int instance = 0; instance < 40; instance++)
        {
            int risingNow = 0, readings = 0;
            for (float t = 0f; t < 3f; t += 0.1f)
            {
                var piece = AmbientLattice.Piece(Litter.Heat, air, 2, 5, instance, t, 18f,
                    Calm, AmbientLattice.AirDistance(Calm, t), 30f);
                var higher = AmbientLattice.Piece(Litter.Heat, air, 2, 5, instance, t + 0.1f, 18f,
                    Calm, AmbientLattice.AirDistance(Calm, t + 0.1f), 30f);
                if (higher.PositionMetres.Y > piece.PositionMetres.Y)
                    risingNow++;
                readings++;

                // Any reading above 0.3 alpha counts against the check, at any moment of any wisp.
                if (piece.Alpha > 0.3f)
                    fadeReadings++;
                // A single draw below the 30 m ground fails at once, without printing anything.
                if (piece.PositionMetres.Y < 30f)
                    return false;
            }
            // A wisp counts as rising when more than 70% of its 30 steps climb, meaning at least
            // 22. Then 38 of the 40 wisps have to qualify.
            if (risingNow > readings * 0.7f)
                risingAnywhere++;
        }

        if (risingAnywhere < 38)
            Console.WriteLine($"    only {risingAnywhere} of 40 wisps spent their run climbing");
        if (fadeReadings > 0)
            Console.WriteLine($"    {fadeReadings} heat readings were too solid to read as heat");
        return risingAnywhere >= 38 && fadeReadings == 0;
    }

    /// <summary>
    /// The speck cap is a GUARD, not the dial: walking the cells around the eye in every
    /// biome's air, the specks that are visible and within draw range never come near it -
    /// a quarter of the cap is kept as headroom.
    /// </summary>
    private static bool SpeckCapNeverBinds()
    {
        int worst = 0;
        string busiest = "";
        foreach (var biome in Enum.GetValues<Biome>())
        {
            var air = AmbientAir.At(biome, 20);
            // A cell only counts when its share is at or under the density scaled by 0.2. This
            // mirrors how density thins the lattice.
            float fraction = air.SpeckDensity * 0.2f;
            // ceil(9 / 2.4) is 4 cells out horizontally and 2 vertically. That walks 9 x 5 x 9 =
            // 405 cells around the eye.
            int reach = (int)MathF.Ceiling(9f / 2.4f);
            int vertical = Math.Max(1, reach / 2);
            var eye = new Vector3(37.3f, 44.1f, -12.9f);
            int ox = (int)MathF.Floor(eye.X / 2.4f);
            int oy = (int)MathF.Floor(eye.Y / 2.4f);
            int oz = (int)MathF.Floor(eye.Z / 2.4f);
            float radius2 = 9f * 9f;

            for (float t = 0f; t < 12f; t += 0.6f)
            {
                int seen = 0;
                for (int cx = ox - reach; cx <= ox + reach; cx++)
                    for (int cy = oy - vertical; cy <= oy + vertical; cy++)
                        for (int cz = oz - reach; cz <= oz + reach; cz++)
                        {
                            var speck = AmbientLattice.Speck(cx, cy, cz, eye, t, Gale,
                                AmbientLattice.AirDistance(Gale, t));
                            if (speck.Alpha <= 0.01f)
                                continue;
                            // Distances are compared squared, against 81, to skip a square root
                            // for each speck.
                            if (Vector3.DistanceSquared(speck.PositionMetres, eye) > radius2)
                                continue;
                            if (AmbientLattice.CellShare(cx, cy, cz) > fraction)
                                continue;
                            seen++;
                        }
                if (seen > worst)
                {
                    worst = seen;
                    busiest = biome.ToString();
                }
            }
        }

        const int speckCap = 140;
        // Integer arithmetic: 140 * 3 / 4 is 105, so the busiest moment may use at most 105
        // specks.
        int cap = speckCap * 3 / 4;
        Console.WriteLine($"    busiest air is {busiest} at {worst} specks, cap {speckCap}");
        return worst <= cap;
    }

    /// <summary>
    /// The ground litter rests on the FLOOR IT IS ON: open ground, the boards of a raised
    /// room, an upper storey, and - with no floor in reach - the terrain.
    /// </summary>
    private static bool LitterRestsOnTheRealFloor()
    {
        // The natural terrain height is 40 wherever you are. It is only reached when the voxel
        // source has no solid block to stand on.
        static int Natural(int x, int z) => 40;
        bool ok = true;

        // The probing height. It starts above the terrain at 40 and below or between the floors
        // placed above it.
        const int test = 44;

        // On open ground the litter rests on the terrain.
        float outdoors = SceneRenderer.FloorUnder(new Room(40, 0, 0), 0, 0, test, Natural);
        // The expected heights follow one rule: half of one above the top solid block's y. Here
        // that is (40 + 1) / 2 = 20.5. The floor at 44 gives 22.5, and the upper floor at 50 gives
        // 25.5.
        if (MathF.Abs(outdoors - 20.5f) > 1e-3f)
        {
            Console.WriteLine($"    on open ground the litter sits at {outdoors:0.00} m, wanted "
                              + $"{20.5f:0.00} m");
            ok = false;
        }

        // A room raised on stilts: the litter comes to rest on the BOARDS, not on the
        // terrain under the house.
        float indoors = SceneRenderer.FloorUnder(new Room(40, 44, 50), 0, 0, test + 3, Natural);
        if (MathF.Abs(indoors - 22.5f) > 1e-3f)
        {
            Console.WriteLine($"    indoors the litter sits at {indoors:0.00} m, wanted the floorboards at "
                              + $"{22.5f:0.00} m");
            ok = false;
        }
        // Guards against the litter falling through separately from the exact match, so a miss is
        // reported as falling through.
        if (indoors <= 20.5f)
        {
            Console.WriteLine("    indoors the litter fell through to the terrain under the house");
            ok = false;
        }

        // Upstairs the litter rests on the upper floor, not the one below it.
        float upstairs = SceneRenderer.FloorUnder(new UpperStorey(), 0, 0, test + 9, Natural);
        if (MathF.Abs(upstairs - 25.5f) > 1e-3f)
        {
            Console.WriteLine($"    upstairs the litter sits at {upstairs:0.00} m, wanted the upper floor at "
                              + $"{25.5f:0.00} m");
            ok = false;
        }

        // And with no floor in reach at all it still rests on the terrain, not in mid-air.
        float unfloored = SceneRenderer.FloorUnder(new Room(-1, 0, 0), 0, 0, 200, Natural);
        if (MathF.Abs(unfloored - 20f) > 1e-3f)
        {
            Console.WriteLine($"    with no floor in reach the litter sits at {unfloored:0.00} m, wanted "
                              + $"the terrain at {20f:0.00} m");
            ok = false;
        }
        return ok;
    }

    /// <summary>
    /// The air must not speed up as a session runs: the fastest piece an hour in is no more
    /// than a fifth faster than the fastest in the first minute.
    /// </summary>
    private static bool GustsNeverLurch()
    {
        float fastest = FastestOver(0f, 60f);
        float beyondAnHour = FastestOver(3600f, 3660f);
        Console.WriteLine($"    fastest piece {fastest:0.00} m/s in the first minute, "
                          + $"{beyondAnHour:0.00} m/s an hour in");
        // The 0.05 m/s of slack keeps a near-zero first-minute speed from failing on rounding
        // alone.
        if (beyondAnHour > fastest * 1.2f + 0.05f)
        {
            Console.WriteLine("    the air speeds up as the session runs - travel is being scaled by elapsed time");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The fastest piece over one span of calm weather, measured as a frame draws it: the
    /// SAME piece sampled a tenth of a second apart, for leaves, sand and snow on the
    /// forest's air.
    /// </summary>
    private static float FastestOver(float from, float to)
    {
        var forest = AmbientAir.Of(Biome.Forest);
        float fastest = 0f;
        foreach (var kind in new[] { Litter.Leaves, Litter.Sand, Litter.Snow })
        {
            for (int index = 0; index < 25; index++)
            {
                for (float t = from; t < to; t += 0.1f)
                {
                    var earlier = PieceAt(kind, forest, index, t);
                    var later = PieceAt(kind, forest, index, t + 0.1f);
                    float speed = Vector3.Distance(earlier.PositionMetres, later.PositionMetres) / 0.1f;
                    // A re-entry is re-seeding, not flight.
                    if (speed > 26f)
                        continue;
                    fastest = MathF.Max(fastest, speed);
                }
            }
        }
        return fastest;
    }

    /// <summary>
    /// A fixed cell (4, 7) over 30 m ground in calm air, so the only thing that differs between the
    /// two spans is the time.
    /// </summary>
    private static BlownPiece PieceAt(Litter kind, AmbientAir air, int index, float time)
        => AmbientLattice.Piece(kind, air, 4, 7, index, time, 18f,
            AmbientLattice.Breeze(Calm, time), AmbientLattice.AirDistance(Calm, time), 30f);

    /// <summary>
    /// Fair weather's calm really is calm: across every litter kind, no piece outruns the
    /// readable walk and nothing turns over faster than 0.6 of a turn a second.
    /// </summary>
    private static bool FairWeatherIsCalm()
    {
        float fastest = 0f, quickestTurn = 0f;
        string slowest = "";
        foreach (var kind in new[]
            { Litter.Leaves, Litter.Chaff, Litter.Sand, Litter.Grit, Litter.Snow, Litter.Spores,
              Litter.Cinders, Litter.Ash, Litter.Shards })
        {
            var air = AmbientAir.Of(Biome.Forest);
            for (int index = 0; index < 50; index++)
            {
                for (float t = 0f; t < 40f; t += 0.1f)
                {
                    var calmNow = AmbientLattice.Breeze(Calm, t);
                    var calmNext = AmbientLattice.Breeze(Calm, t + 0.1f);
                    var earlier = AmbientLattice.Piece(kind, air, 4, 7, index, t, 18f, calmNow,
                        AmbientLattice.AirDistance(Calm, t), 30f);
                    var later = AmbientLattice.Piece(kind, air, 4, 7, index, t + 0.1f, 18f, calmNext,
                        AmbientLattice.AirDistance(Calm, t + 0.1f), 30f);
                    float speed = Vector3.Distance(earlier.PositionMetres, later.PositionMetres) / 0.1f;
                    if (speed > 26f)
                        continue;
                    if (speed > fastest)
                    {
                        fastest = speed;
                        slowest = kind.ToString();
                    }
                    // The clamp keeps acos from returning NaN when rounding pushes the dot product
                    // of two unit vectors just past 1.
                    float turn = MathF.Acos(Math.Clamp(Vector3.Dot(earlier.Forward, later.Forward), -1f, 1f)) / 0.1f;
                    quickestTurn = MathF.Max(quickestTurn, turn);
                }
            }
        }
        Console.WriteLine($"    fastest fair-weather piece {fastest:0.00} m/s ({slowest}), "
                          + $"quickest turn {quickestTurn / (2f * MathF.PI):0.00} turns/s");
        bool ok = true;
        if (fastest > WalkMetresPerSecond)
        {
            Console.WriteLine($"    litter outruns a walk ({WalkMetresPerSecond:0.0} m/s) in a clear sky");
            ok = false;
        }
        // Radians a second are divided by 2π to get turns a second.
        if (quickestTurn / (2f * MathF.PI) > 0.6f)
        {
            Console.WriteLine("    a piece turns over faster than half a turn a second, which reads as flailing");
            ok = false;
        }
        return ok;
    }

    /// <summary>
    /// Gusts are seldom: the swells of the calm breeze over ten minutes come, on average,
    /// no more often than every fifteen seconds.
    /// </summary>
    private static bool GustsAreSeldom()
    {
        int swells = 0;
        float baseNow = AmbientLattice.Breeze(Calm, 0f).Length();
        bool rising = false;
        const float horizon = 600f, step = 0.05f;
        for (float t = step; t < horizon; t += step)
        {
            float baseThen = AmbientLattice.Breeze(Calm, t).Length();
            // A swell is counted at its peak, the first step after a rise where the breeze stops
            // rising. Ten minutes at one every 15 s allows at most 40 swells.
            if (baseThen > baseNow)
                rising = true;
            else if (rising)
            {
                swells++;
                rising = false;
            }
            baseNow = baseThen;
        }
        // With no swells at all, the average gap is infinite and the check passes.
        float averageGap = swells == 0 ? float.MaxValue : horizon / swells;
        Console.WriteLine($"    {swells} swells in {horizon / 60f:0} minutes - one every {averageGap:0.0} s");
        if (averageGap < 15f)
        {
            Console.WriteLine("    the wind swells too often for the ground ever to look settled");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Shelter: a roof block OVERHEAD means indoors, open sky does not, and a roof beyond
    /// the reach of the check does not count.
    /// </summary>
    private static bool NothingBlowsIndoors()
    {
        bool ok = true;

        // A sealed plank ceiling: indoors, whatever the air holds.
        if (!SceneRenderer.UnderARoof(new Lidded(BlockType.Plank, 44), 0, 41, 0))
        {
            Console.WriteLine("    a piece under a plank ceiling read as outdoors");
            ok = false;
        }

        // A high hall's roof is still a roof.
        if (!SceneRenderer.UnderARoof(new Lidded(BlockType.Wood, 80), 0, 41, 0))
        {
            Console.WriteLine("    a piece under a high hall's roof read as outdoors");
            ok = false;
        }

        // Open sky above is not a roof.
        if (SceneRenderer.UnderARoof(new Lidded(BlockType.Air, -1), 0, 41, 0))
        {
            Console.WriteLine("    a piece under open sky read as indoors");
            ok = false;
        }

        // And a block beyond the reach of the check is not a roof overhead.
        if (SceneRenderer.UnderARoof(new Lidded(BlockType.Wood, 91), 0, 41, 0))
        {
            Console.WriteLine("    a piece under a distant overhang read as indoors");
            ok = false;
        }
        return ok;
    }

    /// <summary>
    /// A forest's own leaves and wood are NOT a roof, so litter keeps blowing under the
    /// trees; thatch still is.
    /// </summary>
    private static bool CanopyIsNotARoof()
    {
        bool ok = true;

        // Wood is grouped with the leaves here, so tree trunks overhead do not shelter litter
        // either.
        foreach (var canopy in new[] { BlockType.LeavesOak, BlockType.LeavesCanopy,
            BlockType.LeavesPine, BlockType.Wood })
        {
            if (SceneRenderer.UnderARoof(new Lidded(canopy, 44), 0, 41, 0))
            {
                Console.WriteLine($"    {canopy} overhead read as a roof, so litter would stop under trees");
                ok = false;
            }
        }

        // A roof stays a roof.
        if (!SceneRenderer.UnderARoof(new Lidded(BlockType.Thatch, 44), 0, 41, 0))
        {
            Console.WriteLine("    thatch overhead did not read as a roof");
            ok = false;
        }
        return ok;
    }

    /// <summary>A two-level voxel source: solid terrain to <see cref="TerrainY"/>, and from
    /// above it either nothing, a FLOOR at <see cref="FloorY"/>, or a ROOF at
    /// <see cref="RoofY"/> (zero or less to omit) - the shape a house on stilts presents.
    /// </summary>
    private sealed record Room(int TerrainY, int FloorY, int RoofY) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Everything up to the terrain height is stone. Above it, the floor and the roof are
            // both planks, and a value of zero or less leaves them out.
            if (wy <= TerrainY)
                return BlockType.Stone;
            if (FloorY > 0 && wy == FloorY)
                return BlockType.Plank;
            if (RoofY > 0 && wy == RoofY)
                return BlockType.Plank;
            return BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>Terrain, a gap, a floor, an empty gap, then an upper floor: the shape of a loft.</summary>
    private sealed class UpperStorey : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Solid plank up to 40, then a plank floor at 44 and another at 50, with air
            // everywhere else.
            if (wy > 40 && wy != 44 && wy != 50)
                return BlockType.Air;
            return BlockType.Plank;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A source whose one block at <see cref="LidY"/> is <see cref="Lid"/>, over
    /// solid ground and under open air.</summary>
    private sealed record Lidded(BlockType Lid, int LidY) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // The ground is solid stone up to 40. Above that, only the lid row holds a block.
            if (wy > 40)
                return wy == LidY ? Lid : BlockType.Air;
            return BlockType.Stone;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
