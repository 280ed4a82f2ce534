using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The creature bench's library checks that read the design database itself: what it seeds, and
/// how a design drawn on an older canvas is brought up to today's while one saved today is left
/// where it was drawn.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A fresh library holds a design for every plain species, each with feet to stand on, writes
    /// each to its file once, and a second load seeds nothing more.
    /// </summary>
    private static bool CheckDatabaseSeedsBuiltIns()
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_mobseed_" + Guid.NewGuid());
        try
        {
            var db = new MobDatabase(dir);
            db.Load();
            foreach (MobSpecies species in Enum.GetValues<MobSpecies>())
            {
                if (species == MobSpecies.Designed) continue;
                var print = db.ForSpecies(species);
                if (print is null)
                {
                    Console.WriteLine($"    the library seeds no {species}");
                    return false;
                }
                if (print.Feet.Count == 0)
                {
                    Console.WriteLine($"    the seeded {species} has no feet");
                    return false;
                }
                if (!File.Exists(Path.Combine(dir, print.Id + ".json")))
                {
                    Console.WriteLine($"    the seeded {species} was not written to the library's folder");
                    return false;
                }
            }
            int seeded = db.All.Count, files = Directory.GetFiles(dir, "*.json").Length;
            db.Load();
            if (db.All.Count != seeded || Directory.GetFiles(dir, "*.json").Length != files)
            {
                Console.WriteLine($"    a second load holds {db.All.Count} designs in {Directory.GetFiles(dir, "*.json").Length} files where the first held {seeded} in {files}");
                return false;
            }
            return true;
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// A plain design drawn on the first canvas comes back from disk moved into the middle of
    /// today's canvas - every cell and mark by the same step - and stamped with today's canvas.
    /// </summary>
    private static bool CheckOldDesignRecentres()
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_mobold_" + Guid.NewGuid());
        try
        {
            var old = MigrationProbe("old_probe", npc: false);
            old.CanvasVersion = 0;
            Directory.CreateDirectory(dir);
            // Written as an old build left it: Save would stamp it with today's canvas.
            File.WriteAllText(Path.Combine(dir, old.Id + ".json"), MobDatabase.Serialize(old));
            var db = new MobDatabase(dir);
            db.Load();
            if (db.Find(old.Id) is not { } back)
            {
                Console.WriteLine("    the old design did not load");
                return false;
            }
            var drawn = MigrationProbe("old_probe", npc: false);
            var (dx, ds) = (back.Cells[0].X - drawn.Cells[0].X, back.Cells[0].S - drawn.Cells[0].S);
            if (dx == 0 && ds == 0)
            {
                Console.WriteLine("    the old design was not moved at all");
                return false;
            }
            bool together = back.Cells.Zip(drawn.Cells).All(p => p.First.X - p.Second.X == dx && p.First.Y == p.Second.Y && p.First.S - p.Second.S == ds)
                && back.Feet.Zip(drawn.Feet).All(p => p.First.X - p.Second.X == dx && p.First.S - p.Second.S == ds)
                && back.Hands.Zip(drawn.Hands).All(p => p.First.X - p.Second.X == dx && p.First.S - p.Second.S == ds);
            if (!together)
            {
                Console.WriteLine("    the old design's cells and marks were not moved by the same step");
                return false;
            }
            if (back.Cells.Any(c => !MobDesign.InBounds(c.X, c.Y, c.S)))
            {
                Console.WriteLine("    the re-centred design runs off the canvas");
                return false;
            }
            return back.CanvasVersion == MobBlueprint.CurrentCanvasVersion
                || JournalSays($"    the old design is stamped canvas {back.CanvasVersion}, not today's {MobBlueprint.CurrentCanvasVersion}");
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// A design saved today - a creature or a person - comes back from disk exactly where it was
    /// drawn, and however often it is loaded it is never moved or turned again.
    /// </summary>
    private static bool CheckNewDesignNeverMigrates()
    {
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_mobnew_" + Guid.NewGuid());
        try
        {
            var db = new MobDatabase(dir);
            db.Load();
            foreach (bool npc in new[] { false, true })
            {
                string id = npc ? "new_person_probe" : "new_creature_probe";
                db.Save(MigrationProbe(id, npc));
                var drawn = MigrationProbe(id, npc);
                for (int load = 0; load < 2; load++)
                {
                    var again = new MobDatabase(dir);
                    again.Load();
                    if (again.Find(id) is not { } back)
                    {
                        Console.WriteLine($"    {id} did not load");
                        return false;
                    }
                    bool same = back.Cells.Count == drawn.Cells.Count
                        && back.Cells.Zip(drawn.Cells).All(p => p.First.X == p.Second.X && p.First.Y == p.Second.Y && p.First.S == p.Second.S)
                        && back.Feet.Zip(drawn.Feet).All(p => p.First.X == p.Second.X && p.First.Y == p.Second.Y && p.First.S == p.Second.S);
                    if (!same || MobDatabase.Migrate(back))
                    {
                        Console.WriteLine($"    {id} moved on load {load + 1}");
                        return false;
                    }
                }
            }
            return true;
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>A small standing body off the middle slice: a column of cells, a foot under it and a hand on its side.</summary>
    private static MobBlueprint MigrationProbe(string id, bool npc)
    {
        var print = new MobBlueprint { Id = id, Name = id, IsNpc = npc };
        for (int y = 0; y < 4; y++)
            print.Cells.Add(new MobCellData { X = 10, Y = y, S = 5, Material = MobMaterial.Fur });
        print.Cells.Add(new MobCellData { X = 11, Y = 2, S = 5, Material = MobMaterial.Fur });
        print.Feet.Add(new MobMarkData { X = 10, Y = 0, S = 5 });
        print.Hands.Add(new MobMarkData { X = 11, Y = 2, S = 5 });
        return print;
    }

    /// <summary>The models the shipped species are lifted off, by name.</summary>
    private static readonly (string Name, Action<Chunk> Model)[] ShippedModels =
    [
        ("slime", ModelLibrary.Slime), ("wolf", ModelLibrary.Wolf), ("skeleton", ModelLibrary.Skeleton),
        ("brute", ModelLibrary.Brute), ("sheep", ModelLibrary.Sheep), ("boar", ModelLibrary.Boar),
        ("stag", ModelLibrary.Stag), ("scorpion", ModelLibrary.Scorpion), ("vulture", ModelLibrary.Vulture),
        ("yeti", ModelLibrary.Yeti),
    ];

    /// <summary>Every block a model paints, where it paints it.</summary>
    private static HashSet<(int X, int Y, int Z)> Painted(Action<Chunk> model)
    {
        var chunk = new Chunk(new ChunkPos(0, 0, 0));
        model(chunk);
        var painted = new HashSet<(int X, int Y, int Z)>();
        for (int y = 0; y < Chunk.Size; y++)
            for (int z = 0; z < Chunk.Size; z++)
                for (int x = 0; x < Chunk.Size; x++)
                    if (chunk.Get(x, y, z) != BlockType.Air) painted.Add((x, y, z));
        return painted;
    }

    /// <summary>
    /// Every block of every shipped creature's model lands on the canvas as a cell of its own:
    /// as many cells as blocks, all on the canvas, and feet on its lowest row.
    /// </summary>
    private static bool CheckBuiltInLiftsWhole()
    {
        foreach (var (name, model) in ShippedModels)
        {
            int blocks = Painted(model).Count;
            var design = MobDatabase.LiftDesign(model);
            if (blocks == 0 || design.Cells.Count != blocks)
            {
                Console.WriteLine($"    the {name} paints {blocks} blocks and lifts into {design.Cells.Count} cells");
                return false;
            }
            if (design.Cells.Keys.Any(c => !design.Fits(c.X, c.Y, c.S)))
            {
                Console.WriteLine($"    the {name} lifts off the edge of the canvas");
                return false;
            }
            if (design.Feet.Count == 0)
            {
                Console.WriteLine($"    the {name} lifts with no feet");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The lifter lays a model's length along the slices, and the renderer draws each cell back
    /// where the lifter took it from: every shipped creature drawn from its lifted design stands
    /// on exactly the blocks its model painted, moved one half canvas along the length.
    /// </summary>
    private static bool CheckSlicesFrontToBack()
    {
        foreach (var (name, model) in ShippedModels)
        {
            var painted = Painted(model);
            var design = MobDatabase.LiftDesign(model);
            var drawn = design.Cells.Keys.Select(c => MobDesign.ChunkCellOf(c.X, c.Y, c.S)).ToHashSet();
            var moved = painted.Select(p => (p.X, p.Y, p.Z + 16)).ToHashSet();
            if (!drawn.SetEquals(moved))
            {
                Console.WriteLine($"    the {name} is drawn on {drawn.Except(moved).Count()} blocks its model never painted, " +
                    $"and misses {moved.Except(drawn).Count()} it did");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A body with an arm off either side of it, one arm jointed where it leaves the body: the
    /// joint parts off exactly the cells of that arm beyond it, and the other arm, and the joint's
    /// own cell, stay with the body.
    /// </summary>
    private static bool CheckJointCutsOneLimb()
    {
        var print = new MobBlueprint { Id = "joint_probe", Name = "Joint Probe" };
        void Cell(int x, int y) => print.Cells.Add(new MobCellData { X = x, Y = y, S = 16, Material = MobMaterial.Fur });
        for (int y = 0; y < 10; y++) Cell(32, y);        // the body, on the centre column
        for (int x = 27; x <= 31; x++) Cell(x, 8);       // the arm to the left of it
        for (int x = 33; x <= 37; x++) Cell(x, 8);       // the arm to the right of it
        print.Joints.Add(new MobJointData { Kind = MobJointKind.Arm, X = 31, Y = 8, S = 16, X2 = 31, Y2 = 8 });

        var parts = MobParts.Split(print);
        var arms = parts.Where(p => p.Kind == MobPartKind.Arm).ToList();
        if (arms.Count != 1)
        {
            Console.WriteLine($"    one joint parted off {arms.Count} arms");
            return false;
        }
        var cut = arms[0].Cells.Select(c => (c.X, c.Y)).ToHashSet();
        var beyond = Enumerable.Range(27, 4).Select(x => (x, 8)).ToHashSet();
        if (!cut.SetEquals(beyond))
        {
            Console.WriteLine($"    the jointed arm took {string.Join(" ", cut.OrderBy(c => c.Item1).Select(c => c.Item1))}, not columns 27 to 30");
            return false;
        }
        int body = parts.Where(p => p.Kind == MobPartKind.Body).Sum(p => p.Cells.Count);
        if (body != print.Cells.Count - beyond.Count)
        {
            Console.WriteLine($"    the body kept {body} cells of the {print.Cells.Count - beyond.Count} the joint left it");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Pulling a room out of the middle of a five-room walk: what stood in it goes with it, what
    /// stands in every other room stays in the room it was made for, a lever that opened the room
    /// that went opens nothing, the rooms either side of the gap are joined, and every door still
    /// leads to a room that is there.
    /// </summary>
    private static bool CheckRemovingRoomKeepsOthers()
    {
        for (int at = 1; at <= 3; at++)
        {
            var open = new DungeonBlueprint { Id = "probe", Name = "Probe" };
            string RefOf(int room) => room >= 0 && room < open.Rooms.Count ? open.Rooms[room].Ref : "nothing";
            for (int r = 0; r < 5; r++)
            {
                open.Rooms.Add(new DungeonRoomRef { Ref = $"room_{r}" });
                if (r > 0)
                {
                    open.Rooms[r - 1].Sockets["north"] = r;
                    open.Rooms[r - 1].Sockets["east"] = r;
                }
                open.Spawners.Add(new DungeonSpawner { Room = r, Mob = $"mob_{r}" });
                open.Chests.Add(new DungeonChest { Room = r, Marker = r });
                open.Bosses.Add(new DungeonBoss { Room = r, Mob = $"boss_{r}" });
                open.Resources.Add(new DungeonResource { Room = r, Marker = r });
                open.Levers.Add(new DungeonLever { Room = r, Door = (r + 1) % 5 });
            }

            DungeonForgeScreen.RemoveRoom(open, at);
            string gone = $"room_{at}";
            if (open.Rooms.Count != 4 || open.Rooms.Any(r => r.Ref == gone))
            {
                Console.WriteLine($"    removing room {at} left {open.Rooms.Count} rooms");
                return false;
            }
            if (open.Spawners.Count != 4 || open.Chests.Count != 4 || open.Bosses.Count != 4
                || open.Resources.Count != 4 || open.Levers.Count != 4)
            {
                Console.WriteLine($"    removing room {at} left {open.Spawners.Count} spawners, {open.Chests.Count} chests, {open.Bosses.Count} bosses, {open.Resources.Count} pits, {open.Levers.Count} levers of four each");
                return false;
            }

            var placed = open.Spawners.Select(s => ("spawner", s.Room, s.Mob.Replace("mob_", "room_")))
                .Concat(open.Bosses.Select(b => ("boss", b.Room, b.Mob.Replace("boss_", "room_"))))
                .Concat(open.Chests.Select(c => ("chest", c.Room, $"room_{c.Marker}")))
                .Concat(open.Resources.Select(p => ("pit", p.Room, $"room_{p.Marker}")));
            foreach (var (what, room, wanted) in placed)
            {
                if (RefOf(room) != wanted)
                {
                    Console.WriteLine($"    removing room {at} moved a {what} from {wanted} to {RefOf(room)}");
                    return false;
                }
            }

            foreach (var lever in open.Levers)
            {
                int from = int.Parse(open.Rooms[lever.Room].Ref.Replace("room_", ""));
                int to = (from + 1) % 5;
                // The lever that opened the room taken out opens nothing now.
                bool right = to == at ? lever.Door == -1 : RefOf(lever.Door) == $"room_{to}";
                if (!right)
                {
                    Console.WriteLine($"    the lever in room_{from} held the door into room_{to} and now holds {RefOf(lever.Door)}");
                    return false;
                }
            }

            if (RefOf(open.Rooms[at - 1].Sockets.GetValueOrDefault("north", -1)) != $"room_{at + 1}")
            {
                Console.WriteLine($"    the gap room {at} left is not closed: room_{at - 1} leads north to {RefOf(open.Rooms[at - 1].Sockets.GetValueOrDefault("north", -1))}");
                return false;
            }
            if (open.Rooms.SelectMany(r => r.Sockets.Values).Any(next => next < 0 || next >= open.Rooms.Count))
            {
                Console.WriteLine($"    removing room {at} left a door leading to a room that is not there");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The bench warns of a boss size the game cannot deliver - a person past four times, a
    /// stature past thirty metres, a boss taller than its room - and says nothing of one it can.
    /// </summary>
    private static bool CheckBenchWarnsBossSize()
    {
        var person = new MobBlueprint { Id = "person_probe", Name = "Person", IsNpc = true, HeightMetres = 1.8f };
        var ogre = new MobBlueprint { Id = "ogre_probe", Name = "Ogre", HeightMetres = 4f };
        var (says, quiet) = (new List<string>(), new List<string>());
        void Warns(string what, string warning) { if (warning.Length == 0) says.Add(what); }
        void Silent(string what, string warning) { if (warning.Length != 0) quiet.Add($"{what} ({warning})"); }

        Warns("a person at x5", DungeonBoss.SizeWarning(person, 5f, 0));
        Silent("a person at x4", DungeonBoss.SizeWarning(person, 4f, 0));
        Warns("a 4 m ogre at x8, 32 m", DungeonBoss.SizeWarning(ogre, 8f, 0));
        Silent("a 4 m ogre at x7, 28 m", DungeonBoss.SizeWarning(ogre, 7f, 0));
        Warns("a 4 m ogre at x2 in a room 10 voxels tall", DungeonBoss.SizeWarning(ogre, 2f, 10));
        Silent("a 4 m ogre at x2 in a room 20 voxels tall", DungeonBoss.SizeWarning(ogre, 2f, 20));
        Silent("a 4 m ogre at its own size in a room 2 voxels tall", DungeonBoss.SizeWarning(ogre, 1f, 2));
        foreach (var what in says) Console.WriteLine($"    the bench says nothing of {what}");
        foreach (var what in quiet) Console.WriteLine($"    the bench warns of {what}, which the game delivers");
        return says.Count == 0 && quiet.Count == 0;
    }

    /// <summary>
    /// A boss sized up reaches further by the very factor it grew by, clamped stature and all, so a
    /// giant's reach keeps pace with its size.
    /// </summary>
    private static bool CheckBossReachScales()
    {
        var design = new MobBlueprint { Id = "reach_probe", Name = "Reach Probe", HeightMetres = 2f, AttackRangeMetres = 2f };
        var plain = MobKind.FromBlueprint(new MobStatOverride().Apply(design));
        foreach (float scale in new[] { 1.5f, 3f, 10f, 20f })
        {
            var sized = MobKind.FromBlueprint(new MobStatOverride { SizeMultiplier = scale }.Apply(design));
            float grew = sized.Height / plain.Height;
            float reached = sized.AttackRange / plain.AttackRange;
            if (grew <= 1f || MathF.Abs(reached - grew) > grew * 0.001f)
            {
                Console.WriteLine($"    at x{scale:0.#} the boss grew x{grew:0.##} and reaches x{reached:0.##}");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The health typed on a boss is what it has at tier one, whatever its size; each tier down
    /// scales that by the tuning's curve, and a ring's health scale multiplies it from there.
    /// </summary>
    private static bool CheckBossHealthTierOne()
    {
        const float typed = 480f;
        var design = new MobBlueprint { Id = "health_probe", Name = "Health Probe", HealthPoints = typed, HeightMetres = 3f };
        var kind = MobKind.FromBlueprint(new MobStatOverride { SizeMultiplier = 2f }.Apply(design));
        var curve = CombatTuning.Current.MobHealthTierCurve;
        var first = new Mob(kind, Vector3.Zero, 1, new Random(1)) { IsBoss = true };
        if (MathF.Abs(first.MaxHealth - typed) > 0.01f)
        {
            Console.WriteLine($"    a boss typed at {typed:0} health has {first.MaxHealth:0.#} at tier one");
            return false;
        }
        float before = first.MaxHealth;
        for (int tier = 2; tier <= 5; tier++)
        {
            var deeper = new Mob(kind, Vector3.Zero, tier, new Random(1)) { IsBoss = true };
            float wanted = typed * Mob.TierCurve(curve, tier);
            if (MathF.Abs(deeper.MaxHealth - wanted) > wanted * 0.001f || deeper.MaxHealth < before)
            {
                Console.WriteLine($"    at tier {tier} the boss has {deeper.MaxHealth:0.#}, not {wanted:0.#}");
                return false;
            }
            before = deeper.MaxHealth;
        }
        var ringed = new Mob(kind, Vector3.Zero, 3, new Random(1), (1.5f, 1f, 1f)) { IsBoss = true };
        float ringWanted = typed * Mob.TierCurve(curve, 3) * 1.5f;
        if (MathF.Abs(ringed.MaxHealth - ringWanted) > ringWanted * 0.001f)
        {
            Console.WriteLine($"    a ring's x1.5 health on tier 3 gives {ringed.MaxHealth:0.#}, not {ringWanted:0.#}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A second weapon goes to a hand on another jointed arm than the first weapon's, and to none
    /// when there is no such arm; each grip hangs off the pivot of the arm that holds it, so it
    /// swings with that arm.
    /// </summary>
    private static bool CheckSecondWeaponSecondArm()
    {
        // A body on the centre column with an arm off each side; the right arm is always jointed.
        MobBlueprint Armed(bool leftJoint, params (int X, int Y)[] hands)
        {
            var print = new MobBlueprint { Id = "grip_probe", Name = "Grip Probe" };
            void Cell(int x, int y) => print.Cells.Add(new MobCellData { X = x, Y = y, S = 16, Material = MobMaterial.Fur });
            for (int y = 0; y < 10; y++) Cell(32, y);
            for (int x = 26; x <= 31; x++) Cell(x, 8);
            for (int x = 33; x <= 38; x++) Cell(x, 8);
            print.Joints.Add(new MobJointData { Kind = MobJointKind.Arm, X = 33, Y = 8, S = 16, X2 = 33, Y2 = 8 });
            if (leftJoint) print.Joints.Add(new MobJointData { Kind = MobJointKind.Arm, X = 31, Y = 8, S = 16, X2 = 31, Y2 = 8 });
            foreach (var (x, y) in hands) print.Hands.Add(new MobMarkData { X = x, Y = y, S = 16 });
            return print;
        }

        var both = Armed(true, (38, 8), (27, 8));
        if (MobArms.WeaponGrip(both) is not { } main || MobArms.OffHandGrip(both) is not { } off)
        {
            Console.WriteLine("    a body with a hand on each jointed arm has no place for two weapons");
            return false;
        }
        if (main.ArmOrder == off.ArmOrder || (main.HandX, off.HandX) != (38, 27))
        {
            Console.WriteLine($"    the weapons went to the hands at {main.HandX} and {off.HandX}, arms {main.ArmOrder} and {off.ArmOrder}");
            return false;
        }
        if ((main.ArmPivotX, main.ArmPivotY) != (33, 8) || (off.ArmPivotX, off.ArmPivotY) != (31, 8))
        {
            Console.WriteLine("    a grip does not hang off the joint of the arm that holds it");
            return false;
        }
        if (MobArms.OffHandGrip(Armed(false, (38, 8), (27, 8))) is not null)
        {
            Console.WriteLine("    a second weapon went to a hand on an arm that does not swing");
            return false;
        }
        if (MobArms.OffHandGrip(Armed(true, (38, 8), (36, 8))) is not null)
        {
            Console.WriteLine("    a second weapon went to a second hand on the first weapon's arm");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A joint dragged down the shoulder of a thick arm is kept as exactly the cells it was dragged
    /// across, a drag over empty canvas is refused, and the limb it parts off is the whole arm
    /// beyond that line, while the line itself stays with the body.
    /// </summary>
    private static bool CheckJointRunClaimsDrag()
    {
        var design = new MobDesign();
        design.Paint(32, 0, 16, MobMaterial.Fur);
        design.Fill(32, 0, 32, 9, 16, MobMaterial.Fur);     // the body, on the centre column
        design.Fill(26, 6, 31, 8, 16, MobMaterial.Fur);     // a thick arm three rows deep off its side
        if (!design.MarkJoint(MobJointKind.Arm, 31, 6, 16, 31, 8))
        {
            Console.WriteLine("    a joint dragged down the arm's shoulder was refused");
            return false;
        }
        var dragged = design.Joints.Single().Cells().ToHashSet();
        if (!dragged.SetEquals(new[] { (31, 6), (31, 7), (31, 8) }))
        {
            Console.WriteLine($"    the joint holds {string.Join(" ", dragged)}, not the three cells it was dragged across");
            return false;
        }
        if (design.MarkJoint(MobJointKind.Arm, 24, 6, 16, 24, 8))
        {
            Console.WriteLine("    a joint dragged over empty canvas was kept");
            return false;
        }

        var print = design.ToBlueprint("run_probe", new MobBlueprint());
        var arms = MobParts.Split(print).Where(p => p.Kind == MobPartKind.Arm).ToList();
        var beyond = (from x in Enumerable.Range(26, 5) from y in Enumerable.Range(6, 3) select (x, y)).ToHashSet();
        if (arms.Count != 1 || !arms[0].Cells.Select(c => (c.X, c.Y)).ToHashSet().SetEquals(beyond))
        {
            Console.WriteLine($"    the run parted off {arms.Sum(a => a.Cells.Count)} cells in {arms.Count} arm(s), not the {beyond.Count} beyond its line");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A design becomes a kind carrying its own numbers, its stature held between a tenth of a
    /// metre and thirty and its width to its stature, a person always a person's size - and a
    /// person who is not hostile never fights.
    /// </summary>
    private static bool CheckBlueprintBecomesKind()
    {
        var numbers = new MobBlueprint
        {
            Id = "kind_probe", Name = "Kind Probe", HeightMetres = 3f, HealthPoints = 77f, DamagePoints = 9f,
            WalkSpeedMetres = 1.5f, ChaseSpeedMetres = 4f, AttackRangeMetres = 2.2f, AttackInterval = 1.3f, AggroRangeMetres = 18f,
        };
        var kind = MobKind.FromBlueprint(numbers);
        if (kind.DesignId != "kind_probe" || kind.HeightMetres != 3f || kind.BaseHealth != 77f || kind.BaseDamage != 9f
            || kind.WalkSpeedMetres != 1.5f || kind.ChaseSpeedMetres != 4f || kind.AttackRangeMetres != 2.2f
            || kind.AttackInterval != 1.3f || kind.AggroRangeMetres != 18f)
        {
            Console.WriteLine($"    the design's numbers did not reach the kind: {kind}");
            return false;
        }

        float tall = MobKind.FromBlueprint(new MobBlueprint { Id = "tall", Name = "Tall", HeightMetres = 500f }).HeightMetres;
        float tiny = MobKind.FromBlueprint(new MobBlueprint { Id = "tiny", Name = "Tiny", HeightMetres = 0.01f }).HeightMetres;
        if (tall != MobKind.MaxDesignedHeightMetres || tiny != 0.1f)
        {
            Console.WriteLine($"    a 500 m design stands {tall} m and a 1 cm one {tiny} m");
            return false;
        }

        // A one-column pole and a wide flat slab: the width follows the cells, within its bounds.
        MobBlueprint Shaped(int across, int up)
        {
            var print = new MobBlueprint { Id = "shape", Name = "Shape", HeightMetres = 3f };
            for (int x = 0; x < across; x++)
                for (int y = 0; y < up; y++)
                    print.Cells.Add(new MobCellData { X = 10 + x, Y = y, S = 16, Material = MobMaterial.Fur });
            return print;
        }
        float pole = MobKind.FromBlueprint(Shaped(1, 20)).WidthMetres;
        float slab = MobKind.FromBlueprint(Shaped(40, 2)).WidthMetres;
        if (pole != 0.3f || slab != 4.5f)
        {
            Console.WriteLine($"    a pole came out {pole} m wide and a slab {slab} m, not 0.3 and 4.5");
            return false;
        }

        var person = MobKind.FromBlueprint(new MobBlueprint { Id = "person", Name = "Person", IsNpc = true, Hostile = true, HeightMetres = 9f });
        if (person.HeightMetres != MobKind.PersonHeightMetres || person.WidthMetres != 0.6f)
        {
            Console.WriteLine($"    a person stands {person.HeightMetres} m by {person.WidthMetres} m");
            return false;
        }
        var friend = MobKind.FromBlueprint(new MobBlueprint { Id = "friend", Name = "Friend", IsNpc = true, Hostile = false, DamagePoints = 30f, AggroRangeMetres = 25f });
        if (friend.BaseDamage != 0f || friend.Aggressive)
        {
            Console.WriteLine($"    a person who is not hostile still fights: {friend.BaseDamage} damage, aggressive {friend.Aggressive}");
            return false;
        }
        return true;
    }
}
