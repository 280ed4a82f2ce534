using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A dungeon with a checkpoint before its boss: dying after reaching it wakes the player there,
    /// dying before it wakes them in the antechamber, and starting AT the boss still falls back to it.
    ///
    ///   three rooms, one door each: antechamber (room 0) -> hall (1) -> boss (2)
    /// </summary>
    private static bool CheckpointProbe()
    {
        // Declared outside the try so the finally can close whatever rig was built, and it stays
        // null if building it throws.
        FightRig? rig = null;
        try
        {
            Belnozo.Items.DungeonRoomBlueprint ante = FightRoom("bfcp_ante", 10, 6, 10,
                ("north", 5));
            Belnozo.Items.DungeonRoomBlueprint hall = FightRoom("bfcp_hall", 10, 6, 10,
                ("south", 5), ("north", 5));
            Belnozo.Items.DungeonRoomBlueprint boss = FightRoom("bfcp_boss", FlaxBlockSize, 16, FlaxBlockSize,
                ("south", 6));
            boss.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });

            Belnozo.Items.DungeonBlueprint bp = new DungeonBlueprint
            {
                Id = "bfcp_probe",
                Name = "Checkpoint Probe",
                BossDoor = "open",
                Respawn = "beforeBoss",
                Rooms =
                [
                    new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                    new DungeonRoomRef { Ref = hall.Id, Sockets = { ["north"] = 2 } },
                    new DungeonRoomRef { Ref = boss.Id },
                ],
                Bosses = [new DungeonBoss { Room = 2, Mob = "brute", SizeMultiplier = 1f }],
            };

            rig = FightRigFor(bp, [ante, hall, boss], 14600);
            DungeonFeature f = rig.Feature;
            var lines = new List<string>();
            bool ok = true;

            // Used only for the early abort; it prints at once because the collected lines are
            // never printed on that path.
            static bool Fail(string why)
            {
                Console.WriteLine(why);
                return false;
            }

            int RoomOf(Vector3 at) => f.RoomAtWorld(at.X, at.Y, at.Z);

            void Check(bool pass, string what)
            {
                // Failures accumulate rather than return early, so one run reports every check and
                // later steps still run after an earlier one fails.
                ok &= pass;
                lines.Add((pass ? "ok    " : "FAIL  ") + what);
            }

            // Where it is to be: in the hall, near the boss's door, on the hall's own floor, with room
            // for a body.
            (int, Vector3)? found = f.BeforeBoss(2);
            if (found is null) return Fail("    the boss room has no checkpoint before it");

            (int body, Vector3 spot) = found.Value;
            DungeonFeature.SealSlab slab = SlabTowards(f, 1, 2);
            // Distance is measured on the slab's own level, so only the horizontal gap to the door
            // counts and a checkpoint sitting higher or lower is not penalised.
            float apart = Vector3.Distance(new(spot.X, slab.Y0, spot.Z), new(slab.Centre.X, slab.Y0, slab.Centre.Z));
            float floor = RoomPoint(f, 1, 0, 0, 0).Y;
            // The body box is 1.2 wide and 3.6 tall; every cell it covers must be non-solid, or a
            // respawn there would wedge the player in the wall.
            bool bodyFits = BodyCells(spot, 1.2f, 3.6f)
                .All(c => !Blocks.IsSolid(StampAt(rig, c)));
            Check(body == 1 && RoomOf(spot) == 1 && apart <= 6f
                        && MathF.Abs(spot.Y - floor) < 1f && bodyFits,
                $"the checkpoint: room {body}, {apart:0.#} voxels from the boss's door, " +
                $"{spot.Y - floor:0.#} over the hall's floor, room for a body {bodyFits}");

            // Die before reaching the hall: there is no checkpoint yet, so back to the antechamber.
            rig.Keeper.Enter(f, rig.Player);
            FightTicks(rig, 1);
            DieLikeGame(rig);
            // Entering starts a fresh run, so no checkpoint is recorded yet and the death must
            // fall back to room 0.
            Check(RoomOf(rig.Player.Position) == 0 && rig.Keeper.CheckpointRoomOf(rig.Player) is null,
                $"died in the antechamber: woke in room {RoomOf(rig.Player.Position)}");

            WalkTo(rig, rig.Player, 1, 5, 0, 5);
            FightTicks(rig, 1);
            // The checkpoint counts as reached only once the game has announced it; the later
            // checks depend on this flag.
            bool reached = rig.Said.Contains("CHECKPOINT REACHED");

            // Die IN the boss fight: the doors shut and the player wakes at the checkpoint, outside
            // the fight box.
            WalkToBossCentre2(rig);
            bool sealed2 = TickUntilSealed(rig, 2);
            DieLikeGame(rig);
            Vector3 back = rig.Player.Position;
            // Waking must also be outside the fight box, or the player would respawn inside the
            // sealed fight.
            Check(reached && sealed2 && RoomOf(back) == 1
                        && Vector3.Distance(back, spot) < 1.0f && !f.InFightBox(2, back.X, back.Y, back.Z),
                $"reached the hall (told {reached}), died in the fight (sealed {sealed2}): " +
                $"woke in room {RoomOf(back)} at the checkpoint {Vector3.Distance(back, spot) < 1.0f}");

            // Walk back in: the boss is there again and the doors shut.
            WalkToBossCentre2(rig);
            bool fightAgain = TickUntilSealed(rig, 2) && LiveBosses(rig).Count == 1;
            Check(fightAgain, $"walked back in from the checkpoint: the boss stood again and the doors shut {fightAgain}");

            // Respawning at the antechamber: a death in the fight goes back to the start.
            bp.Respawn = "antechamber";
            // Entering again clears the checkpoint from the earlier run, so this pass has to walk
            // through the hall before the fight.
            rig.Keeper.Enter(f, rig.Player);
            FightTicks(rig, 1);
            WalkTo(rig, rig.Player, 1, 5, 0, 5);
            FightTicks(rig, 1);
            WalkToBossCentre2(rig);
            TickUntilSealed(rig, 2);
            DieLikeGame(rig);
            Check(RoomOf(rig.Player.Position) == 0,
                $"AT THE START, died in the fight: woke in room {RoomOf(rig.Player.Position)}");

            // Restored before the start-at-boss case, which expects a checkpoint respawn.
            bp.Respawn = "beforeBoss";

            rig.Keeper.Enter(f, rig.Player);
            FightTicks(rig, 1);

            // START BOSS FIGHT: the player is carried straight into the boss room, the fight starts,
            // and a death wakes them at the checkpoint.
            bool started = rig.Keeper.StartAtBoss(rig.Player);
            Vector3 stood = rig.Player.Position;
            DungeonFeature.SealSlab stoodOn = SlabTowards(f, 2, 1);
            float stoodApart = Vector3.Distance(new(stood.X, stoodOn.Y0, stood.Z),
                new(stoodOn.Centre.X, stoodOn.Y0, stoodOn.Centre.Z));
            bool fightStarted = TickUntilSealed(rig, 2) && LiveBosses(rig).Count == 1;
            DieLikeGame(rig);
            Check(started && RoomOf(stood) == 2 && stoodApart <= 6f && fightStarted
                        && RoomOf(rig.Player.Position) == 1,
                $"START BOSS FIGHT: stood in room {RoomOf(stood)} {stoodApart:0.#} from its door, the fight on {fightStarted}; " +
                $"died - woke in room {RoomOf(rig.Player.Position)}");

            // A party: only the member who reached the hall wakes at the checkpoint; the other wakes
            // in the antechamber.
            rig.Keeper.BeginInstance(f);
            var second = new Player();
            Vector3Int open = f.AntechamberAnchor;
            second.Respawn(new Vector3(open.X + 0.5f, open.Y + 0.5f, open.Z + 0.5f));

            WalkTo(rig, rig.Player, 1, 5, 0, 5);
            // Both players tick together, but only the first is in the hall, so the checkpoint has
            // to be kept per player.
            FightTicks(rig, 2, null, [rig.Player, second]);
            Vector3 wokeFirst = rig.Keeper.RespawnFor(rig.Player);
            Vector3 wokeLater = rig.Keeper.RespawnFor(second);
            Check(RoomOf(wokeFirst) == 1 && Vector3.Distance(wokeFirst, spot) < 1.0f
                        && RoomOf(wokeLater) == 0,
                $"a party: the member who reached the hall wakes in room {RoomOf(wokeFirst)}, " +
                $"the other in room {RoomOf(wokeLater)}");

            foreach (string line in lines) Console.WriteLine("    " + line);
            return ok;
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
