using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The Serpent asked of its own logic, on a level floor with no room and no
/// game: its three designs load and cut themselves to pieces whole; a snake's
/// body lies along its head's own path at rest; while it walks its body
/// slithers by one wave per cycle of its walk and lies true when it stops;
/// its head turns no faster than its blueprint says and goes straight; a
/// blow on the body is a hit on the boss; and the segments shove a player
/// out of their way and never do him any harm.
/// </summary>
public static partial class SerpentSelfTest
{
    private const float Dt = 1 / 60f;

    private static BossRoom? _bossRoom;
    private static bool _bossRoomLoaded;

    private const string NoBossRoom = "    (the Molten Grid is not installed in this tree - content/dungeons "
        + "has no dungeon_molten_grid.json - so its boss room is not walked here)";

    private const float CrawlPaceMetres = 3.5f;
    private const float CrawlFarMetres = 6f;
    private const float CrawlAllowedSeconds = 2f;
    private const float CrawlLongestSeconds = 3.5f;
    private const float CrawlAllowedShare = 0.01f;

    // ------------------------------------------------------------------

    public static int Run()
    {
        int fail = 0;

        // The creature clips the game loads, from content/animations.
        AnimationLibrary.Load(System.IO.Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);

        fail += Check("the three designs load and pass the Mob forge's rules (a foot, one piece, on the canvas), red is the head's alone, and the head's plan finds its segment and its tail",
            ThreeDesigns);
        fail += Check("the plan survives every copy a blueprint goes through (the bench's save, its stat copy, a dungeon card's sizing, the kind) and a sized card sizes the body with the head",
            PlanSurvivesCopies);
        fail += Check("THE SEGMENTS FOLLOW THE TRAIL: a snake walked down a road and round a bend lies, at rest, with every segment on the very path its head took, at its own arc length behind it",
            SegmentsFollowTheTrail);
        fail += Check("THE SLITHER moves with the walk phase (one S of travel is one turn of phase, round again to the same body) and dies at rest, the body lying along the trail",
            TheWave);
        fail += Check("the head turns at a capped rate, and a snake goes where its head points - never sideways",
            TheTurnIsCapped);
        fail += Check("THE RISE: the head and the front of the body lift (the head most, none past the rise's length) and lay flat again, and the state tells which - a snake up and about carries its head RAISED, travelling too, and only one lying idle has it down",
            TheRise);
        fail += Check("A BLOW ON THE LAST SEGMENT HURTS THE BOSS: a swung blade, an arrow and a spell's burst each land on a body whose head and box are nowhere near, and miss when the body is out of reach",
            TheLastSegmentHurts);
        fail += Check("the segments shove a player out and never hurt them; a body standing over one is not moved, and the head is a creature's box that shoves nobody",
            TheSegmentsShove);
        fail += Check("THE CLIENT'S BODY STAYS NEAR THE SERVER'S: rebuilt from nothing but the poses (sent ten a second, blended, quantised), every segment of a snake walked through a bend and a stop is within a metre of where the server has it",
            TheClientsBodyIsTheServers);
        fail += Check("A CLIENT IS TOLD OF A CREATURE'S VENOM GLOB: the cast raises the loosed event with the glob a client can draw, and its picture flies, lands and hurts no one",
            AClientIsToldOfTheVenom);
        fail += RunMoveChecks();

        // The serpent checks the physics self-test carries.
        fail += PhysicsSelfTest.RunSerpentLessonChecks();

        Console.WriteLine(fail == 0 ? "All Core Serpent checks passed." : $"{fail} Core Serpent check(s) FAILED.");
        return fail;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        // A check that throws counts as one failure and prints the exception, so the remaining
        // checks still run.
        try { ok = check(); }
        catch (Exception e) { Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}"); return 1; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Always returns false, so a check can report its reason and fail in one statement.
    /// </summary>
    private static bool Say(string why) { Console.WriteLine("    " + why); return false; }

    /// <summary>The plan is the original's sized by the ratio: the same designs and numbers, its scale
    /// the original's times the ratio.</summary>
    private static bool PlanIs(SerpentPlan? plan, SerpentPlan original, float ratio) =>
        plan is not null
        && plan.SegmentDesign == original.SegmentDesign && plan.TailDesign == original.TailDesign
        && plan.SegmentCount == original.SegmentCount
        && plan.SegmentSpacingMetres == original.SegmentSpacingMetres && plan.SegmentTaper == original.SegmentTaper
        && plan.SegmentLeadMetres == original.SegmentLeadMetres
        && plan.WaveAmplitudeMetres == original.WaveAmplitudeMetres && plan.WaveLengthMetres == original.WaveLengthMetres
        && plan.RiseMetres == original.RiseMetres && plan.RiseLengthMetres == original.RiseLengthMetres
        && plan.TurnRate == original.TurnRate
        && MathF.Abs(plan.Scale - original.Scale * ratio) < 0.001f;

    // ------------------------------------------------------------------
    // The library the way the game loads it, and a Serpent 105% the height
    // the Molten Grid's warden asks for (the card's x1.05).

    internal static MobDatabase Library()
    {
        var library = new MobDatabase(Paths.Mobs);
        library.Load();
        return library;
    }

    internal static MobKind BossKind(float size = 1.05f, MobDatabase? library = null)
    {
        MobBlueprint design = (library ?? Library()).Find("grid_serpent")
            ?? throw new InvalidOperationException("no grid_serpent design");
        // The card's stats apply on top of the library design; only the size changes the body
        // plan's scale.
        MobBlueprint card = new MobStatOverride { SizeMultiplier = size, HealthPoints = 1600f, DamagePoints = 34f, ChaseSpeedMetres = 7f, AttackInterval = 1.4f }.Apply(design);
        return MobKind.FromBlueprint(card);
    }

    /// <summary>Half a metre a voxel.</summary>
    private static float Metres(float voxels) => voxels * 0.5f;

    private static float Flat(Vector3 a, Vector3 b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    // ------------------------------------------------------------------
    // The three designs: every one is a single piece of plain cells, drawn
    // entirely inside its own canvas.

    private static bool ThreeDesigns()
    {
        var library = Library();
        var head = library.Find("grid_serpent");
        if (head?.Serpent is not { } plan)
            return Say("    the head design grid_serpent is not in the library, or carries no body plan");
        if (library.Find(plan.SegmentDesign) is not { } body)
            return Say("    the plan's segment design '" + plan.SegmentDesign + "' is not in the library");
        if (library.Find(plan.TailDesign) is not { } tail)
            return Say("    the plan's tail design '" + plan.TailDesign + "' is not in the library");

        foreach (var design in new[] { head, body, tail })
        {
            string problem;
            if (!MobDesign.FromBlueprint(design).Valid(out problem))
                return Say("    " + design.Id + " is not a valid design: " + problem);
            var pieces = MobParts.Split(design);
            if (pieces.Count != 1)
                return Say($"    {design.Id} comes apart into {pieces.Count} pieces (it has no joints: it is one)");
            foreach (var cell in design.Cells)
                if (!MobDesign.InBounds(cell.X, cell.Y, cell.S))
                    return Say($"    {design.Id} has a cell off the canvas at {cell.X},{cell.Y},{cell.S}");
            if (design.Id != "grid_serpent" && design.Cells.Any(c => c.Material == MobMaterial.GridLineHot))
                return Say($"    {design.Id} carries the hot neon, which is the head's alone (eyes, fang tips, the mouth)");
            if (!design.Cells.Any(c => c.Material == MobMaterial.GridPanel) || !design.Cells.Any(c => c.Material == MobMaterial.GridLine))
                return Say($"    {design.Id} is not navy panel with cyan neon lines");
            // Nothing but the grid's own materials.
            if (design.Cells.Any(c => c.Material is not (MobMaterial.GridPanel or MobMaterial.GridPanelDark or MobMaterial.GridLine or MobMaterial.GridLineHot)))
                return Say($"    {design.Id} is painted in something that is not the grid's");
        }

        // The hot neon sits at the front of the head only.
        if (head.Cells.Where(c => c.Material == MobMaterial.GridLineHot).Any(c => c.S < 12))
            return Say("    hot neon on the back of the head or the hood");

        Console.WriteLine($"    head {head.Cells.Count} cells {head.HeightMetres:0.0} m, segment {body.Cells.Count} cells, tail {tail.Cells.Count} cells; {plan.SegmentCount} segments {plan.SegmentSpacingMetres} m apart, tapering to {plan.SegmentTaper:0.00}");
        return true;
    }

    // ------------------------------------------------------------------
    // The plan survives every copy a blueprint goes through.

    private static bool PlanSurvivesCopies()
    {
        var library = Library();
        var head = library.Find("grid_serpent")!;
        var copy = MobDesign.FromBlueprint(head).ToBlueprint(head.Id, head);
        if (!PlanIs(copy.Serpent, head.Serpent!, 1f))
            return Say("    MobDesign.ToBlueprint dropped or changed the plan");
        // The copy must own its plan: a shared one would let an edit to the copy change the design
        // it was made from.
        if (ReferenceEquals(copy.Serpent, head.Serpent))
            return Say("    ToBlueprint shares the plan with the design it copies");

        if (!PlanIs(MobForgeScreen.CopyStats(head).Serpent, head.Serpent!, 1f))
            return Say("    MobForgeScreen.CopyStats dropped the plan");

        // A dungeon card sizes the boss with x1.05: the plan's segments grow
        // with its head, the library's own plan is not written into.
        MobBlueprint sized = new MobStatOverride { SizeMultiplier = 1.05f }.Apply(head);
        // The plan's scale must follow the head's height ratio; 1.05 here, not necessarily exactly
        // the multiplier if height rounds.
        float ratio = sized.HeightMetres / head.HeightMetres;
        if (!PlanIs(sized.Serpent, head.Serpent!, ratio))
            return Say($"    MobStatOverride.Apply did not size the plan with the head: scale {sized.Serpent?.Scale} for a ratio {ratio}");
        // Apply must return a sized plan without touching the library's, which stays at scale 1.
        if (MathF.Abs(head.Serpent!.Scale - 1f) > 1e-6f)
            return Say("    sizing a card wrote into the library's own plan");

        // The kind is the body: MobKind.FromBlueprint gives it the sized plan,
        // and it is what the server and every client build their bodies from.
        var kind = MobKind.FromBlueprint(sized);
        if (!PlanIs(kind.Serpent, head.Serpent!, ratio))
            return Say("    the kind built from a sized card has not the sized plan");
        var unsized = MobKind.FromBlueprint(new MobStatOverride().Apply(head));
        if (unsized.Serpent is not { } whole || MathF.Abs(whole.Scale - 1f) > 0.0001f)
            return Say("    an unsized card's kind has a sized plan");

        // A client builds the boss out of the server's own numbers, and the
        // plan rides on them: its body is built the way the server's is.
        var remote = RemoteMobs.KindOf(library, new MobAppeared { Design = "grid_serpent", Name = "The Core Serpent", HeightMetres = kind.HeightMetres, WidthMetres = kind.WidthMetres });
        // A client derives the scale from the sent height alone, so it must land within 0.001 of
        // the server's ratio.
        if (remote?.Serpent is not { } shipped || MathF.Abs(shipped.Scale - ratio) > 0.001f)
            return Say($"    a client builds the boss's plan at scale {remote?.Serpent?.Scale}, not the server's {ratio}");

        // And it comes back whole from the JSON a blueprint is saved as.
        string json = JsonSerializer.Serialize(head, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
        var back = JsonSerializer.Deserialize<MobBlueprint>(json, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
        if (!PlanIs(back?.Serpent, head.Serpent!, 1f))
            return Say($"    the plan did not come back from its JSON");

        Console.WriteLine($"    the card's x1.05 stands the head {Metres(WorldScale.ToVoxels(sized.HeightMetres)):0.0} voxel-metres tall and the plan at x{ratio:0.000}");
        return true;
    }

    // ------------------------------------------------------------------
    // Following a trail: the head is walked down a road and round a bend,
    // and the snake must lie along the path that walk took.

    /// <summary>Walk the head through <paramref name="waypoints"/>, then let it rest <paramref name="restSeconds"/>; gives back the trail its feet left.</summary>
    private static (List<Vector3> trail, Mob snake) Walk(Stage stage, Vector3[] waypoints, float restSeconds)
    {
        var snake = stage.Snake(waypoints[0], 0f);
        var trail = new List<Vector3> { snake.VisualFeet };
        // Walking under full chase speed keeps the snake inside its turn cap around the bend, so
        // the trail is the path it really took.
        float pace = snake.Kind.ChaseSpeed * 0.8f;
        for (int next = 1, steps = 0; steps < 5400 && next < waypoints.Length; steps++)
        {
            // Within three voxels a waypoint counts as reached and the next is taken without a
            // step, so a reached waypoint never records a trail point. The 5400-step bound is
            // ninety seconds at 1/60 s, stopping a snake that never arrives.
            if (Flat(snake.Feet, waypoints[next]) < 3f) { next++; continue; }
            snake.Stalk(stage.World, waypoints[next], pace, Dt);
            stage.Entities.Update(Dt, stage.Player);
            trail.Add(snake.VisualFeet);
        }
        snake.Halt();
        // The rest keeps recording feet, so BackAlong measures from where the head finally
        // settled.
        for (float t = 0f; t < restSeconds; t += Dt) { stage.Entities.Update(Dt, stage.Player); trail.Add(snake.VisualFeet); }
        return (trail, snake);
    }

    /// <summary>The point on <paramref name="path"/> that lies <paramref name="arc"/> back along it.</summary>
    private static Vector3 BackAlong(List<Vector3> path, float arc)
    {
        float walked = 0f;
        for (int i = path.Count - 1; i > 0; i--)
        {
            float step = Vector3.Distance(path[i], path[i - 1]);
            // Walks the path backwards from its newest point, summing step lengths until the
            // wanted arc falls inside one step, then interpolates within it. A zero-length step
            // takes its near end so the division cannot blow up; an arc longer than the whole path
            // gives the first point.
            if (walked + step >= arc)
                return Vector3.Lerp(path[i], path[i - 1], step > 1e-6f ? (arc - walked) / step : 0f);
            walked += step;
        }
        return path[0];
    }

    private static bool SegmentsFollowTheTrail()
    {
        using var stage = new Stage();
        var waypoints = new[] { stage.Stand(0f, 0f), stage.Stand(90f, 0f), stage.Stand(130f, 10f), stage.Stand(150f, 40f), stage.Stand(150f, 55f) };
        var (wayTrail, snake) = Walk(stage, waypoints, 5f);
        var body = snake.Body;
        var plan = body.Plan;
        if (body.Pieces.Count != plan.SegmentCount + 1)
            return Say($"    the body has {body.Pieces.Count} pieces, the plan says {plan.SegmentCount} segments and a tail");

        // How far the head walked along its own trail.
        float headWaterMetres = 0f;
        for (int i = 1; i < wayTrail.Count; i++) headWaterMetres += Vector3.Distance(wayTrail[i], wayTrail[i - 1]);
        // The trail is in voxels, so Metres halves it: the 60 m floor means at least 120 voxels of
        // walked trail, enough that every segment's arc point lies on walked path rather than
        // before the trail's first point, where BackAlong clamps.
        if (Metres(headWaterMetres) < 60f)
            return Say($"    the head only walked {Metres(headWaterMetres):0.0} m: not enough to leave the coil it was laid in");

        // Every segment lies on the path the head took, at its own arc length
        // behind it.
        float scale = plan.Scale;
        // Segments sit at cumulative arc lengths: the lead first, then each spacing shrunk by that
        // segment's taper. With a 1 m lead, 0.8 m spacing and tapers of 1 and 0.9, segments 0, 1
        // and 2 sit 1, 1.8 and 2.52 m back, doubled for voxels.
        float at = WorldScale.ToVoxels(plan.SegmentLeadMetres * scale);
        float worst = 0f;
        int worstIndex = -1;
        for (int index = 0; index < plan.SegmentCount; index++)
        {
            float miss = Flat(BackAlong(wayTrail, at), body.Pieces[index].Feet);
            if (miss > worst) { worst = miss; worstIndex = index; }
            at += WorldScale.ToVoxels(plan.SegmentSpacingMetres * scale) * plan.TaperAt(index);
        }
        Console.WriteLine($"    walked {Metres(headWaterMetres):0} m down a road and round a bend; the worst of {plan.SegmentCount} segments lies {Metres(worst):0.00} m off the head's own path (segment {worstIndex})");
        if (worst > WorldScale.ToVoxels(0.5f))
            return Say($"    segment {worstIndex} is {Metres(worst):0.00} m off the path the head took");

        // And the whole body follows the bend: the segments lie across the
        // head's line once it has stopped.
        Vector3 bendedAt = wayTrail[^1];
        Vector3 headingNow = new(MathF.Cos(snake.Facing), 0f, MathF.Sin(snake.Facing));
        float acrossStraight = 0f;
        foreach (var piece in body.Pieces)
        {
            var toIt = piece.Feet - bendedAt;
            // The 2D cross product of the offset with the unit heading gives each piece's distance
            // off the head's final line; a body still straight behind the head keeps this near
            // zero.
            float across = MathF.Abs(toIt.X * -headingNow.Z + toIt.Z * headingNow.X);
            acrossStraight = MathF.Max(acrossStraight, across);
        }
        // Five metres across proves the bend survived in the body; the road turns through about 55
        // voxels sideways, well beyond this.
        if (Metres(acrossStraight) < 5f)
            return Say($"    the body lies within {Metres(acrossStraight):0.0} m of a straight line behind the head - the road did not bend it");
        // After the rest the body must have settled: rise and slither both below the same 1% share
        // used for "at rest" elsewhere.
        if (body.Rise > CrawlAllowedShare || body.Slither > CrawlAllowedShare)
            return Say($"    after five seconds of rest the body still rises {body.Rise:0.00} and slithers {body.Slither:0.00}");
        return true;
    }

    // ------------------------------------------------------------------
    // The body's wave follows the walk phase: a whole wave of phase brings
    // the body round to where it was, a quarter of one carries it across,
    // and a snake at rest lies still.

    private static bool TheWave()
    {
        // The sideways swing of the body's segments, head's end first.
        static float[] Sideways(SerpentBody body)
            => body.Pieces.Where(p => !p.Tail).Select(p => p.Feet.Z).ToArray();

        static float Most(float[] a) => a.Max(MathF.Abs);

        var boss = BossKind();
        var plan = boss.Serpent!;
        float size = plan.Scale;
        float amplitude = WorldScale.ToVoxels(plan.WaveAmplitudeMetres * size);

        // The kind's own stride.
        float stride = boss.StrideMetres;

        float phase = 0f;
        SerpentBody Laid()
        {
            var body = new SerpentBody(plan, stride);
            body.Reset(Vector3.Zero, 0f, size);
            return body;
        }
        void Walk(SerpentBody body, int steps, float intensity, float turnPerStep)
        {
            for (int i = 0; i < steps; i++) { body.Advance(Vector3.Zero, 0f, size, phase, intensity, false, 0.05f); phase += turnPerStep; }
        }

        // With no walk in it, it lies perfectly still however the phase turns.
        var still = Laid();
        // Intensity zero with the phase still turning: the shape must depend on intensity, not
        // phase alone.
        Walk(still, 200, intensity: 0f, turnPerStep: 0.07f);
        if (Most(Sideways(still)) > CrawlAllowedShare)
            return Say($"    a snake with no walk in it still slithers {Metres(Most(Sideways(still))):0.00} m");

        // Walking, it swings by about the plan's amplitude, least at the
        // head's end and more in the middle.
        var body = Laid();
        phase = 0f;
        Walk(body, 160, intensity: 1f, turnPerStep: 0.05f);
        float[] out1 = Sideways(body);
        // The swing must reach half the plan's amplitude and never pass it by more than 2%.
        if (Most(out1) < amplitude * 0.5f)
            return Say($"    a walking snake slithers only {Metres(Most(out1)):0.00} m of the plan's {Metres(amplitude):0.00}");
        if (Most(out1) > amplitude * 1.02f)
            return Say($"    a walking snake slithers {Metres(Most(out1)):0.00} m, past the plan's {Metres(amplitude):0.00}");
        // The middle third of the segments should swing wider than the head end, which the wave
        // holds nearly still at under 45% of the amplitude.
        float middle = out1.Skip(plan.SegmentCount / 3).Take(plan.SegmentCount / 3).Select(MathF.Abs).Max();
        if (MathF.Abs(out1[0]) > amplitude * 0.45f || middle < MathF.Abs(out1[0]))
            return Say($"    the swing is {Metres(MathF.Abs(out1[0])):0.00} m at the head's end and {Metres(middle):0.00} m in the middle");

        // Phase counts turns, not time: a whole wave of phase brings the body
        // back, a quarter of one carries it across.
        float oncePerMetre = MathF.Tau * plan.WaveLengthMetres * size / (0.9f * stride);
        float[] back = Sideways(body);
        Walk(body, 300, intensity: 1f, turnPerStep: oncePerMetre / 300f);
        float[] round = Sideways(body);
        // Largest per-segment difference between the body before and after one whole wave; near
        // zero means the shape is a function of phase alone, not of elapsed steps.
        float stale = back.Zip(round, (x, y) => MathF.Abs(x - y)).Max();
        Walk(body, 75, intensity: 1f, turnPerStep: oncePerMetre / 300f);
        float[] aside = Sideways(body);
        float breezed = back.Zip(aside, (x, y) => MathF.Abs(x - y)).Max();
        Console.WriteLine($"    amplitude {Metres(Most(out1)):0.00} of {Metres(amplitude):0.00} m; a whole wave of phase ({oncePerMetre:0.0} rad) comes round to within {Metres(stale):0.000} m, a quarter of one is {Metres(breezed):0.00} m away; at rest {Metres(Most(Sideways(still))):0.000} m");
        // A whole wave may leave up to 6% of the amplitude of difference; a quarter must move some
        // segment by at least half of it.
        if (stale > amplitude * 0.06f)
            return Say("    a whole wave of walk phase did not bring the body round to where it was");
        if (breezed < amplitude * 0.5f)
            return Say("    a quarter of a wave of walk phase left the body where it was - the slither does not follow the phase");

        // Stopped, the slither dies away.
        Walk(body, 100, intensity: 0f, turnPerStep: 0f);
        if (Most(Sideways(body)) > amplitude * CrawlAllowedShare)
            return Say($"    five seconds after it stopped the body still slithers {Metres(Most(Sideways(body))):0.000} m");
        return true;
    }

    // ------------------------------------------------------------------
    // A snake's head carries its blueprint's turn cap.

    private static bool TheTurnIsCapped()
    {
        using var stage = new Stage();
        var head = stage.Snake(stage.Stand(0f, 0f), 0f);
        var plan = head.Kind.Serpent!;

        // A point far behind it and a little aside; thirty turns of 1/30 s
        // make a second.
        Vector3 beside = head.Feet + new Vector3(-200f, 0f, 1f);

        // The same question asked of a wolf: proof its kind turns faster, so
        // the head being held back is the serpent's cap and not the model's.
        for (int i = 0; i < 30; i++) head.TurnToward(beside, 1f / 30f, 8f);
        // IEEERemainder folds the facing into minus pi to pi, so the absolute value is the turn
        // made from a start of zero whichever way the head went.
        float snakeTurned = MathF.Abs(MathF.IEEERemainder(head.Facing, MathF.Tau));

        var wolf = stage.Entities.SpawnAt(MobKind.Wolf, stage.Stand(0f, 30f));
        wolf.Scripted = true;
        wolf.Facing = 0f;
        for (int i = 0; i < 30; i++) wolf.TurnToward(wolf.Feet + new Vector3(-200f, 0f, 1f), 1f / 30f, 8f);
        float wolfTurned = MathF.Abs(MathF.IEEERemainder(wolf.Facing, MathF.Tau));
        Console.WriteLine($"    in one second the head turned {snakeTurned:0.00} rad of the cap's {plan.TurnRate:0.00} (a wolf asked the same turned {wolfTurned:0.00})");
        // The wolf runs the same thirty steps; if it too turns slowly the cap test cannot tell a
        // serpent limit from a general one, so the check fails rather than passes.
        if (wolfTurned < plan.TurnRate * 1.5f)
            return Say("    the wolf control did not turn fast, so the cap proves nothing");
        // The small allowance above the cap absorbs rounding from thirty separate steps; the lower
        // bound of 85% catches a head slowed by more than its cap.
        if (snakeTurned > plan.TurnRate + 0.02f)
            return Say($"    the head turned {snakeTurned:0.00} rad in a second, past its cap of {plan.TurnRate:0.00}");
        if (snakeTurned < plan.TurnRate * 0.85f)
            return Say($"    the head turned only {snakeTurned:0.00} rad: it is held back by more than its cap");

        // One step with its head a right angle away walks along its facing,
        // not sideways: it goes where its head points.
        head.Facing = 0f;
        head.Stalk(stage.World, head.Feet + new Vector3(0f, 0f, 200f), 8f, Dt);
        stage.Entities.Update(Dt, stage.Player);
        Vector3 moved = head.Velocity;
        Console.WriteLine($"    walking at a target 90 degrees off its nose, its velocity is {moved.X:0.0} along and {moved.Z:0.0} across");
        // Target lies along +Z while facing 0 points along +X; a head that moved where it faced
        // keeps Z velocity under 35% of X.
        if (MathF.Abs(moved.Z) > MathF.Abs(moved.X) * 0.35f)
            return Say($"    it moved {moved.Z:0.0} across its facing for {moved.X:0.0} along it - sideways");
        return true;
    }

    // ------------------------------------------------------------------
    // The rise: the head and the front of the body lift, the rest lies flat.

    /// <summary>The body's head lift and the rise of the segments behind it, and which states rear.</summary>
    private static bool TheRise()
    {
        var boss = BossKind();
        var plan = boss.Serpent!;
        float size = plan.Scale;
        var laid = new SerpentBody(plan, boss.StrideMetres);
        laid.Reset(Vector3.Zero, 0f, size);

        void Hold(int steps, bool reared)
        {
            for (int i = 0; i < steps; i++) laid.Advance(Vector3.Zero, 0f, size, 0f, 0f, reared, Dt);
        }

        // Not reared, nothing is off the ground.
        Hold(80, false);
        if (MathF.Abs(laid.HeadLift) > CrawlAllowedShare
            || laid.Pieces.Any(p => MathF.Abs(p.Feet.Y) > CrawlAllowedShare))
            return Say("    a snake that is not fighting is off the ground");
        Hold(80, true);
        // Target rise and reach are scaled by the plan's size and turned to voxels, matching the
        // units of Feet and HeadLift.
        float want = WorldScale.ToVoxels(plan.RiseMetres * size);
        float reach = WorldScale.ToVoxels(plan.RiseLengthMetres * size);
        float askAt = laid.Pieces[0].Feet.Y;
        var beyond = laid.Pieces.Where(p => Flat(p.Feet, Vector3.Zero) > reach).ToList();
        Console.WriteLine($"    reared: the head up {Metres(laid.HeadLift):0.00} m of {Metres(want):0.00}, the first segment {Metres(askAt):0.00} m, {beyond.Count} segments past the rise's {Metres(reach):0.0} m untouched, the nose down {laid.HeadPitch:0.00} rad");
        if (MathF.Abs(laid.HeadLift - want) > want * 0.03f)
            return Say($"    the head rose {Metres(laid.HeadLift):0.00} m, not the plan's {Metres(want):0.00}");
        // The first segment sits behind the head, so it rises only part of
        // the head's lift.
        if (askAt < laid.HeadLift * 0.25f || askAt > laid.HeadLift * 0.9f)
            return Say($"    the first segment rose {Metres(askAt):0.00} m beside a head's {Metres(laid.HeadLift):0.00}");
        // At least half the segments lie past the rise's reach and must stay on the ground.
        if (beyond.Count < plan.SegmentCount / 2 || beyond.Any(p => MathF.Abs(p.Feet.Y) > CrawlAllowedShare))
            return Say("    the rise reached past its length");
        if (laid.HeadPitch > -0.15f)
            return Say("    a reared head does not nod forward");
        var front = laid.Pieces[0];
        if (front.Pitch < 0.05f)
            return Say("    the front of a reared body is not tilted up to its head");

        // Ending it sets it down again.
        Hold(100, false);
        // After setting down, the tolerance is 0.02 voxels rather than the 1% share, leaving room
        // for a lift that fades out.
        if (MathF.Abs(laid.HeadLift) > 0.02f
            || laid.Pieces.Any(p => MathF.Abs(p.Feet.Y) > 0.02f))
            return Say("    the body did not lay itself flat again when the fight stopped");

        // Only a snake lying idle keeps its head down; every other state
        // rears.
        using var stage = new Stage();
        var riser = stage.Snake(stage.Stand(0f, 0f), 0f);
        // States are set directly, so Rearing is read from state alone, with no movement to blur
        // it.
        EntityManager.SetStateForChecks(riser, MobState.Idle);
        if (riser.Rearing) return Say("    an idle snake rears");
        foreach (var at in new[] { MobState.Wander, MobState.Windup, MobState.Recover, MobState.Flee })
        {
            EntityManager.SetStateForChecks(riser, at);
            if (!riser.Rearing) return Say($"    a snake in {at} does not rear");
        }
        EntityManager.SetStateForChecks(riser, MobState.Chase);
        for (int i = 0; i < 30; i++) { riser.Stalk(stage.World, riser.Feet + new Vector3(100f, 0f, 0f), riser.Kind.ChaseSpeed, Dt); stage.Entities.Update(Dt, stage.Player); }
        if (!riser.Rearing) return Say("    a snake chasing at its pace is flat - it should travel with its head raised");
        if (riser.SerpentPoseNow() != SerpentPose.Raised) return Say($"    a snake chasing at its pace is posed {riser.SerpentPoseNow()}, not raised");

        // Halted in the chase, it keeps its head up.
        riser.Halt();
        // Thirty updates after the halt, the chase state alone must keep the head raised.
        for (int i = 0; i < 30; i++) stage.Entities.Update(Dt, stage.Player);
        if (!riser.Rearing) return Say("    a snake held at arm's length in the chase does not rear");

        // A special move's clip raises it even from idle.
        EntityManager.SetStateForChecks(riser, MobState.Idle);
        // A move's clip started while idle must override the idle rule.
        riser.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.VenomSpit), stage.Player);
        if (!riser.Rearing) return Say("    a snake in the middle of a move's clip does not rear");
        return true;
    }
}
