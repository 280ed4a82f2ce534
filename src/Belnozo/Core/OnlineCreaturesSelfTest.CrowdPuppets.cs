/*
 * Self-checks for creatures shared in online play. Each check builds its own entities, drives them
 * through simulated time, and returns true when what it sees matches what it expects, or otherwise
 * the result of Say with a message naming the mismatch. The first check feeds a hosted mob's pose
 * into a puppet on every frame and compares what the renderer would draw for each. The next two
 * write network messages into a writer and read them back into one RemoteMobs, then call Sync at
 * chosen times to see puppets and ground items appear, move, die and clear, and carry over into a
 * second manager. The last two check that local updates never drive a puppet, and that health set
 * by the server is taken without flashes.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Wolves, slimes and the lich, seen by everyone who plays: hosts mind their creatures while the
/// crowd places a puppet where each pose says, carrying what was announced for it.
/// </summary>
public static partial class OnlineCreaturesSelfTest
{
    /// <summary>
    /// Runs a wolf and then a hostile skeleton NPC holding a sword against a target for 360 frames.
    /// Each frame the mob's pose is copied into a puppet, and both are turned into renderer state.
    /// The check fails if a mob never winds up a blow, or if any frame differs; it reports the
    /// number of differing frames and the first one.
    /// </summary>
    public static bool PersonalHandsStillDoWhatTheBodyDid()
    {
        var flat = new Flat();
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        // Takes the first sword for which GearTier.Demands returns null; First throws if the
        // database holds no such sword.
        var sword = items.Weapons.First(w => GearTier.Demands(w) == null && w.Archetype == Archetype.Sword);
        foreach (bool worn in new[] { false, true })
        {
            // With worn false the wolf is drawn as a creature frame; with worn true a copy of the
            // skeleton kind, set as a hostile NPC, gets an outfit and is drawn as a person.
            var kind = worn ? MobKind.Skeleton with { IsNpc = true, Hostile = true } : MobKind.Wolf;
            // The fixed seed makes each run repeat frame for frame.
            var mob = new Mob(kind, new Vector3(0.5f, 64f, 0.5f), 2, new Random(3));
            // The outfit must exist before Equip is called on it on the next line.
            if (worn) mob.Outfit = new Equipment();
            if (worn) mob.Outfit.Equip(sword);
            var puppet = Puppet(mob, items);
            var target = new Player { Position = new Vector3(3.5f, 64f, 0.5f) };
            int differed = 0, winding = 0;
            string first = "";
            // 360 steps of 1/60 s make the six seconds.
            for (int i = 0; i < 60 * 6; i++) // six seconds: approach, windup, blow, recover
            {
                mob.Update(flat, 1f / 60f, target, loaded: true);
                target.Heal(10000); // keep the target up: the chase pauses when there is no one
                // The puppet is never updated on its own in this loop, so it changes only through
                // the pose passed through Through.
                puppet.ApplyNet(Through(mob.NetPose()));
                // Counts windup frames: with no windup the comparison could pass without the blow
                // ever being checked.
                if (mob.State == MobState.Windup) winding++;
                string difference;
                if (worn)
                {
                    var a = SceneRenderer.PersonStateForChecks(mob);
                    var b = SceneRenderer.PersonStateForChecks(puppet);
                    // Values within 0.02 of each other count as the same.
                    difference = Differs(a, b, 0.02f);
                    // Feet are compared only once the rest matches, and more tightly: within 0.001
                    // of the mob's VisualFeet.
                    if (difference == null && Vector3.Distance(b.Position, mob.VisualFeet) > 0.001f)
                        difference = $"position {b.Position} vs {mob.VisualFeet}";
                }
                else
                {
                    // The same default and 0f go to both calls, so only the mob and the puppet
                    // differ.
                    var a = SceneRenderer.CreatureFrameOf(mob, default, 0f).State;
                    var b = SceneRenderer.CreatureFrameOf(puppet, default, 0f).State;
                    difference = Differs(a, b, 0.02f);
                    // what the frame builds on is carried along and left out of the comparison, so a
                    // match is never a coincidence; the lunge is there, and the blow posed from it
                    if (difference == null
                        && (a.Cue.Active != b.Cue.Active || a.Cue.Set != b.Cue.Set || a.Cue.Blow != b.Cue.Blow))
                        difference = $"the blow cue {a.Cue.Set}/{a.Cue.Blow} vs {b.Cue.Set}/{b.Cue.Blow}";
                }
                // A matching frame adds nothing to the count.
                if (difference == null) continue;
                differed++;
                // Only the first difference is kept: if frames 120 and 121 differ, differed ends
                // at 2 and first names frame 120.
                if (first.Length == 0)
                    first = $"{(worn ? "person" : "wolf")} frame {i}: {difference}";
            }
            // The checks run after each pass, so a failing wolf returns before the person pass
            // starts.
            if (winding == 0) return Say($"    the {(worn ? "person" : "wolf")} never wound up a blow");
            if (differed > 0) return Say($"    {differed} frames drew differently. First: {first}");
        }
        return true;
    }

    /// <summary>
    /// Walks one RemoteMobs through a creature's life: a pose that comes before its announcement,
    /// the announcement, poses that arrive later, death, then announcements of slimes and a ground
    /// item, and a clear.
    /// </summary>
    public static bool CrowdCreaturesAppearWganderAndSpeakForWhatTheyDo()
    {
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        using var yard = new DrawnStruckSelfTest.Yard();
        // Showing only puppets makes every creature counted here one built from messages.
        var entities = yard.Entities; entities.PuppetsOnly = true; // what the player sees is the puppets
        var remote = new RemoteMobs();
        // Send reads the first written byte back as a Msg and hands the rest to Receive, stamped
        // with the time at. Each writer must therefore begin with its message's type byte.
        void Send(Action<NetDataWriter> write, double at)
        {
            var w = new NetDataWriter(); write(w);
            var r = new NetDataReader(w);
            remote.Receive((Msg)r.GetByte(), r, at);
        }

        // A snapshot for creature 5 at x 95 and time 0.5, sent before creature 5 is announced. A
        // uint and a ushort, both 1, come before the single pose.
        Send(w => { w.Put((byte)MobMsg.Snapshot); w.Put(1u); w.Put((ushort)1);
            new MobPose{ NetId = 5, Feet = new Vector3(95, 70, 100), Facing = 1, Health = 30, Clip = "" }.Write(w); },
            0.5);
        // The early pose must be held as exactly one pose waiting for its creature.
        if (remote.PosesBeforeAppearance != 1) return Say($"    a pose before its announcement counted {remote.PosesBeforeAppearance}");
        // The announcement places the wolf at x 100, flags it as a boss, and makes it 1.5 times
        // the wolf's height.
        Send(w => new MobAppeared{ NetId = 5, Design = "", Species = (byte)MobSpecies.Wolf, Tier = 2,
            Name = "Wolf", HeightMetres = MobKind.Wolf.HeightMetres * 1.5f, WidthMetres = MobKind.Wolf.WidthMetres,
            Health = 30, MaxHealth = 38, Flags = MobFlags.Boss, Outfit = Array.Empty<MobOutfit.Item>(),
            Feet = new Vector3(100, 70, 100), Facing = 1f }.Write(w), 1.0);
        // Sync at 1.0 turns the announcement into a puppet in the entity manager.
        remote.Sync(entities, null, items, 1.0);
        var puppet = entities.Mobs.SingleOrDefault();
        if (puppet == null || puppet.NetId != 5 || !puppet.IsPuppet) return Say("    no puppet stands after the announcement");
        if (puppet.Kind.Species != MobSpecies.Wolf || puppet.Kind.Name != "Wolf"
            || puppet.Tier != 2 || !puppet.IsBoss) return Say($"    the puppet is a {puppet.Kind.Species} called {puppet.Kind.Name} tier {puppet.Tier}, boss {puppet.IsBoss}");
        if (puppet.Health != 30f || puppet.MaxHealth != 38f) return Say($"    health {puppet.Health}/{puppet.MaxHealth}");
        if (MathF.Abs(puppet.Kind.HeightMetres - MobKind.Wolf.HeightMetres * 1.5f) > 0.0001f)
            return Say("    the server's size was not kept");
        if (puppet.Unseen) return Say("    the puppet that had an early pose is hidden");
        // The early pose must win over the announced feet: x 95, not 100.
        if (MathF.Abs(puppet.Feet.X - 95f) > 0.01f)
            return Say($"    the early pose was lost: the puppet stands at x {puppet.Feet.X:F2}, not 95");
        // Three poses, a tenth of a second apart, move the wolf from x 100 to 120.
        foreach (var (at, x) in new[] { (1.0, 100f), (1.1, 110f), (1.2, 120f) })
        {
            var pose = new MobPose{ NetId = 5, Feet = new Vector3(x, 70, 100), Facing = 1, Health = 30, Clip = "" };
            Send(w => { w.Put((byte)MobMsg.Snapshot); w.Put(1u); w.Put((ushort)1); pose.Write(w); }, at);
        }
        // The check expects x 115, halfway between the 1.1 s pose at 110 and the 1.2 s pose at
        // 120. So at sync time 1.25 the puppet is drawn between two poses, not at the latest one.
        remote.Sync(entities, null, items, 1.25);
        if (puppet.Unseen) return Say("    the puppet is still hidden after a pose");
        if (MathF.Abs(puppet.Feet.X - 115f) > 0.01f)
            return Say($"    at 1.25 s the puppet stands at x {puppet.Feet.X:F2}, not 115 (between the 1.1 and 1.2 s poses)");
        // The particle count before the death is the baseline, so the death must add at least one
        // particle.
        int before = entities.Particles.Count;
        Send(w => MobMessages.WriteGone(w, 5, died: true), 1.3);
        remote.Sync(entities, null, items, 1.3);
        if (entities.Mobs.Count != 0 || entities.Particles.Count <= before)
            return Say($"    after the death: {entities.Mobs.Count} creatures, {entities.Particles.Count - before} new cubes");

        // while the crowd is still waiting for a creature's first pose there is nothing good to
        // draw at it, so it stands unseen until that first pose arrives
        Send(w => new MobAppeared{ NetId = 6, Species = (byte)MobSpecies.Slime, Tier = 1, Name = "Slime",
            HeightMetres = 0.9f, WidthMetres = 0.9f, Health = 5, MaxHealth = 5, Outfit = Array.Empty<MobOutfit.Item>() }.Write(w), 1.9);
        // Slime 6 has no feet and no pose yet, so it must be the only creature and unseen.
        remote.Sync(entities, null, items, 1.9);
        if (entities.Mobs.Count != 1 || !entities.Mobs[0].Unseen) return Say("    a creature announced and not yet posed is drawn");
        // Slimes 7 and 8 and ground item 42 are announced at 2.0. Together with slime 6 there
        // should be three creatures and one item.
        foreach (int id in new[] { 7, 8 })
            Send(w => new MobAppeared{ NetId = id, Species = (byte)MobSpecies.Slime, Tier = 1, Name = "Slime",
                HeightMetres = 0.9f, WidthMetres = 0.9f, Health = 5, MaxHealth = 5, Outfit = Array.Empty<MobOutfit.Item>() }.Write(w), 2.0);
        var lying = items.Find(ItemDefinition.MaterialId(ForgeMaterial.FeltBlack));
        // The ground item gets net id 42 and lies at (5, 70, 5), carrying the packed felt
        // material.
        void ItemAppeared(NetDataWriter w) => MobMessages.WriteDropAppeared(w, 42, new Vector3(5, 70, 5), 0f, MobMessages.PackItem(lying));
        Send(ItemAppeared, 2.0);
        remote.Sync(entities, null, items, 2.0);
        if (entities.Mobs.Count != 3 || entities.Drops.Count != 1 || entities.Drops[0].NetId != 42
            || entities.Drops[0].Item.Id != lying.Id)
            return Say($"    {entities.Mobs.Count} creatures and {entities.Drops.Count} ground items after the announcements");
        // One cleared message must remove every creature and ground item.
        Send(w => MobMessages.WriteCleared(w), 2.1);
        remote.Sync(entities, null, items, 2.1);
        return (entities.Mobs.Count == 0 && entities.Drops.Count == 0)
               || Say($"    {entities.Mobs.Count} creatures and {entities.Drops.Count} ground items after a clear");
    }

    /// <summary>
    /// Creatures and ground items the crowd was told of stand in the manager that replaces the
    /// first, posed where they were; what is announced or gone after the change is carried out
    /// in the new one.
    /// </summary>
    public static bool CrowdCreaturesAreClearedWhenTheYardChanges()
    {
        // One RemoteMobs feeds two yards in turn: the first manager, then a second that stands in
        // for it. Only the first ever sees the early messages.
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        using var first = new DrawnStruckSelfTest.Yard();
        using var second = new DrawnStruckSelfTest.Yard();
        var a = first.Entities; a.PuppetsOnly = true;
        var b = second.Entities; b.PuppetsOnly = true;
        var remote = new RemoteMobs();
        void Send(Action<NetDataWriter> write, double at)
        {
            var w = new NetDataWriter(); write(w);
            var r = new NetDataReader(w);
            remote.Receive((Msg)r.GetByte(), r, at);
        }
        // Every creature is announced at time 1.0, 1.2 m tall and 0.8 m wide, with 20 health.
        void Creature(int id, MobSpecies species, float x)
        {
            Send(w => { new MobAppeared{ NetId = id, Species = (byte)species, Tier = 1,
                Name = species.ToString(), HeightMetres = 1.2f, WidthMetres = 0.8f, Health = 20, MaxHealth = 20,
                Outfit = Array.Empty<MobOutfit.Item>(), Feet = new Vector3(x, 70, 100), Facing = 0 }.Write(w); }, 1.0);
        }
        void Pose(int id, float x, double at)
        {
            var pose = new MobPose{ NetId = id, Feet = new Vector3(x, 70, 100), Facing = 0, Health = 20, Clip = "" };
            Send(w => { w.Put((byte)MobMsg.Snapshot); w.Put(1u); w.Put((ushort)1); pose.Write(w); }, at);
        }

        // The wolf is announced at x 100 and then posed at 101. Only the pose shows whether the
        // new manager keeps the posed place.
        Creature(11, MobSpecies.Wolf, 100f);
        Creature(12, MobSpecies.Slime, 104f);
        Pose(11, 101f, 1.05);
        Pose(12, 105f, 1.05);
        var lying = items.Find(ItemDefinition.MaterialId(ForgeMaterial.FeltBlack));
        void OldItem(NetDataWriter w) => MobMessages.WriteDropAppeared(w, 42, new Vector3(5, 70, 5), 0f, MobMessages.PackItem(lying));
        Send(OldItem, 1.05);
        // Sync at 1.1 fills the first manager with both creatures and the ground item.
        remote.Sync(a, null, items, 1.1);
        if (a.Mobs.Count != 2 || a.Drops.Count != 1)
            return Say($"    {a.Mobs.Count} creatures and {a.Drops.Count} ground items stand in the first manager");

        // Nothing new is sent before this sync, so all the second manager gets must come from what
        // the RemoteMobs still holds.
        remote.Sync(b, null, items, 1.2);
        if (b.Mobs.Count != 2 || b.Mobs.Any(m => !m.IsPuppet))
            return Say($"    {b.Mobs.Count} creatures stand in the manager that replaced the first");
        if (!b.Mobs.Select(m => m.NetId).Order().SequenceEqual(new[] { 11, 12 }))
            return Say($"    the wrong creatures stand in the new manager");
        if (b.Mobs.Any(m => m.Unseen))
            return Say("    a creature that stood posed before the manager changed is hidden after");

        if (b.Drops.Count != 1 || b.Drops[0].NetId != 42 || b.Drops[0].Item.Id != lying.Id)
            return Say($"    {b.Drops.Count} ground items lie in the manager that replaced the first");

        // Wolf 11 must stand at x 101 from its pose, not at the announced 100.
        var old = b.Mobs.First(m => m.NetId == 11);
        if (MathF.Abs(old.Feet.X - 101f) > 0.01f || old.Kind.Species != MobSpecies.Wolf)
            return Say($"    the wolf stands at x {old.Feet.X:F2} as a {old.Kind.Species}");

        // After the change, slime 13 is announced and posed, slime 12 goes without dying, and item
        // 42 goes too. Only wolf 11 and slime 13 should remain.
        Creature(13, MobSpecies.Slime, 108f);
        Pose(13, 108f, 1.3);
        Send(w => MobMessages.WriteGone(w, 12, died: false), 1.3);
        Send(w => MobMessages.WriteDropGone(w, 42, true), 1.3);
        remote.Sync(b, null, items, 1.35);
        if (b.Mobs.Count != 2 || b.Mobs.Any(m => m.NetId == 12) || b.Mobs.All(m => m.NetId != 13) || b.Drops.Count != 0)
            return Say($"    creatures told of or gone after the change were not carried out in the new manager");
        // A second sync with nothing new must leave the second manager at two creatures. The first
        // manager, not synced since 1.1, still holds its two.
        remote.Sync(b, null, items, 1.4);
        return b.Mobs.Count == 2 && a.Mobs.Count == 2
               || Say($"    {b.Mobs.Count} and {a.Mobs.Count} creatures after asking again");
    }

    /// <summary>
    /// A puppet is moved by its host alone: standing in a fight beside the captain it neither
    /// walks, strikes nor picks anything up, and the wild creature far off stays idle, while the
    /// fight music plays; posed far away, the music stops. Clearing the creatures leaves the puppet.
    /// </summary>
    public static bool EncounterMonstersAreUnarmedUntilTheFightStarts()
    {
        // A Brute puppet set to Chase stands 2 m from the player, a wild wolf 30 m away, and a
        // puppet ground item lies at the player's feet.
        using var yard = new DrawnStruckSelfTest.Yard();
        // Wild spawns are not suppressed here, yet the check still expects exactly the two
        // creatures after the run.
        var entities = yard.Entities; entities.SuppressWildSpawns = false; entities.PuppetsOnly = true;
        var player = yard.Player;
        var puppet = new Mob(MobKind.Brute, player.Position + new Vector3(2, 0, 0), 1, new Random(3))
        { IsPuppet = true, NetId = 9 };
        entities.AddPuppet(puppet);
        // The Chase state is forced on the puppet directly; the puppet must keep it through every
        // update.
        EntityManager.SetStateForChecks(puppet, MobState.Chase);
        var bandit = new Mob(MobKind.Wolf, player.Position + new Vector3(30, 0, 0), 1, new Random(4));
        entities.AddMobForChecks(bandit);
        // Feet and health are taken before the updates, so any move or hit shows as a change.
        var at = puppet.Feet; float hurt = player.Health;
        entities.AddPuppetDrop(3, ItemDefinition.NewWeapon(Archetype.Sword), player.Position, 0f);
        // 200 steps of 0.05 s give ten seconds in which the puppet could walk, strike or pick up.
        for (int i = 0; i < 200; i++)
            entities.Update(0.05f, player);
        bool held = puppet.Feet == at && puppet.State == MobState.Chase && player.Health == hurt
                    && entities.Mobs.Count == 2 && bandit.State == MobState.Idle;
        // The item must stay on the ground and the player's bag stay empty.
        bool given = entities.Drops.Count == 1 && !player.Inventory.Items.Any();
        if (!held || !given) return Say(
            $"    moved {puppet.Feet != at}, state {puppet.State}, hurt {player.Health != hurt}, {entities.Mobs.Count} creatures, {entities.Drops.Count} ground items, bag {player.Inventory.Items.Count()}");
        // The chasing puppet next to the player must still count as a fight for the music.
        if (!entities.PlayerInCombat) return Say("    a puppet in a fight beside the captain does not start the fight music");

        // The pose moves the puppet 400 m along x. One update must then end the fight state.
        puppet.ApplyNet(new MobPose { NetId = 9, Feet = at + new Vector3(400, 0, 0), State = 2, Health = puppet.Health, Clip = "" });
        entities.Update(0.05f, player);
        if (entities.PlayerInCombat) return Say("    a creature in a fight 200 m away starts the fight music");
        // ClearMobs must take the wild wolf and leave the puppet as the only creature.
        entities.ClearMobs();
        return entities.Mobs.Count == 1 && entities.Mobs[0] == puppet || Say($"    ClearMobs left {entities.Mobs.Count}");
    }

    /// <summary>
    /// Health the server sends is taken without a flash of damage or a fight: lowered, mended,
    /// capped at the most, ignored when it is no number, and floored at zero.
    /// </summary>
    public static bool HealthFromTheServerIsTakenQuietly()
    {
        // Feeds one player a series of server health values. Each must set health without a damage
        // flash.
        var player = new Player();
        float max = player.MaxHealth;
        player.SetHealthFromServer(max * 0.5f);
        // Losing half its health must not count as combat: TimeSinceCombat must stay above 100.
        bool lower = MathF.Abs(player.Health - max * 0.5f) < 0.01f && player.DamageFlash == 0f && player.TimeSinceCombat > 100f;
        player.SetHealthFromServer(max * 0.8f);
        bool mend = MathF.Abs(player.Health - max * 0.8f) < 0.01f && player.DamageFlash == 0f;
        // Ten times the maximum is capped at the maximum.
        player.SetHealthFromServer(max * 10f);
        bool capped = player.Health == max;
        // NaN must leave the capped health as it was.
        player.SetHealthFromServer(float.NaN);
        bool nonsense = player.Health == max && player.DamageFlash == 0f;
        // A negative value floors health at zero, and the player must then be dead.
        player.SetHealthFromServer(-50f);
        bool floor = player.Health == 0f && !player.IsAlive && player.DamageFlash == 0f;
        // All five results must hold; the message lists each one, so a failure shows which step
        // went wrong.
        return lower & mend & capped & nonsense & floor
               || Say($"    lower {lower}, mend {mend}, capped {capped}, nonsense {nonsense}, floor {floor}");
    }
}
