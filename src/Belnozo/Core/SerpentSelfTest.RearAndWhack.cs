using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core;

public static partial class SerpentSelfTest
{
    /// <summary>
    /// The boss's head, raised up onto its body when a player stands on a ledge above it:
    /// every bite begins and ends at the lifted head, strikes at the player's height, and
    /// lands only where the head can actually reach.
    /// </summary>
    private static bool TheSnakeRearsToBiteAPlayerOnALedge()
    {
        // No lift is exactly the head it has always struck from.
        if (!Near(SerpentMoves.RaisedBy(0), SerpentPose.Raised))
            return Say("    no lift is not the raised head");
        // A lift of three shares carries the head three shares higher.
        if (SerpentMoves.RaisedBy(3).Rise < SerpentPose.Raised.Rise + 2.9f)
            return Say("    a lift of three shares does not carry the head three shares higher");

        // The same four bites, lifted to a player's height: each begins at the raised head,
        // ends at the lifted one, strikes high above where it struck from, dives less
        // steeply and lunges no further.
        foreach (var style in Enumerable.Range(0, 4))
        {
            var rest = SerpentMoves.BitePose(style, 0, 3.6f, false, 0);
            var lifted = SerpentMoves.BitePose(style, 0, 3.6f, false, 3);
            if (!Near(rest, SerpentPose.Raised))
                return Say($"    the {SerpentMoves.BiteNames[style]} with no lift does not begin at the raised head");
            if (!Near(lifted, SerpentMoves.RaisedBy(3)))
                return Say($"    the {SerpentMoves.BiteNames[style]} does not begin at the lifted head");
            if (!Near(SerpentMoves.BitePose(style, 1, 3.6f, true, 3), SerpentMoves.RaisedBy(3)))
                return Say($"    the {SerpentMoves.BiteNames[style]} does not retreat to the lifted head");

            var wind = SerpentMoves.BitePose(style, 1, 3.6f, false, 0);
            var windLifted = SerpentMoves.BitePose(style, 1, 3.6f, false, 3);
            if (windLifted.Rise < wind.Rise + 2.9f)
                return Say($"    the {SerpentMoves.BiteNames[style]} strikes at rise {windLifted.Rise:0.00} for a lift of 3 over its {wind.Rise:0.00}: it does not come to the player's height");
            if (windLifted.Pitch <= wind.Pitch)
                return Say($"    the {SerpentMoves.BiteNames[style]} dives as steeply at a player on a ledge ({windLifted.Pitch:0.00}) as at one on the floor ({wind.Pitch:0.00})");
            if (MathF.Abs(windLifted.Lunge - wind.Lunge) > 0.001f)
                return Say($"    the lift changes how far the {SerpentMoves.BiteNames[style]} lunges");
        }

        // Through the server: floor, gallery, ledge - the head follows the player up as far
        // as it can rear, and no further.
        // The special moves are muted so the trace is the bites and the rearing and nothing else.
        var boss = BossKind(1.05f) with
        {
            SpecialAttacks = Array.Empty<MobSpecialAttack>(),
        };
        // The highest lift, in shares, the head may reach: 5.5 m over the snake's rise in metres,
        // floored at 0.1 so a kind with no rise cannot divide by zero. With a rise of 2.2 m that
        // is 2.5 shares.
        float expectedClimb = 5.5f / MathF.Max(0.1f, boss.Serpent.RiseMetres);
        foreach (var (where, floorY, mustReachHim) in new[]
        {
            ("on the floor", 0f, true), ("on a gallery 7 m up", 7f, true), ("on a ledge 14 m up", 14f, false),
        })
        {
            using var stage = new Stage();
            var at = stage.Stand(0, 0);
            var snake = stage.Entities.SpawnAt(boss, at, 1, true);
            snake.IsBoss = true;
            var high = at + new Vector3(V(2.5f), V(floorY), 0);
            var player = new Player { Position = high };
            int bites = 0;
            float topLift = 0;
            // How close the head was to the player's middle each time a bite landed.
            float closest = float.MaxValue;
            // 1200 ticks is the 20 s the messages report, which puts Dt at a sixtieth of a second.
            for (int tick = 0; tick < 1200; tick++)
            {
                float spent = player.Health;
                stage.Entities.Update(Dt, player);
                topLift = MathF.Max(topLift, snake.StrikeLift);
                // A bite is counted only when health falls by more than the crawl allowance, so
                // contact damage from the body crawling past is not taken for a bite.
                if (player.Health < spent - CrawlAllowedShare)
                {
                    bites++;
                    // Measured from the head's centre to the player's middle as the bite lands, so
                    // a bite from the body's reach would show here as a large distance.
                    closest = MathF.Min(closest, Metres(Vector3.Distance(snake.Body.Head.Centre, ((ICombatTarget)player).Position)));
                    // A fresh player after each bite keeps the trace going for the whole 20 s
                    // instead of ending at a death, and gives the next bite full health to be
                    // measured against.
                    player = new Player();
                }

                // Put back every tick, since the update may shove him and a new player starts with
                // no position.
                player.Position = high;
            }

            Console.WriteLine($"    {where}: {bites} bites in 20 s, the head's lift at most {topLift:0.00} shares, nearest the player's middle as a bite landed {(bites > 0 ? $"{closest:0.0} m" : "-")}");
            if (floorY == 0 && topLift > 0.05f)
                return Say($"    {where}: the head is lifted ({topLift:0.00} shares) for a player on the floor");
            if (!mustReachHim)
            {
                if (bites > 0)
                    return Say($"    {where}: bitten {bites} times by a head that cannot rear that high");
                // A ledge out of reach may still draw the head up, but never past the most it can
                // rear, with one crawl allowance of slack.
                if (topLift > expectedClimb + CrawlAllowedShare)
                    return Say($"    {where}: the head is lifted {topLift:0.00} shares, past the most it can rear ({expectedClimb:0.00})");
                continue;
            }

            if (bites < 2)
                return Say($"    {where}: bitten {bites} times in 20 s - the snake cannot reach a player standing there");
            // Two shares is the least lift that counts as following a player 7 m up; a head left
            // at its floor height fails here even when bites land.
            if (floorY > 0 && topLift < 2)
                return Say($"    {where}: the head lifted only {topLift:0.00} shares for a player {floorY:0} m up");
            if (closest > 2.5f)
                return Say($"    {where}: a bite landed with the head {closest:0.0} m from the player's middle: it hurt them from where it could not touch");
        }

        return true;
    }

