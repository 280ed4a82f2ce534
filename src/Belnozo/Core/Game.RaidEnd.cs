using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>The map the mayor casts: opened on the town's standing once the stage has settled, and
    /// the raid goes on to the mayor's talk when the player closes it.</summary>
    private void TickRaidMap(RaidRun run)
    {
        if (!run.Mapped)
        {
            // The map waits until the stage has run 0.8 s, the player is back on the play screen
            // and no story scene is playing, so it never opens over another screen or a cutscene.
            if (run.InStage < 0.8f || _screen != Screen.None || StoryScenePlaying)
                return;
            OpenScreen(Screen.Map);
            if (run.Town is var (tx, tz, _)) _map.ShowTown(tx, tz);
            _map.Lesson = ("TOWN STANDING", Raid.StandingLines);
            // Set once the map is opened; from then on each tick only waits for the player to
            // close the map.
            run.Mapped = true;
            Console.WriteLine("Quest: the map open on " + (run.Town?.Item3 ?? "the town") + "'s standing.");
            return;
        }
        if (_screen == Screen.Map)
            return;
        // The standing lesson is cleared before moving on, so a later map opening shows no stale
        // lesson.
        _map.Lesson = null;
        run.Enter(RaidStage.More);
    }
    /// <summary>The end of the raid - the mayor's talk after the map, then the raid is finished.</summary>
    private void TickRaidMore(RaidRun run, float dt)
    {
        if (_cutscene is not { Name: "raid_more" } cutscene)
        {
            // Beat 0 means the talk has not been opened yet; the mayor must still be among the
            // town's villagers, otherwise the raid ends without the talk.
            if (run.Beat <= 0 && run.MayorVillager is { } man && _villagers.Contains(man))
            {
                if (_screen != Screen.None || ModalOpen)
                    return;
                var toSelf = man.Feet - _player.Position;
                // The facing is only set when the mayor is more than 0.1 m away on the flat,
                // because Atan2 of a near-zero offset gives an arbitrary angle.
                if (toSelf.X * toSelf.X + toSelf.Z * toSelf.Z > 0.01f)
                    _storyFacing = MathF.Atan2(toSelf.Z, toSelf.X);
                var scene = OpenCutscene("raid_more");
                scene.Pose = RaidTalkShot(man);
                scene.Subject = man.Eye;
                scene.Talk = MayorTalk(man, LeatherStone.AfterTheMapLines(MayorName(man)));
                // The unanswered clock is reset before the talk opens so it counts only this
                // talk's silence.
                run.Unanswered = 0f;
                run.NextBeat();
                Console.WriteLine("Quest: the mayor goes on - leather, and a weaponsmith in another town.");
                return;
            }
            // No mayor to talk to: the raid simply ends.
            _storyFacing = null;
            FinishTheRaid(run);
            return;
        }
        if (cutscene.Talk is { } talk)
        {
            // The clock goes through a local because a property cannot be passed by ref.
            float unanswered = run.Unanswered;
            Incident.MoveOnUnanswered(ref unanswered, talk, dt);
            run.Unanswered = unanswered;
        }
        // A talk that is missing or not yet over keeps the cutscene open; only a finished talk
        // ends the raid.
        if (cutscene.Talk is not { Over: true })
            return;
        cutscene.Close();
        _storyFacing = null;
        FinishTheRaid(run);
    }
    /// <summary>The raid told out: the raid quest completed, its rewards handed out, and
    /// LEATHER AND STONE begun.</summary>
    private void FinishTheRaid(RaidRun run)
    {
        _quests.Complete("survive_the_raid", false);
        _quests.Finish();
        _questCards.AddRewards(run.Told);
        // The rewards are cleared once handed out, so a second finish pays nothing again, and
        // TickRaidWon waits for this list to be empty before the raid is Done.
        run.Told.Clear();
        BeginLeatherAndStone();
        // The music hushed during the raid is let play again here.
        _music.Hushed = false;
        run.Enter(RaidStage.Won);
        Console.WriteLine("Quest: RELENTLESS complete - LEATHER AND STONE next.");
    }
    /// <summary>Sweeps the road of the raid's people - the runners, the guards, the taken townsfolk
    /// (handed back to the town as villagers) and the girl - and forgets the downed, the bound and the shocked.</summary>
    private void ClearTheField(RaidRun run)
    {
        foreach (var mob in run.Fled)
            _entities.Dismiss(mob);
        run.Fled.Clear();
        foreach (var guard in run.Guards)
            _entities.Dismiss(guard);
        run.Guards.Clear();
        // Each taken townsperson's mob is dismissed and the villager put back, without adding a
        // villager that is already in the town.
        foreach ((Mob mob, Villager man) in run.Townsfolk)
        {
            _entities.Dismiss(mob);
            if (!_villagers.Contains(man))
                _villagers.Add(man);
        }
        run.Townsfolk.Clear();
        if (run.Girl is { } girl)
            _entities.Dismiss(girl);
        // The girl is dropped from the run even when she had no entity to dismiss.
        run.Girl = null;
        run.Downed.Clear();
        run.Bound.Clear();
        run.Shocked.Clear();
    }
    /// <summary>Dismisses the mayor's mob and hands him back to the town as a villager, so he can be
    /// talked to again.</summary>
    private void BringTheMayorHome(RaidRun run)
    {
        if (run.Mayor is { } mob)
            _entities.Dismiss(mob);
        run.Mayor = null;
        // The villager is only added when absent, so calling this twice never lists the mayor
        // twice.
        if (run.MayorVillager is { } man && !_villagers.Contains(man))
            _villagers.Add(man);
    }
    /// <summary>"Skip the fight": the field is cleared, the mayor brought home, and the raid goes
    /// straight on to the map.</summary>
    private void SkipToTheMap(RaidRun run)
    {
        // The field is cleared before the mayor comes home, so no raid mob stays behind when the
        // map opens.
        ClearTheField(run);
        BringTheMayorHome(run);
        _storyFacing = null;
        run.Enter(RaidStage.Map);
    }
    /// <summary>After the fight: the runners scatter off the world edge, the townsfolk and the mayor go
    /// home, the guards turn back out of the gates - and once all are gone, the raid is done.</summary>
    private void TickRaidWon(RaidRun run, float dt)
    {
        // The runners drain off the world edge.
        foreach (var mob in run.Fled.ToList())
        {
            // Each runner heads straight away from the gathering place, aiming 10 m past its own
            // feet.
            var outward = WrenScene.Flat(mob.Feet - run.Middle);
            mob.SprintBlend = 1f;
            mob.Stalk(_world, mob.Feet + outward * V(10f), V(5.2f), dt);
            // A runner is dismissed once more than 30 m from the player, once the stage has run 9
            // s, or when dead, so none can linger.
            if (WolfPack.FlatMetres(mob.Feet, _player.Position) > 30f || run.InStage > 9f || !mob.IsAlive)
            {
                _entities.Dismiss(mob);
                run.Fled.Remove(mob);
            }
        }
        // The townsfolk go home - each to where he or she was taken.
        foreach ((Mob mob, Villager man) in run.Townsfolk.ToList())
        {
            // A townsperson walks back until within 0.8 m of his villager's spot; after 25 s in
            // the stage he is sent home wherever he stands.
            if (WolfPack.FlatMetres(mob.Feet, man.Feet) > 0.8f && run.InStage < 25f)
            {
                mob.SprintBlend = 0f;
                mob.Stalk(_world, man.Feet, V(1.6f), dt);
            }
            else
            {
                _entities.Dismiss(mob);
                if (!_villagers.Contains(man))
                    _villagers.Add(man);
                run.Townsfolk.Remove(mob);
            }
        }
        // The mayor walks back to his villager's spot.
        if (run.Mayor is { } mayor && run.MayorVillager is { } mayorMan)
        {
            // Same rule as the townsfolk: within 0.8 m, or after 25 s, the mayor is swapped back
            // to his villager.
            if (WolfPack.FlatMetres(mayor.Feet, mayorMan.Feet) > 0.8f && run.InStage < 25f)
                mayor.Stalk(_world, mayorMan.Feet, V(1.4f), dt);
            else
            {
                _entities.Dismiss(mayor);
                if (!_villagers.Contains(mayorMan)) _villagers.Add(mayorMan);
                run.Mayor = null;
            }
        }
        foreach (var guard in run.Guards.ToList())
        {
            // Each guard heads for the nearest way in and then 10 m out along it; with no ways the
            // goal is his own feet, so he stands still.
            var gateB = run.Ways.Count > 0
                ? run.Ways.MinBy(w => WolfPack.FlatMetres(w.At, guard.Feet))
                : default;
            var goal = run.Ways.Count > 0 ? gateB.At + gateB.Out * V(10f) : guard.Feet;
            guard.Stalk(_world, goal, V(IsleJumpSnap), dt);
            // Guards go once 45 m from the player or after 60 s in the stage.
            if (WolfPack.FlatMetres(guard.Feet, _player.Position) > 45f || run.InStage > 60f)
            {
                _entities.Dismiss(guard);
                run.Guards.Remove(guard);
            }
        }
        // Done only when every group is gone and the rewards have been paid; until then the stage
        // keeps ticking.
        if (run.Fled.Count == 0 && run.Townsfolk.Count == 0 && run.Mayor is null && run.Guards.Count == 0
            && run.Told.Count == 0)
        {
            run.Enter(RaidStage.Done);
            Console.WriteLine("Quest: the raid's people are all home.");
        }
    }
    /// <summary>Chooses the three ways in off the town's own layout, and the gathering place.</summary>
    private void ChooseTheWays(RaidRun run)
    {
        // Without a known town middle, the player's position stands in as the well.
        var well = TownMiddle(run.Town) ?? _player.Position;
        run.Well = well;
        run.Ways.Clear();
        SettlementSite? home = run.Town is var (hx, hz, _) ? _world.Generator.Settlements.SiteAt(hx, hz) : null;
        SettlementLayout? layout = home is { } hs ? SettlementLayouts.LayoutOf(hs) : null;
        // Without a settlement site the half-street falls back to 40 m.
        float halfStreet = home is { } hs2 ? hs2.Radius * HowlSpinSeconds : V(40f);
        var ways = Raid.WaysOf(layout);
        foreach ((Vector2 off, string kind) in Raid.ThreeWays(ways, halfStreet))
        {
            var flat = new Vector3(off.X, 0f, off.Y);
            var at = well + flat;
            // Each way's height is taken from the surface at that column, searched from the well's
            // height.
            at.Y = SurfaceTopAt(at.X, at.Z, well.Y);
            run.Ways.Add(new RaidWay(at, Vector3.Normalize(flat), kind));
        }
        run.Middle = GatheringPlace(run);
        // The look points from the gathering place to the first way; if the two coincide, the
        // way's own outward direction is used instead.
        run.Look = WrenScene.Flat(run.Ways[0].At - run.Middle);
        if (run.Look.LengthSquared() < 1e-4f) run.Look = run.Ways[0].Out;
        Console.WriteLine("Quest: " + (run.Town?.Item3 ?? "the town") + "'s ways in - "
            + string.Join("; ", run.Ways.Select(w => $"a {w.Kind} {WolfPack.FlatMetres(w.At, well):F0} m from the well"))
            + $" (its layout: {layout?.Id ?? "none"}); gathered {WolfPack.FlatMetres(run.Middle, well):F0} m off the well.");
    }
    /// <summary>The gathering place is MEASURED, not chosen: of the candidate spots between the well
    /// and the gate, the first where every spot stands is where the players stand; a place that never
    /// stands whole between the well and the gate is reported, and the best of them is used.</summary>
    private Vector3 GatheringPlace(RaidRun run)
    {
        // The search runs along the line from the well to the first way, falling back to that
        // way's outward direction when the way sits on the well.
        var toward = WrenScene.Flat(run.Ways[0].At - run.Well);
        if (toward.LengthSquared() < 1e-4f) toward = run.Ways[0].Out;
        // The aside vector is the toward direction turned a quarter turn on the flat, for the
        // sideways offsets.
        var aside = new Vector3(-toward.Z, 0f, toward.X);
        Vector3 best = run.Well + toward * V(6f);
        // A score of -1 lets the first loaded candidate become the best even when none of its
        // spots stand.
        int bestScore = -1;
        for (float ahead = 6f; ahead <= WordPixelMetres; ahead++)
            foreach (float side in Raid.GatherAside)
            {
                var candidate = run.Well + toward * V(ahead) + aside * V(side);
                // Unloaded columns are skipped so no surface is measured in terrain that is not
                // there.
                if (!_world.IsLoaded((int)MathF.Floor(candidate.X), (int)MathF.Floor(run.Well.Y), (int)MathF.Floor(candidate.Z)))
                    continue;
                candidate.Y = SurfaceTopAt(candidate.X, candidate.Z, run.Well.Y);
                var look = WrenScene.Flat(run.Ways[0].At - candidate);
                if (look.LengthSquared() < 1e-4f)
                    continue;
                int stands = GatheringStands(run, candidate, look);
                // Eight is every spot: two markers, the player and five guard spots, so a whole
                // place ends the search at once.
                if (stands == 8)
                    return candidate;
                if (stands > bestScore)
                {
                    best = candidate;
                    bestScore = stands;
                }
            }
        // If no candidate was loaded, the best is still the point 6 m toward the gate.
        Console.WriteLine($"Quest: no gathering place stands whole between the well and the gate - the best has {bestScore} of {8}.");
        return best;
    }
    /// <summary>How many of the spots the raid walks on are dry, standable and openly visible - the
    /// markers, the player's spot, and the five the guards walk to.</summary>
    private int GatheringStands(RaidRun run, Vector3 c, Vector3 look)
    {
        var (markA, markB, player) = Raid.Gathered(c, look);
        var spots = new List<Vector3> { markA, markB, player };
        for (int i = 0; i < 5; i++)
            spots.Add(Raid.GuardSpot(c, look, i));
        // The guard kind gives the body size checked at each spot; with no kind resolved, the
        // standing-clear check is skipped.
        var wardenKind = _entities.ResolveNamed("town_guard") ?? WrenKind;
        int good = 0;
        foreach (var spot in spots)
        {
            if (!Raid.OffTheWell(spot, run.Well) || IsWetAt(spot.X, spot.Z))
                continue;
            var ground = spot;
            // The ground is searched from 1 m above the gathering height, and a spot more than the
            // allowed step above or below it does not count.
            ground.Y = SurfaceTopAt(ground.X, ground.Z, c.Y + V(1f));
            if (MathF.Abs(ground.Y - c.Y) > V(GrabBegins))
                continue;
            if (wardenKind is not null && !StoryFooting.StandsClear(_world, ground, wardenKind.Width, wardenKind.Height))
                continue;
            if (OpenSky(ground))
                good++;
        }
        return good;
    }
    /// <summary>A measured free-standing spot near the gathering place for a guard or a runner: rings
    /// around it, off the well, loaded, dry, standable, openly visible - or none.</summary>
    private Vector3? RaidGround(RaidRun run, Vector3 near, float upTo)
    {
        var guardKind = _entities.ResolveNamed("town_guard") ?? WrenKind;
        // The search walks outward in rings; radius 0 tries the centre alone, larger rings try at
        // least 8 seats, or two per unit of radius.
        for (float radius = 0f; radius <= upTo; radius += IsleJumpSnap)
        {
            int seats = radius < 0.1f ? 1 : Math.Max(8, (int)(radius * 2f));
            for (int s = 0; s < seats; s++)
            {
                float f = s * MathF.Tau / seats;
                var candidate = near + new Vector3(MathF.Cos(f), 0f, MathF.Sin(f)) * V(radius);
                if (!Raid.OffTheWell(candidate, run.Well)
                    || !_world.IsLoaded((int)MathF.Floor(candidate.X), (int)MathF.Floor(near.Y), (int)MathF.Floor(candidate.Z))
                    || IsWetAt(candidate.X, candidate.Z))
                    continue;
                candidate.Y = SurfaceTopAt(candidate.X, candidate.Z, near.Y);
                if (guardKind is not null && !StoryFooting.StandsClear(_world, candidate, guardKind.Width, guardKind.Height))
                    continue;
                if (OpenSky(candidate))
                    return candidate;
            }
        }
        // Null when no ring up to the limit has a dry, loaded, clear spot under open sky.
        return null;
    }

    /// <summary>The raid's song meter over the fight, and the blackout while the player is dying or reviving.</summary>
    private void DrawRaidMeter(int w, int h)
    {
        if (_raid is not { } run)
            return;
        // The meter is drawn only while fighting on the play screen and not dying.
        if (_screen == Screen.None && run.Dying < 0f && run.Stage == RaidStage.Fight)
        {
            var song = run.Stage == RaidStage.Won ? run.InStage : 0f;
            // The meter fades in over the first 0.6 s of the fight.
            float strength = Math.Clamp(run.FightClock / 0.6f, 0f, 1f)
                * Math.Clamp(4f - song, 0f, 1f);
            if (strength > 0f)
                DrawOutrun(_widgets.Ui, w, Ambush.Meter(RaidSongSeconds(run), RaidSongLength(run), run.Stage == RaidStage.Won), strength, _elapsed,
                    "SURVIVE THE RAID");
        }
        // The blackout is drawn on any stage, so dying and reviving darken the screen even after
        // the fight.
        float dimness = Ambush.Blackout(run.Dying, run.Reviving, IntroTuning.Current);
        if (dimness > 0f)
            _widgets.Ui.Rect(0, 0, w, h, new Vector4(0f, 0f, 0f, dimness));
    }

    /// <summary>Where the wreck's chest lands: among the wreck's pieces if there is room, else inland
    /// of the landfall - and the rotation facing the landfall.</summary>
    private (Vector3, int) WreckChestSpot(LandfallSite site, IReadOnlyList<(Vector3, float, float, bool)> rests)
    {
        Vector3 spot;
        if (WreckChest.AmongPieces(rests, site.Rest, IsWetAt, WorldScale.ToVoxels(2.5f)) is { } among)
        {
            spot = among;
            spot.Y = SurfaceTopAt(among.X, among.Z, site.Rest.Y);
        }
        else
        {
            var inland = new Vector3(-site.Seaward.X, 0f, -site.Seaward.Z);
            // A zero seaward direction falls back to +X so the normalise never divides by zero.
            inland = inland.LengthSquared() > 1e-6f ? Vector3.Normalize(inland) : Vector3.UnitX;
            var aside = new Vector3(-inland.Z, 0f, inland.X);
            // With no room among the pieces, the chest aims 10 m inland and 2 m to the side of the
            // landfall.
            spot = WreckChest.Stand(site.Rest + inland * WorldScale.ToVoxels(10f) + aside * WorldScale.ToVoxels(2f), site.Rest,
                (x, z) => SurfaceTopAt(x, z, site.Rest.Y), IsWetAt);
        }
        return (spot, WreckChest.RotationFacing(spot, site.Rest));
    }
    /// <summary>Is the ground top at this column water?</summary>
    private bool IsWetAt(float x, float z)
    {
        int bx = (int)MathF.Floor(x);
        int bz = (int)MathF.Floor(z);
        return _world.GetBlock(bx, (int)GroundTopAt(x, z), bz) == BlockType.Water;
    }
    /// <summary>Throws the wreck's chest from <paramref name="from"/> to its spot, and keeps the wreck's
    /// pieces off it.</summary>
    private void ThrowWreckChest(IntroSession s, Vector3 from)
    {
        // A chest already standing or already in the air is never thrown a second time.
        if (s.Site is not { } site || _wreckChest is not null || _chestToss is not null)
            return;
        // A broken wreck's resting pieces are foreseen so the chest can land among them; otherwise
        // the list is empty.
        var rests = s.Wreck is { Broken: true } broken
            ? broken.Foresee(GroundTopAt, IntroBrim, 8f, 1f / 120f)
            : new List<(Vector3, float, float, bool)>();
        var (at, rotation) = WreckChestSpot(site, rests);
        _chestToss = new ChestToss(from, at, rotation, (x, z) => SurfaceTopAt(x, z, at.Y));
        s.ChestAt = at;
        if (s.Wreck is { } wreck)
        {
            // The wreck is told to keep its pieces out of the chest's space.
            wreck.KeepOffAt = at;
            wreck.KeepOffRadius = WorldScale.ToVoxels(ChestClearMetres);
            wreck.KeepOffTall = WorldScale.ToVoxels(1.4f);
        }
    }
    /// <summary>The chest in the air: a bump and a puff on each of its first two landings, and it stands
    /// when it comes to rest.</summary>
    private void TickChestToss(float dt)
    {
        if (_chestToss is not { } toss)
            return;
        int stretch = toss.Stretch;
        toss.Step(dt);
        // Sound and puff are given only for the first two landings, when the stretch count moves
        // on.
        if (toss.Stretch != stretch && stretch < 2)
        {
            Sfx.PlayVariedAt(stretch == 0 ? "boat_bump" : "land", toss.At, stretch == 0 ? GravesLookAside : 0.6f, 0.05f);
            _entities.SpawnGatherPuff(toss.At, new Vector3(0.8f, 0.72f, 0.55f), stretch == 0 ? 1.6f : GravesLookAside);
        }
        if (toss.Standing)
            LandWreckChest();
    }
    private void LandWreckChest()
    {
        if (_chestToss is not { } toss)
            return;
        // The standing chest takes the toss's target and rotation, and the toss is dropped so it
        // stops ticking.
        _wreckChest = new WreckChest(toss.To, toss.Rotation);
        _chestToss = null;
    }
    /// <summary>The chest prop to draw - in the air or standing - or none.</summary>
    private (string, Vector3, bool, int)? WreckChestProp()
    {
        if (_chestToss is { } toss)
            return ("loot_chest_ironbound", toss.At, false, toss.Rotation);
        if (_wreckChest is { } chest)
            return ("loot_chest_ironbound", chest.Position, chest.Opened, chest.Rotation);
        return null;
    }
    private string? WreckChestPrompt()
    {
        if (_wreckChest is not { } chest || chest.Opened || !_player.IsAlive || !chest.InReach(_player.Position) || !ChestOffered())
            return null;
        return "OPEN CHEST  E";
    }
    private bool ChestOffered() => ChestOffered(_quests, _questCards);
    /// <summary>While the shipwreck quest asks for the chest, it is offered only once that objective's card is shown.</summary>
    internal static bool ChestOffered(QuestKeeper quests, QuestCards cards)
    {
        // Outside this objective the chest is always offered.
        if (quests.IsOn("shipwrecked") && quests.Objective?.Id == "loot_the_chest")
            return cards.Shown?.Id == "loot_the_chest";
        return true;
    }
}
