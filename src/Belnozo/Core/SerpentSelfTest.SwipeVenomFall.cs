/*
 * Four checks of the serpent boss's tail swipe and venom fall, written as static bool methods on
 * the partial SerpentSelfTest class. Each builds its own Stage or EntityManager, spawns a boss
 * holding the moves under test, and steps Update in fixed loops against a Player while recording
 * what happens. MoveStarted handlers log when moves begin, reading a local clock that the loop
 * sets before each Update. Each check returns true when every condition holds, or otherwise the
 * result of Say called with a message naming the first condition that failed.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class SerpentSelfTest
{
    /// <summary>
    /// The tail swipe. Against a player standing in its ring, the boss throws the swipe again
    /// and again, and each swipe hurts at its moment in the clip. Against a player twelve
    /// metres off, the boss throws none.
    /// </summary>
    static bool TheSwipeIsThrownToHurt()
    {
        // Created outside both using blocks so the far-player case below spawns the same boss kind
        // as the near one.
        var kind = BossKind(1.05f, null);
        float blow = 0;
        using (var stage = new Stage())
        {
            var boss = stage.Entities.SpawnAt(kind, stage.Stand(0, 0), 1, true);
            boss.IsBoss = true;
            boss.Abilities.Add(MobSpecialAttack.TailSwipe.ToString());
            // Used only in the summary line: 1.8 times the boss's Damage.
            blow = boss.Damage * 1.8f;
            // Six units of V along x from the feet, the distance TheTailSwipeRing requires to lie
            // inside the ring.
            var near = boss.Feet + new Vector3(V(6), 0, 0);
            var player = new Player { Position = near };
            var thrown = new List<float>();
            var hurtAt = new List<(float At, float By)>();
            float clock = 0;
            // The handler reads clock when the move starts, so clock must be set before each
            // Update call.
            stage.Entities.MoveStarted += (b, move) => { if (move == MobSpecialAttack.TailSwipe) thrown.Add(clock); };

            // The failure message calls these 3600 steps a minute.
            for (int i = 0; i < 3600; i++)
            {
                clock = i * Dt;
                var before = player.Health;
                stage.Entities.Update(Dt, player);
                // Only a loss larger than CrawlAllowedShare counts as a hit. The player is then
                // swapped for a new Player so a later blow is measured from that player's own
                // health, not a worn-down one.
                if (player.Health < before - CrawlAllowedShare)
                { hurtAt.Add((clock, before - player.Health)); player = new Player(); }
                // Set every step, including for a swapped-in player built without a position.
                player.Position = near;
            }
            // Fewer than three swipes over the whole run fails the check.
            if (thrown.Count < 3)
                return Say($"    a minute of a boss with the swipe alone, against a player in its ring: it threw {thrown.Count}");

            // Each swipe must land its blow at its moment in the clip.
            var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.TailSwipe)!;
            // Seconds into the clip when the blow lands: the "swipe" moment's fraction of
            // Duration, or 0.56 when the clip has none. For a 1.5 s clip, 0.56 × 1.5 = 0.84 s.
            var lands = (clip.Moment("swipe") ?? 0.56f) * clip.Duration;
            // Swipes started in the final 0.8 s are skipped because their blow could fall after
            // the loop ends. A swipe started at 10.0 s with lands 0.84 needs a recorded hit
            // between 10.82 and 10.90 s.
            foreach (var at in thrown.Where(at => at < clock - 0.8f))
                if (hurtAt.Where(h => h.At >= at + lands - 0.02f && h.At <= at + lands + 0.06f).ToList().Count == 0)
                    return Say($"    the swipe thrown at {at:0.0} s hurt nobody at its moment ({at + lands:0.0} s): the boss coiled and did not attack - blows landed [{string.Join(", ", hurtAt.Select(h => $"{h.At:0.0}-{h.By:0.0}"))}]");
            Console.WriteLine($"    {thrown.Count} swipes in a minute, each landing its {blow:0.#} at {lands:0.00} s into the clip");
        }

        // A player well past the ring and the swipe's reach is not thrown at.
        using (var stage = new Stage())
        {
            var feet = stage.Stand(0, 0);
            var boss = stage.Entities.SpawnAt(kind, feet, 1, true);
            boss.IsBoss = true;
            boss.Abilities.Add(MobSpecialAttack.TailSwipe.ToString());
            var player = new Player { Position = feet + new Vector3(V(12), 0, 0) };

            int thrown = 0;
            stage.Entities.MoveStarted += (_, move) => { if (move == MobSpecialAttack.TailSwipe) thrown++; };
            for (int i = 0; i < 2400; i++)
            {
                // Holding the boss in place keeps the player exactly twelve units of V away, so a
                // swipe here can only mean it reached past the ring.
                boss.PlaceFeet(feet);               // the boss stays on its spot, always
                player.Position = feet + new Vector3(V(12), 0, 0);
                player.Heal(player.MaxHealth);      // and not dying of it as the fixture ends
                stage.Entities.Update(Dt, player);
            }
            // Passes only when no swipe started in all 2400 steps.
            return thrown == 0 || Say($"    the boss threw {thrown} tail swipes at a player {12f:0} m away, past the ring: it coils and does nothing");
        }
    }

    /// <summary>
    /// The tail swipe's ring: the flat band about the head between its inner and outer radius,
    /// no taller than the swipe reaches. A captain standing in it is hurt and hurled away from
    /// the head; the same captain under god mode is neither hurt nor thrown.
    /// </summary>
    static bool TheTailSwipeRing()
    {
        // Ring bounds taken from SerpentMoves and EntityManager constants and passed through V,
        // the same way the probe points below are built.
        float inner = V(SerpentMoves.SwipeInnerMetres), outer = V(SerpentMoves.SwipeOuterMetres);
        float tall = V(EntityManager.SwipeTallMetres);
        // Together the four probes pass only if 1 < inner, inner < 6 < outer, outer < 12 and the
        // height limit is under 8, all with the head at the origin.
        if (SerpentMoves.InSwipeRing(Vector3.Zero, new Vector3(V(1), 0, 0), inner, outer, tall))
            return Say("    a point inside the ring, a metre from the head, is swept");
        if (!SerpentMoves.InSwipeRing(Vector3.Zero, new Vector3(V(6), 0, 0), inner, outer, tall))
            return Say("    a point in the ring, six metres from the head, is not swept");
        if (SerpentMoves.InSwipeRing(Vector3.Zero, new Vector3(V(12), 0, 0), inner, outer, tall))
            return Say("    a point past the ring, twelve metres from the head, is swept");
        if (SerpentMoves.InSwipeRing(Vector3.Zero, new Vector3(V(6), V(8), 0), inner, outer, tall))
            return Say("    a point eight metres above the ring is swept");
        // Runs the ordinary case first; && skips the god-mode run once the ordinary one has
        // failed.
        return Swiped(god: false) && Swiped(god: true);

        // One swipe at a captain six metres off, the boss held on its spot; true when the captain
        // is hurt and thrown outward, or, under god mode, neither.
        bool Swiped(bool god)
        {
            // A fresh stage per call, so the god-mode run starts from a new boss and a player at
            // full health.
            using var stage = new Stage();
            var feet = stage.Stand(0, 0);
            var boss = stage.Entities.SpawnAt(BossKind(1.05f, null), feet, 1, true);
            boss.IsBoss = true;
            boss.Abilities.Add(MobSpecialAttack.TailSwipe.ToString());
            var player = new Player { Position = feet + new Vector3(V(6), 0, 0) };
            // A thrownAt of -1 means no swipe yet; the handler keeps only the first swipe's start
            // time.
            float thrownAt = -1, clock = 0;
            stage.Entities.MoveStarted += (_, move) => { if (move == MobSpecialAttack.TailSwipe && thrownAt < 0) thrownAt = clock; };
            var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.TailSwipe)!;
            float before = player.Health, outward = 0;
            // GodMode is static on Player, so the earlier value is saved and put back in finally,
            // even if Update throws, leaving later checks unaffected.
            bool wasGod = Player.GodMode;
            Player.GodMode = god;
            try
            {
                // Runs until the first swipe's clip has played out, or a minute with none thrown.
                for (int i = 0; i < 3600 && (thrownAt < 0 || clock < thrownAt + clip.Duration + 0.2f); i++)
                {
                    clock = i * Dt;
                    // Without this the boss could move, and both the distance and the direction of
                    // the throw would drift.
                    boss.PlaceFeet(feet);
                    stage.Entities.Update(Dt, player);
                    // The player stands on the +X side of the head, so being hurled away shows up
                    // as positive X velocity. The largest value seen is kept.
                    outward = MathF.Max(outward, player.Velocity.X);
                }
            }
            finally { Player.GodMode = wasGod; }
            // No swipe at all fails before the hurt and throw tests are read.
            if (thrownAt < 0) return Say($"    {(god ? "under god mode " : "")}the boss threw no swipe at a captain in its ring");
            // Uses the same threshold as the first check, so small drops do not count as harm.
            bool hurt = before - player.Health > CrawlAllowedShare;
            bool hurled = outward > V(1);
            if (god)
                return !hurt && !hurled || Say($"    a captain nothing can hurt was {(hurt ? "hurt" : "")}{(hurt && hurled ? " and " : "")}{(hurled ? "thrown" : "")} by the swipe");
            return hurt && hurled || Say($"    the swipe {(hurt ? "hurt" : "did not hurt")} the captain in its ring and {(hurled ? "threw" : "did not throw")} him away");
        }
    }

    /// <summary>
    /// The venom fall marks twelve circles, one of them on the captain. The fountain's globs
    /// come down into the circles as the venom lands. The circles become puddles that poison
    /// whoever stands in them for fifteen seconds and spare a captain who stepped out. They
    /// are gone once the boss dies.
    /// </summary>
    static bool TheVenomFall()
    {
        using var stage = new Stage();
        // The snake boss that fires the clip; its Damage sets the expected blow further down.
        var boss = stage.Snake(stage.Stand(0, 0), 0, null);
        var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.VenomFall);
        if (clip == null) return Say("    no venom fall clip");
        var player = stage.Player;
        player.Position = stage.Stand(V(14), 0);
        // Starting from full health means any loss recorded later comes from the venom.
        player.Heal(player.MaxHealth);          // so what the fall does to anyone on it is the venom

        // The "fall" moment, falling back to 0.34 of Duration, is when the circles are marked. The
        // venom itself lands later, after the circles' warning.
        var lands = (clip.Moment("fall") ?? 0.34f) * clip.Duration;
        // Starts the clip directly instead of waiting for the boss to choose it, so the timing is
        // known.
        boss.Animation.Start(clip, player);
        // Stops 0.10 s past the marking, before any circle can land.
        for (float t = 0; t < lands + 0.10f; t += Dt)
            stage.Entities.Update(Dt, player);
        // As the messages here read the tuples: Item1 is the centre, Item2 the radius, Item3
        // whether it has landed, and Item4 the seconds left.
        var circles = stage.Entities.VenomZonesForChecks.ToList();
        var circle = V(3);
        if (circles.Count != 12) return Say($"    the first fall marked {circles.Count} circles, not {12}");
        // Every circle must still be unlanded and have a radius within 0.01 of V(3).
        if (circles.Any(z => z.Item3 || MathF.Abs(z.Item2 - circle) > 0.01f)) return Say("    a circle is landed already, or not the fall's radius");
        // At least one centre must lie within 0.5 of the player, measured with Flat.
        if (circles.Min(z => Flat(z.Item1, player.Position)) > 0.5f)
            return Say($"    no circle is on the captain: the nearest is {Metres(circles.Min(z => Flat(z.Item1, player.Position))):0.0} m away");
        // Every pair of circles must be at least 5.15 m apart, and every circle within 18.5 m of
        // the player.
        var spacing = 5.2f;
        for (int i = 0; i < circles.Count; i++)
        {
            // Each centre must sit one unit above FloorY, within CrawlAllowedShare.
            if (MathF.Abs(circles[i].Item1.Y - (stage.FloorY + 1)) > CrawlAllowedShare)
                return Say($"    circle {i} is not on the floor ({circles[i].Item1.Y:0.0} against {stage.FloorY + 1:0.0})");
            // A warning shorter than 1.7 s fails; the first wait below lasts the same 1.7 s.
            if (circles[i].Item4 < 1.7f) return Say($"    circle {i} warns for only {circles[i].Item4:0.0} s");
            for (int j = i + 1; j < circles.Count; j++)
                if (Metres(Flat(circles[i].Item1, circles[j].Item1)) < spacing - 0.05f)
                    return Say($"    circles {i} and {j} are {Metres(Flat(circles[i].Item1, circles[j].Item1)):0.0} m apart, under {spacing:0.0}");
            if (Metres(Flat(circles[i].Item1, player.Position)) > 18.5f)
                return Say($"    circle {i} is {Metres(Flat(circles[i].Item1, player.Position)):0.0} m from the captain, past the scatter's {18f:0}");
        }

        // The fountain's globs: how many were thrown, where and when each came down, and when
        // the circles turned to puddles.
        var flying = new Dictionary<Projectile, Vector3>(ReferenceEqualityComparer.Instance);
        // For each glob: the last position seen while it flew, and the clock at the first step it
        // was gone.
        var came = new List<(Vector3 At, float When)>();
        int launched = 0;
        // Continues from where the marking loop stopped.
        float clock = lands + 0.1f;
        float landedAt = -1f;
        // Called after every Update. It picks up new cosmetic hostile projectiles by reference,
        // follows their position, and when one leaves Projectiles records its last seen position
        // as where it came down. landedAt keeps the first clock at which any circle reports
        // landed.
        void Track()
        {
            clock += Dt;
            foreach (var p in stage.Entities.Projectiles)
                if (p.Cosmetic && p.Hostile && !flying.ContainsKey(p))
                {
                    flying[p] = p.Position;
                    launched++;
                }
            foreach (var p in flying.Keys.ToList())
            {
                if (stage.Entities.Projectiles.Contains(p)) flying[p] = p.Position;
                else { came.Add((flying[p], clock)); flying.Remove(p); }
            }
            if (landedAt < 0 && stage.Entities.VenomZonesForChecks.Any(z => z.Item3)) landedAt = clock;
        }

        var before = player.Health;
        // 1.7 s matches the shortest warning allowed, so any loss here would come before the
        // landing.
        for (float t = 0; t < 1.7f; t += Dt)
        {
            stage.Entities.Update(Dt, player);
            Track();
        }
        if (player.Health < before) return Say("    the captain was hurt before the venom landed");
        // A further 0.6 s, within which the venom is expected to land.
        for (float t = 0; t < 0.6f; t += Dt)
        {
            stage.Entities.Update(Dt, player);
            Track();
        }
        var landed = before - player.Health;
        if (launched < 12) return Say($"    the snake's fountain threw {launched} globs: it should be a fountain");
        var zonesNow = stage.Entities.VenomZonesForChecks.ToList();
        // A glob counts as inside a circle when its Flat distance to some centre is no more than
        // that circle's radius.
        var inCircles = came.Where(c => zonesNow.Any(z => Flat(z.Item1, c.At) <= z.Item2)).ToList();
        // With 15 globs launched, at least 9 must have come down; 80% of those must be in a
        // circle, and half must come down within 0.3 s of landedAt.
        if (came.Count < launched * 0.6f)
            return Say($"    only {came.Count} of the fountain's {launched} globs had come down by the time the venom landed");
        if (inCircles.Count < came.Count * 0.8f)
            return Say($"    only {inCircles.Count} of the {came.Count} globs that came down landed in a circle");
        if (landedAt < 0 || came.Count(c => MathF.Abs(c.When - landedAt) <= 0.3f) < came.Count * 0.5f)
            return Say($"    the globs did not come down with the venom: landed at {landedAt:0.00} s, they came down at {string.Join(", ", came.Select(c => c.When.ToString("0.0")).Take(12))} s");
        // Only globs still flying are checked here.
        if (stage.Entities.Projectiles.Any(p => p.Cosmetic && p.Hostile && p.Damage > 0f))
            return Say("    a fountain glob carries a blow of its own");
        // Expected blow: 0.9 × Damage. The check accepts 90% of it, so Damage 100 needs a loss of
        // at least 81.
        var blow = boss.Damage * 0.9f;
        if (landed < blow * 0.9f)
            return Say($"    the venom landed on the captain for {landed:0.#}, a blow of {blow:0.#}");

        circles = stage.Entities.VenomZonesForChecks.ToList();
        if (circles.Count != 12 || circles.Any(z => !z.Item3))
            return Say($"    after the landing {circles.Count(z => z.Item3)} of {circles.Count} circles are puddles");
        // Every puddle must have at least 14 s left.
        if (circles.Any(z => z.Item4 < 14f))
            return Say($"    a puddle lies only {circles.Min(z => z.Item4):0.0} s of {15f:0}");
        // The player is still on the circle marked on it, so it stands in a puddle.
        for (float t = 0; t < 1.5f; t += Dt) stage.Entities.Update(Dt, player);
        if (!player.ActiveStatuses.Contains(StatusKind.Poisoned))
            return Say("    the captain standing in a puddle is not poisoned");
        // Cleared before the move so poison left over from the puddle cannot be mistaken for new
        // poison.
        player.ClearAllStatuses();
        player.Position = stage.Stand(V(60), V(60));
        for (float t = 0; t < 1.5f; t += Dt) stage.Entities.Update(Dt, player);
        if (player.ActiveStatuses.Contains(StatusKind.Poisoned))
            return Say("    a captain far from every puddle is poisoned");

        // A fresh fall, and the captain steps to the spot farthest from every circle.
        stage.Entities.ClearVenomZones();
        boss.Animation.Start(clip, player);
        player.Position = stage.Stand(V(14), 0);
        player.Heal(player.MaxHealth);
        // lands + 0.5 s: the new circles are marked but still warning.
        for (float t = 0; t < lands + 0.5f; t += Dt) stage.Entities.Update(Dt, player);
        circles = stage.Entities.VenomZonesForChecks.ToList();
        var safe = player.Position;
        var farthest = 0f;
        // Raw grid along 0 to 300 and across −90 to 90 in steps of 10. It keeps the spot whose
        // nearest circle is farthest away.
        for (float along = 0; along <= 300; along += 10)
            for (float across = -90; across <= 90; across += 10)
            {
                var spot = stage.Stand(along, across);
                var nearest = circles.Min(c => Flat(c.Item1, spot));
                if (nearest > farthest)
                {
                    farthest = nearest;
                    safe = spot;
                }
            }
        // The spot must clear a circle's radius by V(2); otherwise the step-out case below would
        // test nothing.
        if (farthest < circle + V(2))
            return Say("    the fixture has no safe place to step to: the check proves nothing");
        player.Position = safe;
        before = player.Health;
        // Long enough to cover the landing of this fall.
        for (float t = 0; t < 2.5f; t += Dt) stage.Entities.Update(Dt, player);
        if (player.Health < before)
            return Say("    a captain who stepped out of every circle was hurt by the landing");

        // If the venom landed 2.0 s after marking, the puddles are about 14 s old after this wait,
        // and about 16.5 s old after the next 2.5 s.
        for (float t = 0; t < 13f; t += Dt) stage.Entities.Update(Dt, player);
        if (!stage.Entities.VenomZonesForChecks.Any())
            return Say("    the puddles dried before their fifteen seconds");
        for (float t = 0; t < 2.5f; t += Dt) stage.Entities.Update(Dt, player);
        if (stage.Entities.VenomZonesForChecks.Any())
            return Say($"    {stage.Entities.VenomZonesForChecks.Count()} puddles still lie after their fifteen seconds");

        // The venom goes with the boss.
        boss.Animation.Start(clip, player);
        // A third fall, so there are zones in place when the boss dies.
        for (float t = 0; t < lands + 0.2f; t += Dt) stage.Entities.Update(Dt, player);
        if (!stage.Entities.VenomZonesForChecks.Any())
            return Say("    a second fall marked nothing");
        // Ten times MaxHealth, enough to kill from any health. Two updates follow so the zones can
        // be removed on a later step.
        boss.ApplyDamage(boss.MaxHealth * 10f, Vector3.Zero, player);
        stage.Entities.Update(Dt, player);
        stage.Entities.Update(Dt, player);
        if (stage.Entities.VenomZonesForChecks.Any())
            return Say("    the boss is dead and its venom lies on");
        // Summary line; the counts are printed as literals.
        Console.WriteLine($"    {12} circles of {3f:0.0} m, one on the captain, landed for {landed:0.#}, puddles for {15f:0} s");
        return true;
    }

    /// <summary>
    /// Over two minutes the boss's first venom fall comes soon after the fight's opening. Falls
    /// keep their thirty-second wait, and the other moves still come between them. A boss hurt
    /// past its marks casts the falls it owes sooner. With nobody to fight, the boss forgets
    /// its count and its wait.
    /// </summary>
    static bool TheVenomFallComesFirst()
    {
        // A world with seed 4242, shared by every manager built in this check.
        var world = new VoxelWorld(null!, 4242);
        // A new temp directory named with a Guid, so no two runs share item files.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_fall_" + Guid.NewGuid()), true);
        var kind = BossKind(1.05f, null);
        var stand = new Vector3(200f, 612f, 200f);

        // A fight against a player in reach, with the moves the boss started and when.
        List<(float At, MobSpecialAttack Kind)> Fight(float seconds, Action<Mob, EntityManager, float>? hurt = null, Player? against = null)
        {
            // A fresh manager per fight, so move counts and waits start at zero.
            // SuppressWildSpawns keeps other mobs out.
            var manager = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
            var boss = manager.SpawnAt(kind, stand, 2, true);
            boss.Abilities.Add(MobSpecialAttack.VenomFall.ToString());
            boss.Abilities.Add(MobSpecialAttack.TailSwipe.ToString());
            boss.IsBoss = true;
            // By default the player stands six units of V away, inside the swipe's ring.
            var player = against ?? new Player { Position = stand + new Vector3(V(6), 0, 0) };
            var moves = new List<(float At, MobSpecialAttack Kind)>();
            float clock = 0;
            manager.MoveStarted += (_, move) => moves.Add((clock, move));
            for (; clock < seconds; clock += Dt)
            {
                // Per step the boss is pinned, the player healed, the optional hurt applied, and
                // only then the manager updated.
                boss.PlaceFeet(stand);
                player.Heal(player.MaxHealth);
                hurt?.Invoke(boss, manager, clock);
                manager.Update(Dt, player);
            }
            return moves;
        }

        var moves = Fight(120f);
        var falls = moves.Where(t => t.Kind == MobSpecialAttack.VenomFall).Select(t => t.At).ToList();
        Console.WriteLine($"    in two minutes: {falls.Count} venom falls (at {string.Join(", ", falls.Select(f => f.ToString("0.0")))} s) among {moves.Count} moves");
        if (falls.Count < 3)
            return Say($"    the boss threw {falls.Count} venom falls in two minutes: a fight owes at least three");
        // The first fall must come between 4 and 16 s into the fight.
        if (falls[0] < 4f)
            return Say($"    the first venom fall came at {falls[0]:0.0} s, inside the fight's opening of {4f:0} s");
        if (falls[0] > 16f)
            return Say($"    the first venom fall waited until {falls[0]:0.0} s: it has priority");

        // Each gap between falls must lie between 29.9 and 44 s. Above 44 s, the message lists the
        // moves that came in between.
        for (int i = 1; i < falls.Count; i++)
        {
            var waiting = falls[i] - falls[i - 1];
            if (waiting < 29.9f)
                return Say($"    two venom falls {waiting:0.0} s apart, inside its {30f:0} second wait");
            if (waiting > 44f)
                return Say($"    the next venom fall waited {waiting:0.0} s: other moves came before it ({string.Join(", ", moves.Where(t => t.At > falls[i - 1] && t.At < falls[i]).Select(t => t.Kind))})");
        }
        if (!moves.Any(t => t.Kind != MobSpecialAttack.VenomFall))
            return Say("    the boss threw nothing but venom falls");
        if (!moves.Any(t => t.Kind == MobSpecialAttack.TailSwipe))
            return Say("    the boss never threw its tail swipe in two minutes against a player in reach of it: it threw [" + string.Join(", ", moves.Select(t => $"{t.Kind}@{t.At:0}")) + "]");

        // Hurt to 64% at seven seconds and to 30% at twenty-two: the falls owed come sooner.
        var first = false;
        // Flags so each hit is dealt only once, on the first step at or past its time.
        var second = false;
        void Hurt(Mob boss, EntityManager manager, float at)
        {
            if (!first && at >= 7f)
            {
                first = true;
                // Deals Health − 0.64 × MaxHealth, which leaves 64% if the damage is applied in
                // full. With MaxHealth 1000 at full health, that is 360 damage, leaving 640.
                boss.ApplyDamage(boss.Health - boss.MaxHealth * 0.64f, Vector3.Zero, null!);
            }
            if (!second && at >= 22f)
            {
                second = true;
                boss.ApplyDamage(boss.Health - boss.MaxHealth * 0.30f, Vector3.Zero, null!);
            }
        }
        // A 48 s fight, long enough for three falls only if the owed ones come early.
        var hurtFalls = Fight(48f, Hurt).Where(t => t.Kind == MobSpecialAttack.VenomFall).Select(t => t.At).ToList();
        Console.WriteLine("    hurt to 64% at 7 s and to 30% at 22 s: venom falls at " + string.Join(", ", hurtFalls.Select(f => f.ToString("0.0"))) + " s");
        if (hurtFalls.Count < 3)
            return Say($"    a boss hurt to 30% in under a minute threw {hurtFalls.Count} venom falls, not three");
        // A second fall 29 s or more after the first means the 64% mark did not bring it sooner.
        if (hurtFalls.Count >= 2 && hurtFalls[1] - hurtFalls[0] >= 29f)
            return Say($"    hurt to 64% the boss waited {hurtFalls[1] - hurtFalls[0]:0.0} s for its second venom fall: it was owed");
        if (hurtFalls.Count >= 3 && hurtFalls[2] > 40f)
            return Say($"    hurt to 30% the boss's third venom fall came at {hurtFalls[2]:0.0} s");

        // With nobody in reach, the boss forgets what it owed and its wait.
        var mind = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
        var lone = mind.SpawnAt(kind, stand, 2, true);
        lone.Abilities.Add(MobSpecialAttack.VenomFall.ToString());
        lone.IsBoss = true;
        // Preloaded with a count and a wait, so the check can see both reset to zero.
        lone.FallCasts = 2;
        lone.FallWait = 20f;
        // Nine hundred units of V away, out of reach for the whole run.
        var far = new Player { Position = stand + new Vector3(V(900), 0, 0) };
        for (int i = 0; i < 120; i++)
        {
            lone.PlaceFeet(stand);
            mind.Update(Dt, far);
        }
        // Passes only if both values are back to zero after the 120 steps.
        return lone.FallCasts == 0 && lone.FallWait == 0f || Say($"    a boss with nobody to fight still counts {lone.FallCasts} falls and a wait of {lone.FallWait:0.0} s");
    }
}