    // A snake put into its chase, then laid out straight where it stands and left to settle.
    private static Mob StraightSnake(Stage stage, bool scripted = true)
    {
        // The scripted snake comes from the stage; the other is spawned from the boss kind so the
        // server's own choices drive it.
        var snake = scripted ? stage.Snake(stage.Stand(0, 0), 0) : stage.Entities.SpawnAt(BossKind(1.05f), stage.Stand(0, 0), 1, true);
        // Into its chase: the first few moments still move it.
        EntityManager.SetStateForChecks(snake, MobState.Chase);
        for (int i = 0; i < 40; i++)
            stage.Entities.Update(Dt, stage.Player);
        // Laid out straight where it stands, then settled.
        snake.Body.Reset(snake.Feet, snake.Facing, snake.Body.Size, true);
        for (int i = 0; i < 60; i++)
            stage.Entities.Update(Dt, stage.Player);
        return snake;
    }

    /// <summary>
    /// The tail whack's pose: it begins at rest, cocks back with the tail raised, lashes
    /// forward a whole turn round and ends on the floor. Its clip lands the whack during the
    /// lash, a snake playing the clip takes the same pose, and the body's tail swings up
    /// through the air and back while the pieces ahead of it stay put.
    /// </summary>
    private static bool TheTailWhackPoseAndBody()
    {
        // At the start: no whack, and the tail down.
        var cocked = SerpentMoves.TailWhackPose(0, 0);
        if (!Near(cocked, SerpentPose.Raised) || cocked.Whack != 0 || cocked.WhackLift != 0)
            return Say($"    the whack does not begin at rest: {cocked}");

        // At the top of the cock: the tail is pulled back and raised high.
        var wound = SerpentMoves.TailWhackPose(0.46f, 0);
        // At 0.46 of the clip the tail is cocked back about 0.12 of a turn and fully raised,
        // within a crawl allowance.
        if (MathF.Abs(wound.Whack - -0.12f) > CrawlAllowedShare || wound.WhackLift < 0.99f)
            return Say($"    the tail is not raised and cocked back at the top of the cock: {wound.Whack:0.00} turns, lift {wound.WhackLift:0.00}");

        // Through the lash the tail only ever comes forward.
        float lastBack = wound.Whack;
        // 0.58 to 0.78 is the lash; the upper bound 0.7801 lets float steps still reach 0.78.
        for (float t = 0.58f; t <= 0.7801f; t += CrawlAllowedShare)
        {
            var back = SerpentMoves.TailWhackPose(t, 0);
            if (back.Whack < lastBack - 0.0001f)
                return Say($"    the lash turns BACK at {t:0.00} of the clip ({lastBack:0.000} to {back.Whack:0.000})");
            lastBack = back.Whack;
        }

        var home = SerpentMoves.TailWhackPose(1, 0);
        if (MathF.Abs(home.Whack - 1) > 0.001f || home.WhackLift > 0.001f)
            return Say($"    the whack does not end with the tail a whole turn round and on the floor: {home.Whack:0.000} turns, lift {home.WhackLift:0.000}");

        // The clip's "whack" moment sits inside the lash, so the tail is passing when it lands.
        var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.TailWhack);
        if (clip is null) return Say("    no tail whack clip");
        float momentAt = clip.Moment("whack") ?? 0;
        // If the clip names no "whack" moment, 0 is used, which falls outside the lash and fails.
        if (momentAt is < 0.58f or > 0.78f)
            return Say($"    the clip lands the whack at {momentAt:0.00} of it, outside the lash ({0.58f:0.00} to {0.78f:0.00}): the tail is not passing");

