/*
 * Holds shared constants and fixture builders for the static partial class PhysicsSelfTest.
 * AchievementRoom and OneBossDungeon are meant to be used together, because the dungeon's only
 * room reference uses the identifier that the room blueprint declares.
 */
using System;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core
{
    public static partial class PhysicsSelfTest
    {
        /// <summary>
        /// Has the same value as Frame below; both are the float nearest one-sixtieth of a second.
        /// </summary>
        private const float FightTick = 0.016666668f;

        private const int TalkWidth = 1920;
        private const int TalkHeight = 1080;
        private const string EmberSpireId = "poi_ember_spire";
        private const string GreatBoughId = "poi_great_elderbough";
        private const int V = 2;
        private const int GroundY = 40;

        private const int TerraceFaceMax = 6;
        private const int Climbable = 2;
        private const int WallRise = 15;
        private const float Frame = 0.016666668f;
        private const int OuterHandX = 37;
        private const string ChestTestStructure = "cottage_small";
        private const Belnozo.Entities.WildFlax.Gates FlaxOpenGates = Belnozo.Entities.WildFlax.Gates.Road;

        /// <summary>
        /// Returns a new blueprint on each call, so one test's changes do not leak into another
        /// test.
        /// </summary>
        private static Belnozo.Items.DungeonRoomBlueprint AchievementRoom()
        {
            return new Belnozo.Items.DungeonRoomBlueprint
            {
                Id = "room_ach_probe",
                Name = "Achievement Probe",
                Type = "antechamber",
                InteriorX = 10,
                InteriorY = 6,
                InteriorZ = 10,
            };
        }

        /// <summary>
        /// Wraps a single boss in a one-room dungeon; mob and teaches are passed straight to that
        /// boss.
        /// </summary>
        private static Belnozo.Items.DungeonBlueprint OneBossDungeon(string id, string name, string mob, string teaches = "")
        {
            return new Belnozo.Items.DungeonBlueprint
            {
                Id = id,
                Name = name,
                Rooms = new System.Collections.Generic.List<DungeonRoomRef> { new DungeonRoomRef { Ref = "room_ach_probe" } },
                Bosses = new System.Collections.Generic.List<Belnozo.Items.DungeonBoss>
                {
                    new Belnozo.Items.DungeonBoss
                    {
                        // Room 0 indexes the Rooms list, whose only entry refers to
                        // room_ach_probe. A SizeMultiplier of 1 leaves the boss unscaled.
                        Room = 0, Mob = mob, SizeMultiplier = 1f, Teaches = teaches
                    }
                },
            };
        }

        private const string LiftGoldenHash = "47A3D9FA1E06DF37416F2C6A64BBC72F352761DE28FAD3799B1E2D492AEAA5DC";
    }
}
