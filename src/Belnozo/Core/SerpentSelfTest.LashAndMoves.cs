using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class SerpentSelfTest
{
    // A snake laid straight out along +X with its last segment `gap` past the given feet, pinned and scripted so it only lies there.
    static Mob Laid(EntityManager entities, Vector3 feetFrom, float gap, bool tail, float bodyScale = 1.05f)
    {
        var kind = BossKind(1.05f, null);
        var plan = kind.Serpent.Clone();
        // An empty tail design drops the tail piece, so the last piece measured is a body segment.
        if (!tail) plan.TailDesign = "";
        kind = kind with { Serpent = plan };

        // This body is thrown away once measured. It is built from the same plan and stride as the
        // real snake, so its length matches the one placed below.
        var laidOut = new SerpentBody(plan, kind.StrideMetres);
        laidOut.Reset(Vector3.Zero, 0f, bodyScale, true);
        var pieces = laidOut.Pieces;
        // Pieces run from the head at the origin back along -X, so the last piece's feet sit at a
        // negative X; negating it gives how far the body trails behind the head.
        float behind = -pieces[pieces.Count - 1].Feet.X;
        // The head is pushed forward by the trailing length plus `gap`, so the last segment lands
        // exactly `gap` ahead of `feetFrom`. For example, a body trailing 40 voxels with a gap of
        // 5 puts the head 45 past the feet.
        var feet = feetFrom + new Vector3(gap + behind, 0f, 0f);

        // Scripted and pinned keep it from moving or attacking, so every segment stays where it
        // was laid for the whole check.
        var snake = new Mob(kind, feet, 1, new Random(5), (400f, 1f, 1f)) { Scripted = true, Pinned = true, Persistent = true };
        entities.AddMobForChecks(snake);
        snake.Facing = 0f;
        // The body is reset at the final feet after the mob is added, so every segment lies
        // straight along +X from the head and not where construction first put it.
        snake.Body.Reset(feet, 0f, bodyScale, true);
        return snake;
    }

    // The last segment, far from the head, takes a swung blade, an arrow and a boulder; a blow that misses every part hurts nothing.
    static bool TheLastSegmentHurts()
    {
        var sword = ItemDefinition.NewWeapon(Archetype.Sword);
        float reach = 0f;
        float nearTook = 0f, farTook = 0f;
        string seen = "";

        foreach (bool near in new[] { true, false })
        {
            using var yard = new DrawnStruckSelfTest.Yard(sword);
            Mob snake = null;
            var hits = DrawnStruckSelfTest.SwingForReal(yard, r =>
            {
                reach = r;
                // Half a reach puts the last segment inside the blade's arc. Six reaches puts
                // every part of the body out of it.
                snake = Laid(yard.Entities, yard.Player.Position, near ? r * 0.5f : r * 6f, false);
                return [snake];
            }).Item1;

            var body = snake.Body;
            var pieces = body.Pieces;
            var last = pieces[pieces.Count - 1];
            // Spheres are ranked by their surface's distance from the blade centre, not by their
            // centres, so a large sphere can count as nearer than a small one.
            var nearest = body.Spheres().OrderBy(s => Vector3.Distance(s.Centre, yard.Centre) - s.Radius).First();
            bool lastIsNearest = nearest.Centre == last.Centre;
            float headOff = Vector3.Distance(snake.Position, yard.Centre);

            if (near)
            {
                seen = $"the last segment's surface {Metres(Vector3.Distance(last.Centre, yard.Centre) - last.Radius):0.0} m off, the head {Metres(headOff):0.0} m";
                if (!lastIsNearest) return Say("    the nearest sphere to the blade is not the last segment");
                // With the head this far off, a hit can only have come through the body. Without
                // this guard a hit near the head would pass the check too.
                if (headOff < reach * 3f) return Say("    the fixture's head is within the blade's reach: the check proves nothing");
                if (hits.Count == 0)
                    return Say($"    a swung blade through the last segment ({seen}) struck nothing - health {snake.Health:0}/{snake.MaxHealth:0}");
                nearTook = snake.MaxHealth - snake.Health;
                continue;
            }

            // Any hit at six reaches means something other than the body took the blow.
            if (hits.Count != 0) return Say("    a swung blade struck a snake whose every part was six reaches away");
            farTook = snake.MaxHealth - snake.Health;
        }

        using (var yard = new DrawnStruckSelfTest.Yard(sword))
        {
            // At eight metres the player's own position stays clear of the body, so the
            // projectiles and the boulder are the only things reaching it.
            var snake = Laid(yard.Entities, yard.Player.Position, WorldScale.ToVoxels(8f), false);
            var pieces = snake.Body.Pieces;
            var last = pieces[pieces.Count - 1];

            // An arrow through the last segment, and one that flies past the end of the body.
            float healthWas = snake.Health;
            yard.Entities.AddProjectileForChecks(new Projectile
            {
                Kind = ProjectileKind.Arrow, Position = last.Centre + new Vector3(0f, 0f, -12f), Velocity = new Vector3(0f, 0f, 80f),
                MaxAge = 2f, Damage = 12f, KnockbackBlocks = 0.5f,
            });
            // Sixty ticks give the arrow time to arrive; at 80 units a second it covers the 12
            // units well inside a second.
            for (int i = 0; i < 60; i++) yard.Entities.Update(Dt, yard.Player);
            float arrowTook = healthWas - snake.Health;
            if (arrowTook <= 0f)
                return Say($"    an arrow through the last segment (head {Metres(Vector3.Distance(snake.Position, last.Centre)):0} m away) hurt nothing");

            float beforeMiss = snake.Health;
            yard.Entities.AddProjectileForChecks(new Projectile
            {
                Kind = ProjectileKind.Arrow, Position = last.Centre + new Vector3(-30f, 0f, -12f), Velocity = new Vector3(0f, 0f, 80f),
                MaxAge = 2f, Damage = 12f, KnockbackBlocks = 0.5f,
            });
            for (int i = 0; i < 60; i++) yard.Entities.Update(Dt, yard.Player);
            if (snake.Health < beforeMiss) return Say("    an arrow that flew past the end of the snake hurt it");

            // A boulder landing at the last segment, and one landing well clear of every part.
            float beforeBoulder = snake.Health;
            // It lands 0.8 m behind the last segment, beyond the end of the body, so only that
            // segment can be in its splash.
            yard.Entities.LandBoulderForChecks(last.Centre + new Vector3(-WorldScale.ToVoxels(0.8f), 0f, 0f), yard.Player, 30f);
            float boulderTook = beforeBoulder - snake.Health;
            if (boulderTook <= 0f) return Say("    a boulder landing at the last segment hurt nothing");

            float beforeFar = snake.Health;
            // Twelve metres back along -X is clear of every piece, because the rest of the body
            // lies forward along +X.
            yard.Entities.LandBoulderForChecks(last.Centre + new Vector3(-WorldScale.ToVoxels(12f), 0f, 0f), yard.Player, 30f);
            if (snake.Health < beforeFar) return Say("    a boulder landing twelve metres from every part hurt the snake");

            Console.WriteLine($"    {seen}: the blade took {nearTook:0.#} (and {farTook:0.#} when the body was six reaches off), an arrow {arrowTook:0.#}, a boulder {boulderTook:0.#}");
        }
        return true;
    }

    // A player standing in a segment of the body is shoved out sideways, on the level and unhurt; one above a segment or in the head's box is not shoved.
    static bool TheSegmentsShove()
    {
        using var stage = new Stage();

        var snake = stage.Snake(stage.Stand(120f, 0f), 0f);
        // Without settling, the bend would still be moving, and the segment picked below would no
        // longer be under the player.
        for (int i = 0; i < 30; i++) stage.Entities.Update(Dt, stage.Player); // its bend settles and holds
        var body = snake.Body;

        var shoved = new List<(Player Who, Vector3 To)>();
        stage.Entities.PlayerShoved += (who, to) => shoved.Add((who, to));

        int segment = 8;
        var target = body.Pieces[segment];
        float half = Player.Width * 0.5f;
        var player = stage.Player;
        float healthWas = player.Health;

        // The player stands just off the segment's middle, out across the body's side.
        var outward = new Vector3(-MathF.Sin(target.Heading), 0f, MathF.Cos(target.Heading));
        // One unit above the floor is the player's standing height, which the level check further
        // down compares against.
        var from = new Vector3(target.Feet.X, stage.FloorY + 1f, target.Feet.Z) + outward * 0.3f;
        player.Position = from;
        stage.Entities.Update(Dt, player);

        // A negative value means the player's box still overlaps a segment. The tolerance of -0.05
        // allows for rounding at the surface.
        float overlap = body.Pieces.Min(p => Flat(player.Position, p.Centre) - (p.Radius + half));
        float gap = Flat(player.Position, from);
        float pushedOutward = (player.Position.X - from.X) * outward.X + (player.Position.Z - from.Z) * outward.Z;
        if (shoved.Count == 0) return Say("    a player standing in a segment was not shoved (no word of it)");
        if (overlap < -0.05f) return Say($"    after the shove the player is still {Metres(-overlap):0.00} m inside a segment");
        // A shove well beyond three radii would be a throw, not a push clear.
        if (gap > target.Radius * 3f) return Say($"    the player was thrown {Metres(gap):0.00} m, far past clear");
        if (pushedOutward <= 0f) return Say("    the player was shoved the wrong way (not out across the body's side)");
        if (MathF.Abs(player.Position.Y - (stage.FloorY + 1f)) > CrawlAllowedShare)
            return Say("    the shove moved the player up or down");
        if (player.Health < healthWas) return Say("    a segment hurt the player it shoved");
        if (shoved[0].Who != player) return Say("    the shove named somebody else");

        // Standing above the first segment is clear of it: nobody is shoved off the top.
        shoved.Clear();
        var over = body.Pieces[0];
        // Standing 0.55 of a radius above the centre plus 0.2 puts the player over the top of the
        // segment, outside its side-on shove.
        var above = new Vector3(over.Feet.X, over.Centre.Y + over.Radius * 0.55f + 0.2f, over.Feet.Z);
        player.Position = above;
        stage.Entities.Update(Dt, player);
        if (shoved.Count != 0 || Vector3.Distance(player.Position, above) > 0.05f)
            return Say("    a body standing over a segment was shoved off it");

        // Standing in the head's box, clear of every segment, shoves nobody: the segments shove, the head does not.
        shoved.Clear();
        var inHead = snake.Feet + new Vector3(0.2f, 0f, 0.1f);
        player.Position = inHead;
        // The head's box is only a fair test if it is clear of every segment. Otherwise a
        // segment's shove would read as the head's.
        bool headClearOfBody = !body.Pieces.Any(p => Flat(inHead, p.Centre) < p.Radius + half);
        stage.Entities.Update(Dt, player);
        Console.WriteLine($"    set {Metres(gap):0.00} m out of a segment, {Metres(overlap):0.00} m clear of every one; the head's box (clear of the segments: {headClearOfBody}) shoved {shoved.Count}");
        if (!headClearOfBody) return Say("    the fixture's head stands inside a segment: the check proves nothing");
        if (shoved.Count != 0 || Vector3.Distance(player.Position, inHead) > 0.05f)
            return Say("    the head's box shoved a player");

        return true;
    }

    // What crosses the wire and back, bit for bit as it would over the socket.
    static Online.MobPose Through(Online.MobPose pose)
    {
        var packet = new LiteNetLib.Utils.NetDataWriter();
        pose.Write(packet);
        return Online.MobPose.Read(new LiteNetLib.Utils.NetDataReader(packet));
    }

    // A client has no snake of its own: it draws the server's, interpolating between its poses, and its body
    // must lie where the server's lay.
    static bool TheClientsBodyIsTheServers()
    {
        using var stage = new Stage();
        var items = Library();
        var kind = BossKind(1.05f, items);
        var feet = stage.Stand(0f, 0f);
        var server = stage.Snake(feet, 0f, kind);
        server.NetId = 9;
        server.Facing = 0f;

        var appeared = new Online.MobAppeared
        {
            NetId = 9, Design = "grid_serpent", Name = "The Core Serpent",
            HeightMetres = kind.HeightMetres, WidthMetres = kind.WidthMetres, Feet = feet,
        };
        // The puppet is built only from what a client hears when the mob appears. It never sees
        // the server's plan, so its body must be rebuilt from the poses alone.
        var puppet = new Mob(Online.RemoteMobs.KindOf(items, appeared), feet, 1, new Random(9)) { NetId = 9, IsPuppet = true, Facing = 0f };

        // A run with turns in it, so the body walks through bends.
        var goals = new[] { stage.Stand(0f, 0f), stage.Stand(110f, 0f), stage.Stand(150f, 30f), stage.Stand(150f, 80f), stage.Stand(90f, 90f) };
        int next = 1;
        // Each step is 0.9 of 4.5 m.
        float step = WorldScale.ToVoxels(4.5f) * 0.9f;

        var poses = new List<(double At, Online.MobPose Pose)>();
        var bodies = new List<(double At, Vector3[] Feet)>();
        const float Tick = 1f / 60f;
        double now = 0;
        float gap = 0, worst = 0, armedAt = 0;
        int samples = 0;
        float interpolation = 0.1f;
        bool still = false;

        // That is 76 seconds at 60 ticks. The windup starts at 70 seconds and the last six hold
        // it.
        for (int i = 0; i < 76 * 60; i++)
        {
            now = i * (double)Tick;
            if (i == 70 * 60) EntityManager.SetStateForChecks(server, MobState.Windup); // held in a windup near the end, so the head rears

            if (!still)
            {
                // Within 3 units the goal counts as reached; after the last goal the snake halts
                // and stays still.
                if (next < goals.Length && Flat(server.Feet, goals[next]) < 3f) next++;
                if (next >= goals.Length) { server.Halt(); still = true; }
                else server.Stalk(stage.World, goals[next], step, Tick);
            }
            stage.Entities.Update(Tick, stage.Player);
            bodies.Add((now, server.Body.Pieces.Select(p => p.Feet).ToArray()));
            if (i % 6 == 0) poses.Add((now, Through(server.NetPose()))); // ten poses a second, as the server sends them

            // The client draws once a tick, a blend of the two poses either side of a tenth of a second's delay.
            double drawn = now - interpolation;
            // For the first 0.2 s the client has fewer than two poses to blend between, so it
            // draws nothing.
            if (drawn < 0.2 || poses.Count < 2) continue;
            var (before, after, amount) = Online.RemoteMobs.Bracket(poses, drawn);
            puppet.ApplyNet(Online.RemoteMobs.Blend(before, after, amount), Tick);

            // ...and its body lands where the server's body lay at the moment drawn.
            var landed = bodies[Math.Clamp((int)Math.Round(drawn / Tick), 0, bodies.Count - 1)].Feet;
            var mine = puppet.Body.Pieces;
            if (mine.Count != landed.Length) return Say($"    the puppet's body has {mine.Count} pieces, the server's {landed.Length}");

            // Only once the two bodies are lined up: the first frames are catching up with wherever the snake
            // happens to have lain, and measure that, not the body.
            if (now <= 12) continue;
            for (int p = 0; p < landed.Length; p++)
            {
                float off = Vector3.Distance(mine[p].Feet, landed[p]);
                gap += off;
                samples++;
                if (off > worst) { worst = off; armedAt = (float)now; }
            }
        }

        float average = gap / Math.Max(1, samples);
        // Each frame adds one sample per piece, so dividing by the piece count gives the number of
        // frames.
        Console.WriteLine($"    over {samples / server.Body.Pieces.Count} frames of a walk through a bend, a stop and a windup, the client's segments were on average {Metres(average):0.00} m and at worst {Metres(worst):0.00} m (at {armedAt:0.0} s) from the server's");
        if (Metres(worst) > 0.5f) return Say($"    a client's segment was {Metres(worst):0.00} m from the server's");
        if (Metres(average) > 0.2f) return Say($"    a client's segments were {Metres(average):0.00} m from the server's on average");

        // And a held windup reads on the client as it does on the server: the head rears as high.
        float serverUp = server.Body.HeadLift;
        float clientUp = puppet.Body.HeadLift;
        Console.WriteLine($"    held in a windup, the server's head is up {Metres(serverUp):0.00} m and the client's {Metres(clientUp):0.00} m");
        // Without at least a metre of rear on the server, a matching client lift would prove
        // nothing.
        if (serverUp < WorldScale.ToVoxels(1)) return Say("    the server's snake did not rear: the check proves nothing");
        // The client's lift may differ from the server's by up to a tenth of it.
        if (MathF.Abs(serverUp - clientUp) > serverUp * 0.1f) return Say($"    the server's head is up {Metres(serverUp):0.00} m and the client's {Metres(clientUp):0.00} m");

        // The body must have crossed the room, or the check proves nothing.
        var movedTo = bodies[^1].Feet; var startedAt = bodies[0].Feet;
        // The tail must move 20 m, or the bends were never walked.
        if (Metres(Vector3.Distance(movedTo[^1], startedAt[^1])) < 20f)
            return Say("    the server's body hardly moved: the check proves nothing");
        return true;
    }

    // The venom spit tells the world of exactly one glob; a client's mirror of it flies and lands, and hurts
    // nobody and cues nothing - the splash is the server's.
    static bool AClientIsToldOfTheVenom()
    {
        using var stage = new Stage();
        var snake = stage.Snake(stage.Stand(0f, 0f), 0f);
        snake.Scripted = false;                  // left to its own mind
        var said = new List<Projectile>();
        stage.Entities.ProjectileLoosed += said.Add;
        // Standing far off, the player can only be reached by the glob, so the loop ends on the
        // spit and not on a bite.
        stage.Player.Position = stage.Stand(40f, 0f); // far past the snake's reach, so only the glob can end it
        snake.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.VenomSpit, false), stage.Player);
        // The loop stops at the first glob or after four seconds. A second glob in the same tick
        // would still show up as a count above one.
        for (float t = 0; t < 4 && said.Count == 0; t += Dt) stage.Entities.Update(Dt, stage.Player);
        if (said.Count != 1)
            return Say($"    the venom spit told the world of {said.Count} globs, not one (a server tells its players only of what is told)");

        var glob = said[0];
        if (glob.Kind != ProjectileKind.Boulder || glob.Block != BlockType.SlimeBody || glob.Lumps is not { Length: > 0 })
            return Say("    the told glob is not the venom's: a slime boulder with its lumps");
        if (glob.Shooter != snake) return Say("    the told glob is not the serpent's");

        // A client mirrors it the way it mirrors every shot of a mob: the boulder and its lumps its own, flown
        // without a report of its own, and landing without making its splash again.
        var entities = new EntityManager(stage.World, new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_serpent_client_" + Guid.NewGuid()), true), seed: 8)
        { SuppressWildSpawns = true, PuppetsOnly = true };
        // The wolf is a puppet on the client, so any harm done to it would have to come from the
        // mirrored glob.
        var watcher = new Mob(MobKind.Wolf, stage.Stand(70f, 0f), 1, new Random(3)); // near enough the landing to be noticed
        entities.AddPuppet(watcher);
        float healthBefore = watcher.Health;
        var bystander = new Player { Position = stage.Stand(90f, 0f) };                    // out in the open and in the splash
        entities.AddMirroredShot(ProjectileKind.Boulder, glob.Position, glob.Velocity, glob.Gravity, glob.MaxAge, true, null);
        var mirrored = entities.Projectiles.FirstOrDefault();
        if (mirrored == null || mirrored.Block != BlockType.SlimeBody || mirrored.Lumps is not { Length: > 0 } || !mirrored.Cosmetic || !mirrored.Hostile)
            return Say("    the client's picture of the glob is not a slime boulder with its lumps, hostile and cosmetic");

        int cues = 0;
        entities.Cued += (_, _, _) => cues++;
        float flewFor = 0;
        // Updating with the bystander lets the splash reach them if it were ever to hurt.
        for (float t = 0; t < 5 && entities.Projectiles.Count > 0; t += Dt)
        {
            entities.Update(Dt, bystander);
            flewFor = t;
        }
        if (entities.Projectiles.Count != 0) return Say("    the client's glob never landed");
        if (watcher.Health < healthBefore || bystander.Health < bystander.MaxHealth)
            return Say("    the picture of a glob hurt somebody on the client");
        if (cues != 0) return Say($"    the picture of a glob made {cues} cue(s) of its own on the client - the splash is the server's");
        Console.WriteLine($"    the glob ({glob.Lumps.Length} lumps, {glob.Damage:0.#} damage) was told; its picture on a client flew {flewFor:0.0} s and landed unseen of any hurt");
        return true;
    }

    // The venom fall's puddles: how hard they bite, and how the bite is heard.
    static int RunLashChecks() => 0
        + Check("THE VENOM SPOTS BITE TWICE AS HARD AND GRUNT (\"2x damage when standing on them\", \"the hurting noise repeated\"): standing in a puddle takes twice what it took (a share of the snake's blow a second, twice the old 0.2), the body grunts as a felt hurt every half second the venom bites - through the seconds it bites after the last step out - and not once far from every puddle, nor once the venom is spent", TheVenomBitesTwiceAsHardAndGrunts);

    // A captain standing in a puddle takes twice the old bite, grunting a felt hurt every half second; the poison
    // bites on a while after stepping out, then stops: no grunt, no hurt.
    static bool TheVenomBitesTwiceAsHardAndGrunts()
    {
        using var stage = new Stage();
        var snake = stage.Snake(stage.Stand(0f, 0f), 0f);
        var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.VenomFall, brawler: false);
        if (clip == null) return Say("    no venom fall clip");

        var player = stage.Player;
        player.Position = stage.Stand(V(14f), 0f);
        player.Heal(player.MaxHealth);
        var grunts = new List<(float At, HurtReport Report)>();
        float clock = 0;
        player.Hurt += report => grunts.Add((clock, report));

        // Let the fall land and its spots turn to puddles.
        float landed = (clip.Moment("fall") ?? 0.34f) * clip.Duration;
        snake.Animation.Start(clip, player);
        // Two seconds past landing, plus a little spare, is when the spots are treated as puddles.
        for (float t = 0; t < landed + 2.0f + 0.4f; t += Dt) { clock += Dt; stage.Entities.Update(Dt, player); }
        if (!stage.Entities.VenomZonesForChecks.Any(v => Flat(player.Position, v.Item1) <= v.Item2))
            return Say("    no puddle lies under the captain");

        // Three seconds standing in the venom take twice what they used to.
        player.ClearAllStatuses();
        player.Heal(player.MaxHealth);
        grunts.Clear();
        float before = player.Health, worn = clock;
        for (float t = 0; t < 3.0f; t += Dt) { clock += Dt; stage.Entities.Update(Dt, player); }
        float drank = before - player.Health;
        // The old bite was 0.2 of the snake's damage a second. The check allows 1.8 to 2.3 times
        // that for tick rounding.
        float old = snake.Damage * 0.2f;
        Console.WriteLine($"    standing {3f:0} s in a puddle took {drank:0.#} ({drank / 3:0.0} a second; it was {old:0.0}), {grunts.Count} grunts");
        if (drank / 3 < old * 1.8f) return Say($"    a second in a puddle takes {drank / 3:0.0}: not twice the old {old:0.0}");
        if (drank / 3 > old * 2.3f) return Say($"    a second in a puddle takes {drank / 3:0.0}: more than twice the old {old:0.0}");
        // A half-second beat over three seconds gives about six grunts; five to eight allows for
        // the start and end.
        if (grunts.Count < 5 || grunts.Count > 8) return Say($"    {grunts.Count} grunts in {3f:0} s of standing in the venom (a half-second beat should give about {6f:0})");
        if (grunts.Any(g => !g.Report.Felt || g.Report.Sourced || g.Report.Kind != HurtKind.Plain))
            return Say("    a grunt of the venom is not a felt hurt: the server would not tell the player");
        if (grunts[0].At - worn > 0.3f) return Say($"    the first grunt comes {grunts[0].At - worn:0.00} s after the venom began to bite");
        for (int i = 1; i < grunts.Count; i++)
        {
            float apart = grunts[i].At - grunts[i - 1].At;
            // Grunts must come 0.45 to 0.6 s apart.
            if (apart < 0.45f || apart > 0.6f)
                return Say($"    grunts {i - 1} and {i} are {apart:0.00} s apart, not {0.5f:0.0}");
        }

        // Out of the puddle, the poison still bites a while - and every beat of it still grunts.
        player.Position = stage.Stand(V(60f), V(60f));
        grunts.Clear();
        for (float t = 0; t < 2.5f; t += Dt) { clock += Dt; stage.Entities.Update(Dt, player); }
        // Three grunts in 2.5 s show the lingering poison still beats.
        if (grunts.Count < 3) return Say($"    only {grunts.Count} grunts in the 2.5 s after stepping out, while the poison was still biting");

        // And once the poison is spent, a captain far from every puddle neither stings nor grunts.
        for (float t = 0; t < 1.5f; t += Dt) { clock += Dt; stage.Entities.Update(Dt, player); }
        grunts.Clear();
        for (float t = 0; t < 3.0f; t += Dt) { clock += Dt; stage.Entities.Update(Dt, player); }
        if (grunts.Count > 0) return Say($"    {grunts.Count} grunts from a captain far from every puddle, long after the venom was spent");
        if (player.VenomLeft > 0) return Say("    the venom is still biting a captain far from every puddle");
        if (player.ActiveStatuses.Contains(StatusKind.Poisoned)) return Say("    the captain is still poisoned far from every puddle");
        return true;
    }

    // ------------------------------------------------------------------ the attack's shape

    // Metres into the voxel scale the boss fixtures are laid out in.
    static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>The body laid out by a pose: the rise lifts the neck, the lunge carries it, the swipe winds it into its ring.</summary>
    static bool TheBodyFollowsThePose()
    {
        var boss = BossKind();
        var plan = boss.Serpent!;
        float size = plan.Scale;
        SerpentBody Posed(SerpentPose pose)
        {
            var body = new SerpentBody(plan, boss.StrideMetres);
            body.Reset(Vector3.Zero, 0f, size, straight: true);
            // Three seconds at 60 a second lets the eased values settle on the pose.
            for (int i = 0; i < 180; i++) body.Advance(Vector3.Zero, 0f, size, 0f, 0f, in pose, Dt);
            return body;
        }
        static int Lifted(SerpentBody body) => body.Pieces.Count(p => p.Feet.Y > V(0.05f));
        static float Farthest(SerpentBody body) => body.Pieces.Max(p => MathF.Sqrt(p.Feet.X * p.Feet.X + p.Feet.Z * p.Feet.Z));

        var floor = Posed(SerpentPose.Flat);
        if (MathF.Abs(floor.HeadLift) > CrawlAllowedShare || Lifted(floor) > 0)
            return Say($"    a head on the floor still lifts {Lifted(floor)} pieces and the head {Metres(floor.HeadLift):0.00} m");

        var raised = Posed(SerpentPose.Raised);
        var ceiling = Posed(SerpentPose.Raised with { Rise = 3f });
        if (ceiling.HeadLift <= raised.HeadLift || Lifted(ceiling) <= Lifted(raised))
            return Say($"    a head at the ceiling lifts {Lifted(ceiling)} pieces {Metres(ceiling.HeadLift):0.00} m, raised it lifts {Lifted(raised)} pieces {Metres(raised.HeadLift):0.00} m - the neck is no longer");

        // Facing 0 is along +X, so a lunge of 2 must carry the head and the neck at least a metre that way.
        var lunged = Posed(SerpentPose.Raised with { Lunge = 2f });
        float headGain = lunged.Head.Feet.X - raised.Head.Feet.X;
        float neckGain = lunged.Pieces[0].Feet.X - raised.Pieces[0].Feet.X;
        if (headGain < V(1f * size) || neckGain < V(1f * size))
            return Say($"    a bite's lunge carries the head {Metres(headGain):0.00} m and the neck {Metres(neckGain):0.00} m - it leaves them behind");

        // Laid straight the body runs far past the ring; swiped, every piece is wound inside it.
        var swiped = Posed(SerpentPose.Flat with { Swipe = 1f, Sweep = 1f });
        if (Farthest(floor) <= V(8.8f))
            return Say($"    the laid body reaches only {Metres(Farthest(floor)):0.00} m - the fixture cannot tell a wound body from it");
        if (Farthest(swiped) > V(8.8f) + V(0.05f))
            return Say($"    a swipe leaves a piece {Metres(Farthest(swiped)):0.00} m from the head, past the {8.8f:0.0} m ring it sweeps");
        return true;
    }

    // The snake's moves: their poses, blows and sounds, the way it crosses its boss room, and their wiring.
    static int RunMoveChecks() => 0
        + Check("THE BITE LURCHES: every style begins at the raised head, coils back, strikes forward in the last of the windup to the bite's reach, and retreats to the raised head - and the four styles are not one", TheBiteLurches)
        + Check("THE STYLES COME ROUND: the snake counts its bites, each is thrown in the next style of the order, and a client's puppet bites in the same style as the server's", TheStylesComeRound)
        + Check("THE HEAD IS ONLY DOWN FOR THE MOVES THAT ASK IT: raised while it travels and fights, on the floor and turned away for the tail swipe's warning, thrown at the ceiling for the venom fall, lowered but NOT on the floor for the venom spit - and back up at the end of each", TheMovesPose)
        + Check("THE BODY IS LAID OUT BY THE POSE: a head on the floor lifts nothing, a head at the ceiling lifts a longer neck, a bite's lunge carries the head and the neck with it, and a swipe winds the whole body into the ring it sweeps", TheBodyFollowsThePose)
        + Check("THE TAIL SWIPE hits a ring about the head - not inside it, not past it, not above it - for a good chunk of damage, hurls the captain away, and a body nothing can hurt is neither hurt nor thrown", TheTailSwipeRing)
        + Check("THE SWIPE IS THROWN TO HURT (\"snake is coiling and not attacking\"): a boss fighting on its own mind lands its blow with every swipe it throws at a player in its ring, in the clip's own time - and throws none at a player past it", TheSwipeIsThrownToHurt)
        + Check("THE VENOM FALL marks circles on the floor - one on the captain, the rest scattered and apart - that land after their warning (a blow to whoever stands in them), leave puddles that poison for fifteen seconds and then dry, and go with the boss", TheVenomFall)
        + Check("THE VENOM FALL COMES FIRST: after the fight's opening, before every other move, every thirty seconds and no later than the kit allows; owed by health (two by 66%, three by 33%) cool down or no; at least three a fight; its count and wait forgotten when the fight is over", TheVenomFallComesFirst)
        + Check("A CLIENT POSES THE SERPENT AS THE SERVER DOES: a bite's windup and recovery, the tail swipe's warning and the venom fall's throw - off the state, the blow's clocks, the bite count and the clip the pose carries", AClientPosesTheMoves)
        + Check("THE SNAKE IS HEARD (\"we need snake attack sounds\"): a hiss as it commits to a bite and the strike where the head is thrown, the coil's rasp and the lash as it springs open, the venom's gurgle and the spit - made, shipped exactly as the sound maker makes them, and played at the moments of their clips", TheSnakeIsHeard)
        + Check("THE SNAKE DOES NOT GET STUCK IN ITS ROOM (\"it might be the corners of the room\"): the Molten Grid's real boss room - four lava pits, blocks on the walls - stamped into a world, and the snake chasing a player across it from every part of the floor: it always gets to them", TheBossRoomDoesNotTrapTheSnake)
        + Check("THE SNAKE DOES NOT CRAWL ACROSS ITS ROOM (\"its slither gets stuttered and it slows way down ... I was able to stand still for several seconds and not get hurt\"): chasing a captain who stands still on the open floor of the real boss room, round the wall blocks and the lava pits, no more than one chase in a hundred spends over two seconds of it under half its pace, and none over three and a half", TheSnakeDoesNotCrawlAcrossItsRoom)
        + Check("THE TWO MOVES ARE IN THE KIT: creature cuts (the player is never offered them), a warning of more than a third of a second, the right markers, reach and dials - and the driver, the mechanics, the game and the renderer are wired to them", TheMovesAreWired)
        + RunReachChecks()
        + RunLashChecks();
}