        // A snake playing that same clip takes the whack's pose.
        var moment = Moment(MobState.Chase, 0, 0, 0, "tailwhack-mob", 0.5f, 3.6f);
        var channelled = SerpentMoves.PoseOf(in moment);
        if (MathF.Abs(channelled.Whack - SerpentMoves.TailWhackPose(0.5f, 0).Whack) > 0.0001f)
            return Say("    the pose of a snake playing the whack's clip is not the whack's pose");

        // Through the server, on a straight snake: the whip is the right length, its end
        // swings up and away from where it lay in the middle of the lash, and comes back after.
        using var stage = new Stage();
        var snake = StraightSnake(stage);
        var body = snake.Body;
        var lay = body.Pieces.Select(p => p.Feet).ToArray();
        int whips = body.WhackFrom;
        var pivot = body.WhackPivot;
        if (whips is < 1 || whips >= lay.Length)
            return Say($"    the whip starts at piece {whips} of {lay.Length}");
        float whipLength = Metres(body.WhackReach);
        // The whip is held to between 2 m and 5.5 m per unit of size plus 1.6 m, about one piece
        // more.
        if (whipLength < 2 || whipLength > 5.5f * body.Size + 1.6f)
            return Say($"    the whipping end of the tail is {whipLength:0.0} m long (it should be about {5.5f * body.Size:0.0}, a piece more at the most)");
        if (MathF.Abs(whipLength - Metres(Flat(lay[^1], pivot))) > 0.05f)
            return Say("    the whip's reach is not the distance of the tail's end from where it whips from");
        snake.Animation.Start(clip, stage.Player);
        // Sought to 10 ticks before 0.68 of the clip, so that the 10 updates after it bring the
        // tail to mid-lash.
        snake.Animation.SeekTo(MathF.Max(0, 0.68f * clip.Duration - 10 * Dt));
        // A moment into the channel.
        for (int i = 0; i < 10; i++) stage.Entities.Update(Dt, stage.Player);
        float throughX = Metres(Vector3.Distance(body.Pieces[^1].Feet, lay[^1]));
        float throughY = Metres(body.Pieces[^1].Feet.Y - lay[^1].Y);
        // Mid-lash the tail's end is at least 3 m from where it lay and 1.2 m up.
        if (throughX < 3)
            return Say($"    in the middle of the lash the tail's end is only {throughX:0.0} m from where it lay");
        if (throughY < 1.2f)
            return Say($"    in the middle of the lash the tail's end is only {throughY:0.0} m off the floor");
        // The pieces ahead of the whip stay where they lay.
        for (int i = 0; i < whips - 1; i++)
            if (Metres(Flat(body.Pieces[i].Feet, lay[i])) > 0.2f)
                return Say($"    piece {i}, ahead of the whip, moved {Metres(Flat(body.Pieces[i].Feet, lay[i])):0.00} m along the ground as the tail lashed");
        // The place the tail whips from does not move.
        if (Metres(Vector3.Distance(body.WhackPivot, pivot)) > 0.05f)
            return Say("    the place the tail whips from moved as it whipped");
        Console.WriteLine($"    mid-lash: the end of the tail {throughX:0.0} m from where it lay, {throughY:0.0} m up; the whip is {whipLength:0.0} m long from piece {whips} of {lay.Length}");
        snake.Animation.Stop();
        for (int i = 0; i < 120; i++) stage.Entities.Update(Dt, stage.Player);
        // After the clip stops and two seconds pass, each piece from the whip back must be within
        // 0.4 m of where it lay.
        for (int i = whips; i < lay.Length; i++)
            if (Metres(Vector3.Distance(body.Pieces[i].Feet, lay[i])) > 0.4f)
                return Say($"    piece {i} did not come back to where it lay: {Metres(Vector3.Distance(body.Pieces[i].Feet, lay[i])):0.00} m off");
        return true;
    }

    /// <summary>
    /// And it hits: in the disc the whack sweeps - the whip's reach and the pad - a player
    /// takes the powered blow and is thrown back and up; past it, untouchable, or in the air
    /// above it, not. A player at the head is never hit.
    /// </summary>
    private static bool TheTailWhackHurls()
    {
        using var stage = new Stage();
        var snake = StraightSnake(stage);
        var body = snake.Body;
        // The disc the whack sweeps is the whip's reach plus a pad of two sizes, both in metres.
        float discMetres = Metres(body.WhackReach) + 2 * body.Size;
        var pivot = body.WhackPivot;
        if (MathF.Abs(Metres(EntityManager.WhackDiscVoxels(body)) - discMetres) > CrawlAllowedShare)
            return Say($"    the whack sweeps a disc of {Metres(EntityManager.WhackDiscVoxels(body)):0.0} m: the whip's reach and the pad make {discMetres:0.0}");
        // The whack hits for 1.4 times the snake's damage and throws back at 24 m/s; a hit is
        // accepted within ten percent of the blow and at 60 percent of the throw.
        float hard = snake.Damage * 1.4f;
        float back = 24;

        foreach (var (name, metresFromTip, metresUp, untouchable, hurt) in new[]
        {
            ("in the disc", 3f, 0f, false, true),
            ("at the tail's own tip", Metres(body.WhackReach), 0f, false, true),   // the swing's end, a whip's length round from the cocking
            ("just inside the disc's edge", discMetres - 0.4f, 0f, false, true),
            ("past the disc", discMetres + 0.8f, 0f, false, false),
            ("in the disc but untouchable", 3f, 0f, true, false),
            ("over the disc, in the air", 3f, 9f, false, false),
        })
        {
            // Players are set along Z from the pivot; the head lies along X, so the player at the
            // head is checked apart.
            var player = new Player { Position = pivot + new Vector3(0, V(metresUp), V(metresFromTip)) };
            if (untouchable) player.GrantUntouchable(30);
            float had = player.Health;
            stage.Entities.TailWhackForChecks(snake, player);
            float lost = had - player.Health;
            float speed = player.Velocity.Z;
            if (!hurt)
            {
                if (lost > CrawlAllowedShare) return Say($"    {name}: hurt for {lost:0.#} by a whack that does not reach it");
                // Only a throw faster than 5 m/s counts as a throw here, so a small nudge is not
                // taken for a whack.
                if (player.Velocity.Z > V(5)) return Say($"    {name}: thrown back ({Metres(speed):0.#} m/s)");
                continue;
            }

            if (lost < hard * 0.9f || lost > hard * 1.1f)
                return Say($"    {name}: hurt for {lost:0.#}, the whack's blow is {hard:0.#} ({1.4f}x the snake's {snake.Damage:0.#})");
            if (player.Velocity.Z < V(back * 0.6f))
                return Say($"    {name}: thrown back only {Metres(speed):0.#} m/s - it should throw them back ({back:0} m/s)");
            if (player.Velocity.Y <= 0) return Say($"    {name}: thrown with no lift");
            Console.WriteLine($"    {name}: hurt {lost:0.#} of {hard:0.#}, thrown back {Metres(speed):0.#} m/s");
        }

        // At the head: the whip starts past it, so the head is never whacked.
        var over = new Player { Position = snake.Feet + new Vector3(V(2), 0, 0) };
        float overHad = over.Health;
        stage.Entities.TailWhackForChecks(snake, over);
        if (over.Health < overHad - CrawlAllowedShare) return Say("    a player at the snake's head was hurt by the whack of its tail");

        // The tail whack is the snake's alone: the player has no tail to play it with.
        if (SpecialMoves.ClipFor(MobSpecialAttack.TailWhack) is not null) return Say("    the tail whack is a clip the player can play");
        return true;
    }

    /// <summary>
    /// The player hammering the snake's tail: blows beside the tail's end score on it and
    /// bring a whack that lands at its moment; blows beside the head or far from the tail
    /// do not. The score drains between blows, and the whack waits its turn before it
    /// comes round again.
    /// </summary>
    private static bool ThePlayerAtTheTailIsWhacked()
    {
        // Where the player stands to hit: beside the tail's end, beside the head, and far past the tail.
        Vector3 BesideTheTail(Mob on) => on.Body.Pieces[^1].Feet + new Vector3(0, 0, V(2.5f));
        Vector3 BesideTheHead(Mob on) => on.Feet + new Vector3(V(2.5f), 0, 0);
        Vector3 FarFromTheTail(Mob on) => on.Body.Pieces[^1].Feet + new Vector3(0, 0, V(20));

        var kind = BossKind(1.05f);

        // Three blows beside the tail's end bring a whack, soon, and the whack's own blow
        // lands at the clip's "whack" moment.
        var (back, blows, blow, note) = PlaysATailWhackOut(kind, BesideTheTail, (tick, _) => tick is 6 or 12 or 18, 6f);
        if (back.Count == 0) return Say($"    three blows from beside the tail's end brought no whack ({note})");
        if (back[0] > 1.5f) return Say($"    the whack began {back[0]:0.0} s after the third blow: a snake that answers late");
        var whackClip = SpecialMoves.CreatureClipFor(MobSpecialAttack.TailWhack)!;
        // The blow lands at the clip's start plus its "whack" moment times its length; 0.68 is
        // used when the clip names none.
        float deliveredAt = back[0] + (whackClip.Moment("whack") ?? 0.68f) * whackClip.Duration;
        // A landed blow counts only at 90 percent of the whack's blow or more and within a quarter
        // second of that moment.
        if (blows.Where(w => w.Item2 >= blow * 0.9f && MathF.Abs(w.Item1 - deliveredAt) < 0.25f).ToList().Count == 0)
            return Say($"    the whack began at {back[0]:0.00} s and hurt nobody at its moment ({deliveredAt:0.00} s): blows landed [{string.Join(", ", blows.Select(w => $"{w.Item2:0}@{w.Item1:0.00}"))}] ({note})");
        Console.WriteLine($"    three blows at 0.1-0.3 s: the whack began at {back[0]:0.00} s and landed its {blow:0.#} at {deliveredAt:0.00} s");

        // Blows from beside the head, or from far past the tail, bring no whack.
        foreach (var (name, on) in new (string, Func<Mob, Vector3>)[]
        {
            ("blows from beside the head", BesideTheHead),
            ("blows from far from the tail", FarFromTheTail),
        })
        {
            var away = PlaysATailWhackOut(kind, on, (tick, _) => tick % 6 == 0, 8f).Item1;
            if (away.Count > 0) return Say($"    {name} brought a tail whack at {away[0]:0.0} s");
        }

        // The score itself, on a straight snake.
        using (var s = new Stage())
        {
            var mob = StraightSnake(s);
            var body = mob.Body;
            // The score a whack is owed at: three blows beside the tail's end must reach it, and
            // the tests below must stay under it.
            float needed = 2.5f;
            var player = new Player { Position = body.Pieces[^1].Feet + new Vector3(0, 0, V(2.5f)) };
            var lap = new Player { Position = mob.Feet + new Vector3(V(2.5f), 0, 0) };
            var player1 = new Player { Position = body.Pieces[^1].Feet + new Vector3(0, 0, V(20)) };

            // Blows alternately at the tail and the head never reach the score a whack is owed at.
            for (int i = 0; i < 12; i++)
            {
                mob.ApplyDamage(1, Vector3.Zero, i % 2 == 0 ? player : lap);
                if (mob.TailFocus >= needed) return Say($"    blows alternately at the tail and the head scored {mob.TailFocus:0.0} after {i + 1}: the whack is owed at {needed:0.0}");
            }

            // Blows from far past the tail score nothing.
            mob.TailFocus = 0;
            for (int i = 0; i < 12; i++) mob.ApplyDamage(1, Vector3.Zero, player1);
            if (mob.TailFocus > CrawlAllowedShare) return Say($"    twelve blows from {20:0} m from the place the tail whips from scored {mob.TailFocus:0.0}");

            // Three blows beside the tail's end are enough.
            mob.TailFocus = 0;
            for (int i = 0; i < 3; i++) mob.ApplyDamage(1, Vector3.Zero, player);
            if (mob.TailFocus < needed) return Say($"    three blows from beside the tail's end scored {mob.TailFocus:0.0}: the whack is owed at {needed:0.0}");

            // It drains with the seconds between hits: two hits, five seconds, and a third
            // does not add up to a whack owed.
            mob.TailFocus = 0;
            mob.ApplyDamage(1, Vector3.Zero, player);
            mob.ApplyDamage(1, Vector3.Zero, player);
            // 300 ticks is the five seconds the score drains through between the second blow and
            // the third.
            for (int i = 0; i < 300; i++) s.Entities.Update(Dt, s.Player);
            mob.ApplyDamage(1, Vector3.Zero, player);
            if (mob.TailFocus >= needed) return Say($"    two blows, five seconds, and a third scored {mob.TailFocus:0.0}: the score does not drain");
        }

        // And the whack comes round again, but not at once: a player hammering the end of
        // the tail for 18 s is whacked at least twice, about seven seconds apart.
        var repeat = PlaysATailWhackOut(kind, BesideTheTail, (tick, _) => tick % 6 == 0 && tick >= 6, 18f).Item1;
        if (repeat.Count < 2) return Say($"    a player hammering the tail for 18 s was whacked {repeat.Count} time(s): the whack comes round again");
        float spacing = repeat[1] - repeat[0];
        // 6.95 s, a little under seven, allows for a tick's rounding in when each whack begins.
        if (spacing < 6.95f) return Say($"    the second whack began {spacing:0.0} s after the first: it waits {6.95f:0} s");
        Console.WriteLine($"    a player hammering the tail: whacks at [{string.Join(", ", repeat.Select(s => $"{s:0.0}"))}] s - {spacing:0.0} s between the first two");
        return true;
    }

    /// <summary>
    /// What a person on another machine sees of the boss, end to end: the server's mob
    /// through its client's puppet, pose by pose. The rearing and the whack should match
    /// on both sides - a drift here is a snake that strikes where another was watching.
    /// </summary>
    private static bool AClientSeesTheRiseAndTheWhack()
    {
        using var stage = new Stage();
        // The boss built from the same library the client reads its kind from.
        var library = Library();
        var boss = BossKind(1.05f, library);
        var fleet = stage.Entities;
        var at = stage.Stand(0, 0);
        var snake = stage.Snake(at, 0, boss);
        // The puppet takes the same NetId, so the pose it is given is known to be this mob's.
        snake.NetId = 9;
        var kind = RemoteMobs.KindOf(library, new MobAppeared { NetId = 9, Design = "grid_serpent", Name = "The Core Serpent", HeightMetres = boss.HeightMetres, WidthMetres = boss.WidthMetres, Feet = at });
        var puppet = new Mob(kind, at, 1, new Random(9)) { NetId = 9, IsPuppet = true, Facing = 0 };
        void Frames(int count)
        {
            // Each frame the server updates, then the puppet applies the pose it sent, so the
            // puppet runs one step behind on the same clock.
            for (int i = 0; i < count; i++) { fleet.Update(Dt, stage.Player); puppet.ApplyNet(Through(snake.NetPose()), Dt); }
        }
        // Committed to the chase first, the way a mob already playing is put onto the wire.
        EntityManager.SetStateForChecks(snake, MobState.Chase);
        // A moment to settle like for like.
        Frames(100);

        // A gallery 7 m up: the snake rears toward him.
        stage.Player.Position = snake.Feet + new Vector3(V(2.5f), V(7), 0);
        Frames(90);
        if (snake.StrikeLift < 2)
            return Say($"    the server's snake carries its head only {snake.StrikeLift:0.00} shares up for a player on a gallery 7 m up");
        if (MathF.Abs(snake.StrikeLift - puppet.StrikeLift) > 0.15f)
            return Say($"    the server lifts the head {snake.StrikeLift:0.00} shares, the client's puppet {puppet.StrikeLift:0.00}");
        // Heights are taken from each one's own feet, so any difference in where they stand does
        // not count.
        float highSide = Metres(snake.Body.Head.Feet.Y - snake.Feet.Y), seen = Metres(puppet.Body.Head.Feet.Y - puppet.Feet.Y);
        if (MathF.Abs(highSide - seen) > 0.5f) return Say($"    the server's head stands {highSide:0.0} m up, the client's {seen:0.0} m");

        // Far across, and the head comes back down.
        stage.Player.Position = stage.Stand(-60, 90);
        Frames(90);
        // The puppet is allowed 0.15 shares against the server's 0.05, as it is eased toward the
        // pose it was sent.
        if (snake.StrikeLift > 0.05f || puppet.StrikeLift > 0.15f)
            return Say($"    the head did not come down when the player did: {snake.StrikeLift:0.00}, the puppet's {puppet.StrikeLift:0.00}");
        Console.WriteLine($"    the head {highSide:0.0} m up on the server, {seen:0.0} m up on the client");

        // And the whack, at spread moments of it: the client's puppet must agree with the
        // server's wherever it is in it, the tail a little more loosely late in the lash.
        var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.TailWhack);
        // Each pair is a place in the clip and how far apart the tails may be there; mid-lash at
        // 0.68 the tail moves fastest, so a frame's lag is widest there.
        foreach (var (at2, tolerance) in new[] { (0.30f, 1.5f), (0.50f, 1.5f), (0.68f, 12f), (0.85f, 6f) })
        {
            // 1/3 s lets the move start on both sides and the packet come through.
            snake.Animation.Start(clip!, stage.Player);
            // Sought 20 ticks early, so the 20 frames bring both sides to that place in the clip.
            snake.Animation.SeekTo(MathF.Max(0, at2 * clip!.Duration - 20 * Dt));
            Frames(20);
            if (puppet.Animation.Clip?.Id != clip.Id)
                return Say($"    the client's puppet is not playing {clip.Id}");
            var serverOfIt = snake.SerpentPoseNow();
            var puppeted = puppet.SerpentPoseNow();
            if (!Near(serverOfIt, puppeted, 0.05f) || MathF.Abs(serverOfIt.Whack - puppeted.Whack) > 0.12f || MathF.Abs(serverOfIt.WhackLift - puppeted.WhackLift) > 0.12f)
                return Say($"    the whack at {at2:0.00}: the server's pose {serverOfIt}, the client's {puppeted}");
            // And the body itself: the heads and the tails' ends in the same places.
            float heads = Vector3.Distance(snake.Body.Head.Feet, puppet.Body.Head.Feet);
            float tails = Vector3.Distance(snake.Body.Pieces[^1].Feet, puppet.Body.Pieces[^1].Feet);
            if (Metres(heads) > 0.6f || Metres(tails) > tolerance)
                return Say($"    the whack at {at2:0.00}: the heads are {Metres(heads):0.00} m apart, the tails {Metres(tails):0.00} m");
            snake.Animation.Stop();
            // A second after each stop lets both bodies settle before the next place is tried.
            Frames(60);
        }
        return true;
    }
}
