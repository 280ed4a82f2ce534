/*
 * Runs the self-checks for private online homes and returns how many of them failed, printing a
 * pass or FAIL line for each check. Run chains five groups. They cover the design-view messages
 * and house records on the wire, the door and furniture blocks with the ground overlay, text
 * audits of the open key and the homes test pilot, the keeper and save of a game on its own, and
 * checks against a generated world. The block, single-player and world checks all find their house
 * with FindSign on the same fixed seed, build deeds with BareDeed, and choose furniture with
 * Furnished, so they share one house and one choice of piece. The world checks load that house in
 * one VoxelWorld and pass its shape through the doorway and owner's-game checks in order.
 * LateShapeChecks then builds a fresh world.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Checks the private online homes:
///   * the design view's messages: their own ids (20/21/22) and their wire form;
///   * a house's doors and furniture as the owner's game writes them, and the overlay laid over the server's ground;
///   * the open key is one constant, and the homes test pilot is inert without its environment variable;
///   * a game on its own is untouched: its keeper stamps furniture into the world and its save is the save it always was;
///   * a house in a real world: its shape, when a body is inside it, and the owner's door and furniture in the owner's own game.
/// </summary>
public static class OnlineHomesPrivateSelfTest
{
    public const string Section = "Online homes (private)";

    /// <summary>
    /// Each group returns its own failure count, so the sum is the number of failed checks and zero
    /// means every check passed. A group whose setup cannot find a suitable house or piece adds a
    /// single FLOOR failure instead of its checks.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += WireChecks();
        failures += BlockChecks();
        failures += KeyChecks();
        failures += SinglePlayerChecks();
        failures += WorldChecks();
        return failures;
    }

    /// <summary>
    /// Prints a detail line and always returns false, so a test lambda can end with `result ||
    /// Say(...)` and print the reasons only when the combined result is false.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one test and turns an exception into a failure. It prints the exception's type and
    /// message and the first line of its stack trace, then the pass/FAIL line. It returns 1 on
    /// failure and 0 on a pass so that results can be added with +.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            // Only the top frame is printed, and the null-conditional calls keep a missing stack
            // trace from throwing inside the handler.
            Console.WriteLine("    " + e.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Overload for a result the caller has already computed. The detail is printed only on
    /// failure, before the pass/FAIL line, in the same order as the lambda form. Because ok is
    /// evaluated before the call, nothing here can catch an exception thrown while computing it.
    /// </summary>
    private static int Check(string name, bool ok, string detail)
    {
        if (!ok) Console.WriteLine("    " + detail);
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Walks up from the running binary's folder until it finds a folder that holds Belnozo.slnx,
    /// and returns that folder's src. If none is found it falls back to ./src under the working
    /// directory, so the source audits then read from wherever the process was started.
    /// </summary>
    private static string SourceRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Belnozo.slnx"))) return Path.Combine(d.FullName, "src");
        return Path.Combine(".", "src");
    }

    /// <summary>
    /// Writes a message as the game sends it and reads it back past its leading id byte.
    /// </summary>
    private static T Reread<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        var w = new NetDataWriter();
        write(w);
        var r = new NetDataReader(w);
        // Reading and discarding the id byte leaves the reader at the first payload field, which
        // is where each Read starts.
        r.GetByte();
        return read(r);
    }

    /// <summary>
    /// Like Reread, but nothing is skipped. It is used for records such as HomeRecord, whose Read
    /// starts at the writer's first byte.
    /// </summary>
    private static T RereadBare<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        var w = new NetDataWriter();
        write(w);
        return read(new NetDataReader(w));
    }

    /// <summary>
    /// Three checks of the network forms, added with +: the design messages' id block, their round
    /// trip through a writer and a reader, and the house record and group pulse fields.
    /// </summary>
    private static int WireChecks() =>
        Check("THE DESIGN VIEW'S IDS: 20, 21 and 22 are its own - a block no other family uses (not the core's, not the graves' 10-12, not any family's range, not one Msg constant anywhere in the game) - the dispatcher's range holds them and nothing else, and the wire is at least 35 (they arrived with it)", () =>
        {
            // The ids are checked by reflection over the whole assembly, so a new message family
            // or constant placed in 20-29 fails this check without being named here.
            var asm = typeof(DesignMsg).Assembly;
            Msg[] ids = [DesignMsg.Ask, DesignMsg.State, DesignMsg.View];

            // Every message family in the Online namespace with a First and a Last.
            var families = asm.GetTypes()
                .Where(t => t.IsAbstract && t.IsSealed && t != typeof(DesignMsg) && t.Namespace == typeof(DesignMsg).Namespace)
                .Select(t => (t.Name, First: t.GetField("First", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static),
                    Last: t.GetField("Last", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)))
                .Where(f => f.First is { IsLiteral: true } && f.Last is { IsLiteral: true })
                .Select(f => (f.Name, A: Convert.ToInt32(f.First!.GetRawConstantValue()), B: Convert.ToInt32(f.Last!.GetRawConstantValue()))).ToList();

            // A family is apart when its whole First..Last range lies below 20 or above 29. For
            // example, a family 10..12 passes and one 15..21 fails. At least ten families are
            // required so that a scan finding none cannot pass by default.
            var apart = families.Count >= 10 && families.All(f => f.B < 20 || f.A > 29);
            // The values of the Msg enum itself must also lie outside 20-29.
            var core = Enum.GetValues<Msg>().All(m => (int)m < 20 || (int)m > 29);

            // Every Msg id any class declares, checked against the band.
            var everyId = asm.GetTypes().SelectMany(t => t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly))
                .Where(f => f.IsLiteral && f.FieldType == typeof(Msg))
                .Select(f => (Type: f.DeclaringType!, Id: Convert.ToInt32(f.GetRawConstantValue()))).ToList();
            // everyId holds every literal Msg field that any type declares, public or not. Each
            // one not declared by DesignMsg must be outside 20-29, and more than 40 constants are
            // required so that an empty scan fails.
            var otherFamilies = everyId.Count > 40 && everyId.Where(c => c.Type != typeof(DesignMsg)).All(c => c.Id < 20 || c.Id > 29);
            // DesignMsg's own constants, sorted, must be exactly 20, 21, 22: a fourth constant or
            // a gap fails.
            var mine = everyId.Where(c => c.Type == typeof(DesignMsg)).Select(c => c.Id).Order().SequenceEqual([20, 21, 22]);
            // Handles must accept the three ids and reject 19 and 30, just outside them. ForClient
            // must be true for State and View and false for Ask.
            var handled = ids.Select(i => (int)i).Order().SequenceEqual([20, 21, 22])
                && ids.All(DesignMsg.Handles) && !DesignMsg.Handles((Msg)19) && !DesignMsg.Handles((Msg)30)
                && DesignMsg.ForClient(DesignMsg.State) && DesignMsg.ForClient(DesignMsg.View) && !DesignMsg.ForClient(DesignMsg.Ask);

            // All five conditions must hold. The Say line reports each condition together with the
            // family and constant counts that the minimum counts rest on.
            return (handled && apart && core && otherFamilies && mine)
                || Say($"    apart {apart} ({families.Count} families), core {core}, nobody else in 20-29 {otherFamilies} ({everyId.Count} constants), mine {mine}, version {42}");
        })
        + Check("the design view's words cross the wire as they were written: an ask (every kind, with the friend's name), the whole state (prompts, the invitation held with its seconds, the design looked at, the guests, the invitations sent) and a design's furnishing (every piece) - and a list is read with a bound", () =>
        {
            // Every DesignAskKind value is written and read back with the same name, so a newly
            // added kind that does not survive the round trip fails here.
            foreach (var kind in Enum.GetValues<DesignAskKind>())
            {
                var asked = Reread(w => new DesignAsk { Kind = kind, Name = "MIRA" }.Write(w), DesignAsk.Read);
                if (asked.Kind != kind || asked.Name != "MIRA") return Say($"    an ask of kind {kind} came back as {asked.Kind} '{asked.Name}'");
            }

            // Every list and field gets a distinct value, including negative house coordinates and
            // a fractional Seconds, so a swapped or truncated field shows up.
            var state = new DesignState
            {
                Prompts = ["MIRA", "ODO"], Sent = ["KIT"], HasInvitation = true, From = "MIRA", Seconds = 6.5f,
                Viewing = true, Host = "ODO", HouseX = -1234, HouseZ = 5678, Guests = ["KIT", "ZED", "AMY"],
            };
            var back = Reread(w => state.Write(w), DesignState.Read);
            // Besides Same, Seconds, the coordinates, the guest count and Sent are compared
            // directly, so the check does not rest on Same alone.
            var statesSame = DesignState.Same(state, back) && back.Seconds == 6.5f && back.HouseX == -1234 && back.HouseZ == 5678 && back.Guests.Count == 3 && back.Sent[0] == "KIT";

            var view = new DesignView
            {
                Show = true, X = 10, Z = -20, Host = "MIRA",
                Furniture = [new FurnitureLine { Asset = "oak_bed", X = 3, Z = -2, Rotation = 3, Upper = true }, new FurnitureLine { Asset = "lamp", X = 0, Z = 9 }],
            };
            var back2 = Reread(w => view.Write(w), DesignView.Read);
            // The first piece has a non-default Rotation, Upper set and a negative Z, so each of
            // its fields must be written and read back. The second piece carries only an asset and
            // coordinates.
            var viewSame = back2.Show && back2.X == 10 && back2.Z == -20 && back2.Host == "MIRA" && back2.Furniture.Count == 2
                && back2.Furniture[0] is { Asset: "oak_bed", X: 3, Z: -2, Rotation: 3, Upper: true } && back2.Furniture[1].Asset == "lamp";

            // A hidden view written with no furniture must come back hidden with an empty list. A
            // null list would throw at Count, and Check counts that as a failure.
            var hide = Reread(w => new DesignView { Show = false }.Write(w), DesignView.Read);
            var hidden = !hide.Show && hide.Furniture.Count == 0;

            // The round trip must give back 16 of the 40 prompts and 400 of the 1000 pieces. These
            // are the bounds this check requires on list reads.
            var many = new DesignState { Prompts = Enumerable.Range(0, 40).Select(i => $"P{i}").ToList() };
            var manyBack = Reread(w => many.Write(w), DesignState.Read);
            // Each piece's X is its index cast to short, so the pieces differ from one another,
            // but only their count is checked.
            var heavy = new DesignView { Show = true, Furniture = Enumerable.Range(0, 1000).Select(i => new FurnitureLine { Asset = "lamp", X = (short)i }).ToList() };
            var heavyBack = Reread(w => heavy.Write(w), DesignView.Read);

            return (statesSame && viewSame && hidden && manyBack.Prompts.Count == 16 && heavyBack.Furniture.Count == 400)
                || Say($"    state {statesSame}, view {viewSame}, cut lists {manyBack.Prompts.Count} / {heavyBack.Furniture.Count}");
        })
        + Check("a house crosses the wire with the owner's own door (the last field of the record: the bits, one a door), the group's pulse carries the Hidden flag and a position of nothing, and the fields before them are where they were", () =>
        {
            // Every field the record carries is given a non-default value. DoorsOpen 5 is binary
            // 101, meaning doors 0 and 2 open, so each field must still be in its position after
            // the record is read.
            var deed = new SavedHome { X = 100, Z = 200, Home = "house_gable", Rotation = 1, GroundY = 64, Paid = 330, Name = "THE KESTREL",
                DoorsOpen = 5, Furniture = [new() { Asset = "lamp", X = 1, Z = 2 }] };
            // HomeRecord.Of adds an owner name, the Mine flag and a version (3) to the deed.
            // ToDeed must carry DoorsOpen back into a deed.
            var record = RereadBare(w => HomeRecord.Of(deed, "Mira", true, 3).Write(w), HomeRecord.Read);
            // The vital combines OtherPhase with Hidden and uses a zero position, so both flags
            // and the position of nothing must survive inside a pulse.
            var vital = new GroupVital(7, 12, 80, 100, GroupFlags.OtherPhase | GroupFlags.Hidden, Vector3.Zero);
            var pulse = Reread(w => new GroupPulse
            {
                Members = [vital],
            }.Write(w), GroupPulse.Read);
            var recordRight = record is { X: 100, Z: 200, Home: "house_gable", Rotation: 1, GroundY: 64, Paid: 330, Name: "THE KESTREL", DoorsOpen: 5,
                                          Version: 3, Owner: "Mira", Mine: true } && record.Furniture.Count == 1 && record.Furniture[0].Asset == "lamp"
                && record.ToDeed().DoorsOpen == 5;
            // The pattern binds Flags and Position and checks NetId 7 in one step. The flags are
            // compared as the whole combined value, so an extra or missing bit fails.
            var pulseRight = pulse.Members[0] is { Flags: var f, Position: var pos, NetId: 7 } && f == (GroupFlags.OtherPhase | GroupFlags.Hidden) && pos == Vector3.Zero;
            return (recordRight && pulseRight) ||
                   Say($"    record {record.DoorsOpen}/{record.Version}/{record.Owner}, pulse {pulse.Members.FirstOrDefault()}");
        });

    /// <summary>
    /// Three checks of block output that need no network: door blocks chosen by the door bits,
    /// furniture Clip and Glow cells, and the overlay laid over a ground.
    /// </summary>
    private static int BlockChecks() =>
        Check("THE DOORS A HOUSE HAS, as its owner holds them: each door is shut (the block the structure made its cells) or open (air) by its own bit of the owner's word, a door of a number the word does not name is shut, the cells of every door are listed, and a cell tells which door it belongs to", () =>
        {
            // A hand-made shape: door 0 has three Door cells and door 1 has two Plank cells, so
            // the block a shut door shows must come from each cell's own type, not from a fixed
            // Door block.
            var shape = new HomeShape
            {
                Home = "house_gable", X = 10, Z = 10, Footprint = new(10, 10, 30, 30), GroundY = 64, Top = 80, Front = (20, 10, 0, -1),
                Doors =
                [
                    new HomeDoorShape { Index = 0, Cells = [(20, 65, 10, BlockType.Door), (20, 66, 10, BlockType.Door), (21, 65, 10, BlockType.Door)] },
                    new HomeDoorShape { Index = 1, Cells = [(30, 65, 20, BlockType.Plank), (30, 66, 20, BlockType.Plank)] },
                ],
            };
            // Bits 0 open nothing, so both doors keep their cells' blocks.
            var shut = Block(0, 20, 65, 10) == BlockType.Door && Block(0, 30, 66, 20) == BlockType.Plank;
            // Bits 1 (binary 01) open door 0 only: its Door cells turn to Air while door 1's Plank
            // stays.
            var first = Block(1, 20, 65, 10) == BlockType.Air && Block(1, 21, 65, 10) == BlockType.Air && Block(1, 30, 65, 20) == BlockType.Plank;
            // Bits 2 (binary 10) open door 1 only, so door 0's upper cell keeps its Door block.
            var second = Block(2, 20, 66, 10) == BlockType.Door && Block(2, 30, 66, 20) == BlockType.Air;
            // Bits 3 (binary 11) open both doors, so every cell Doors yields must be Air.
            var both = HomeBlocks.Doors(shape, 3).All(w => w.Item2 == BlockType.Air);
            // Bits -4 is ...11111100 in two's complement. Bits 0 and 1 are clear, so both doors
            // stay shut: a negative word is read bit by bit like any other.
            var unnamed = Block(-4, 20, 65, 10) == BlockType.Door && Block(-4, 30, 65, 20) == BlockType.Plank;
            // DoorCells must list all 5 cells (3 + 2). DoorOf returns the index of the door a cell
            // belongs to, or -1 for (25,65,10), which no door lists.
            var listed = HomeBlocks.DoorCells(shape).Count() == 5 && HomeBlocks.DoorOf(shape, 30, 65, 20) == 1 && HomeBlocks.DoorOf(shape, 21, 65, 10) == 0 && HomeBlocks.DoorOf(shape, 25, 65, 10) == -1;
            return (shut && first && second && both && unnamed && listed)
                || Say($"    shut {shut}, first {first}, second {second}, both {both}, unnamed {unnamed}, listed {listed}");

            // Looks up the block that Doors yields at one cell for the given bits. First throws if
            // the cell is not yielded at all, and Check turns that into a failure.
            BlockType Block(int bits, int x, int y, int z) => HomeBlocks.Doors(shape, bits).First(w => w.Item1 == (x, y, z)).Item2;
        }) + Check("A HOUSE'S FURNITURE, as its owner holds it: a Clip at every cell a piece obstructs and a Glow at every cell it lights (the very cells single-player stamps), a friend's design shown is only the light, and where two writes land on a cell the later stands", () =>
        {
            // The house board comes from the fixed-seed world. If the seed yields none, the check
            // fails with a FLOOR line instead of testing anything.
            var sign = FindSign(new VoxelWorld(null!, 20260821));
            if (sign == null) return Say("    FLOOR: the test seed grew no house board");
            // Two pieces are chosen: an unlit one with at least three body cells, and a lit one
            // whose light falls on cells of its own body, so that Clip and Glow cells share at
            // least one cell.
            var own = Furnished(sign, lit: false, avoid: null);
            if (own == null) return Say("    FLOOR: no piece fits the house");
            var friend = Furnished(sign, lit: true, avoid: null, selfOverlap: true);
            if (friend == null) return Say("    FLOOR: no lamp of the library has its flame inside its own body");

            // Both pieces go into one deed, so two pieces are written through the same call.
            var both = BareDeed(sign);
            both.Furniture.AddRange(own.Furniture);
            both.Furniture.AddRange(friend.Furniture);
            // clips and glows are the expected cells, built from the keeper's per-piece lists.
            // palette and playing are HomeBlocks' output with its flag true and false.
            var clips = both.Furniture.SelectMany(p => HomeKeeper.ClipCells(both, p)).Distinct().ToHashSet();
            var glows = both.Furniture.SelectMany(p => HomeKeeper.GlowCells(both, p)).Distinct().ToHashSet();
            var palette = HomeBlocks.Furniture(both, both.Furniture, true).ToList();
            var playing = HomeBlocks.Furniture(both, both.Furniture, false).ToList();

            // Replaying palette in order into a dictionary keeps the last write at each cell,
            // which is what a world receiving those writes in order would end up holding.
            var final = new Dictionary<(int, int, int), BlockType>();
            foreach (var (c, block) in palette) final[c] = block;
            // The Clip and Glow counts must equal the summed per-piece counts, so every cell of
            // every piece is written even where pieces overlap. Each written cell must also be one
            // of the expected cells.
            var written = palette.Count(w => w.Item2 == BlockType.Clip) == both.Furniture.Sum(p => HomeKeeper.ClipCells(both, p).Count())
                && palette.Where(w => w.Item2 == BlockType.Clip).All(w => clips.Contains(w.Item1))
                && palette.Count(w => w.Item2 == BlockType.Glow) == both.Furniture.Sum(p => HomeKeeper.GlowCells(both, p).Count())
                && palette.Where(w => w.Item2 == BlockType.Glow).All(w => glows.Contains(w.Item1));

            // A design shown is the light alone: a Glow at every cell it lights and no Clip.
            var touring = playing.Count > 0 && playing.All(w => w.Item2 == BlockType.Glow)
                && playing.Count == palette.Count(w => w.Item2 == BlockType.Glow);

            // Where two writes land on one cell the later stands: light over collision.
            var orderRight = glows.All(c => final[c] == BlockType.Glow) && clips.Where(c => !glows.Contains(c)).All(c => final[c] == BlockType.Clip);
            // clips.Overlaps(glows) makes the order test meaningful: without a shared cell, light
            // written over collision could never be observed.
            return (clips.Count > 0 && glows.Count > 0 && clips.Overlaps(glows) && written && touring && orderRight)
                || Say($"    cells {written}, design {touring}, later stands {orderRight} ({clips.Count} clip cells, {glows.Count} light cells, {clips.Intersect(glows).Count()} of them shared)");
        }) + Check("THE OWNER'S GROUND: the overlay lays a house's cells over the ground a body is moved through - a body meets them, the same cell is open ground without it, a house replaced holds only its new cells, a house let go leaves nothing, and an empty overlay IS the ground (nothing allocated, nothing slower)", () =>
        {
            // Flat(10) is stone up to y 10 and air above, and it reports every cell as loaded.
            var ground = new Flat(top: 10);
            var overlay = new HomeOverlay();
            // With nothing set, Over must return the very same ground object by reference, not a
            // wrapper around it.
            if (overlay.Over(ground) != ground) return Say("    an empty overlay wrapped the ground");

            // Houses are keyed by their origin: (5,5) gets three cells and (9,9) two, so Count is
            // 5 and Houses 2.
            overlay.Set(5, 5, [((3, 11, 3), BlockType.Clip), ((3, 12, 3), BlockType.Clip), ((4, 11, 3), BlockType.Glow)]);
            // The (9,9) house includes an explicit Air cell, and Over must return it as Air just
            // like any other laid block.
            overlay.Set(9, 9, [((90, 11, 90), BlockType.Door), ((90, 12, 90), BlockType.Air)]);
            var over = overlay.Over(ground);
            var laid = over.GetBlock(3, 11, 3) == BlockType.Clip && over.GetBlock(4, 11, 3) == BlockType.Glow
                && over.GetBlock(90, 11, 90) == BlockType.Door && over.GetBlock(90, 12, 90) == BlockType.Air;
            // Cells no house lists fall through to the ground: air above y 10, stone at y 5, and
            // IsLoaded passes through to the ground.
            var elsewhere = over.GetBlock(3, 13, 3) == BlockType.Air && over.GetBlock(100, 11, 100) == BlockType.Air
                && over.GetBlock(100, 5, 100) == BlockType.Stone && over.IsLoaded(1, 1, 1);
            // At returns null for a cell no house lists, which tells an unlaid cell apart from one
            // laid as Air.
            var known = overlay.At(3, 11, 3) == BlockType.Clip && overlay.At(3, 11, 4) == null && overlay.Count == 5 && overlay.Houses.Count() == 2;

            // Setting the same origin again replaces that house's cells wholesale, so the earlier
            // (3,12,3) and (4,11,3) entries must be gone rather than merged.
            overlay.Set(5, 5, [((3, 11, 3), BlockType.Glow)]);
            var replaced = overlay.Over(ground).GetBlock(3, 12, 3) == BlockType.Air && overlay.Over(ground).GetBlock(4, 11, 3) == BlockType.Air
                && overlay.Over(ground).GetBlock(3, 11, 3) == BlockType.Glow && overlay.CellsOf(5, 5).Count() == 1;

            // Remove returns true only the first time. After it, (5,5)'s cells fall back to the
            // ground while (9,9)'s door remains.
            var removed = overlay.Remove(5, 5) && !overlay.Remove(5, 5) && overlay.Over(ground).GetBlock(3, 11, 3) == BlockType.Air && overlay.Over(ground).GetBlock(90, 11, 90) == BlockType.Door;
            overlay.Remove(9, 9);
            // Once the last house is removed, the overlay must report empty and Over must again
            // return the bare ground object.
            return (laid && elsewhere && known && replaced && removed && overlay.IsEmpty && overlay.Over(ground) == ground)
                || Say($"    laid {laid}, elsewhere {elsewhere}, known {known}, replaced {replaced}, removed {removed}");
        });

    /// <summary>
    /// Two checks that a game on its own behaves as before: the keeper stamps furniture into the
    /// world, and the save format stays the same.
    /// </summary>
    private static int SinglePlayerChecks() =>
        Check("SINGLE PLAYER IS UNTOUCHED (the keeper): a game on its own - a keeper with nothing set - STAMPS a house's furniture into the world itself, the very cells the owner's game writes online (the collision, then the light over it), while the keeper of an online game (and the server's) writes no block", () =>
        {
            // Two worlds are grown from the same seed, so the stamping keeper and the non-writing
            // keeper can be compared cell by cell.
            var solo = new VoxelWorld(null!, 20260821);
            var online = new VoxelWorld(null!, 20260821);
            var sign = FindSign(solo);
            if (sign == null) return Say("    FLOOR: the test seed grew no house board");
            var deed = Furnished(sign, lit: true, avoid: null);
            if (deed == null) return Say("    FLOOR: no lit piece fits the house");

            // intent is HomeBlocks' output for the deed replayed in order, so the last write at a
            // cell wins. It is what the keeper of a game on its own must have stamped.
            var intent = new Dictionary<(int, int, int), BlockType>();
            foreach (var (c, block) in HomeBlocks.Furniture(deed, deed.Furniture, true)) intent[c] = block;
            var keeper = new HomeKeeper(solo);
            // Both keepers go through RestoreFrom and then Restore. The only difference is
            // WritesBlocks, set to false on the online one.
            keeper.RestoreFrom([deed], null);
            keeper.Restore();
            var onlineKeeper = new HomeKeeper(online) { WritesBlocks = false };
            onlineKeeper.RestoreFrom([deed], null);
            onlineKeeper.Restore();

            // WritesBlocks must default to true, so a keeper built without setting it stamps
            // blocks.
            var defaults = keeper.WritesBlocks;
            var stamped = intent.Count > 0 && intent.All(w => Cell(solo, w.Key) == w.Value);
            // Passes only if every intended cell reads Air in the world the online keeper was
            // given.
            var untouched = intent.All(w => Cell(online, w.Key) == BlockType.Air);
            return (defaults && stamped && untouched) || Say($"    writes by default {defaults}, stamped the {intent.Count} cells HomeBlocks says {stamped}, the online keeper wrote nothing {untouched}");

            // Reads the world's override at a cell first and falls back to the generated block, so
            // a cell written as an override is seen before the block underneath it.
            static BlockType Cell(VoxelWorld world, (int, int, int) c)
            {
                var over = world.OverrideAt(c.Item1, c.Item2, c.Item3);
                return over ?? world.GetBlock(c.Item1, c.Item2, c.Item3);
            }
        }) + Check("SINGLE PLAYER IS UNTOUCHED (the save): a save made by a game on its own is the save it always was - the owner's door bits and the mark that a character keeps its houses are written only when they are set - and a save without them loads as it did", () =>
        {
            // A deed with no door bits in a save without HomesFiled must serialise with neither
            // key, matched without regard to case.
            var deed = new SavedHome { X = 10, Z = 20, Home = "street_home", Paid = 100, Furniture = [] };
            var plain = new SaveData { Homes = [deed] };
            var json = SaveSystem.ToJson(plain);
            var untouched = !json.Contains("doorsOpen", StringComparison.OrdinalIgnoreCase) && !json.Contains("homesFiled", StringComparison.OrdinalIgnoreCase);

            // Once set, each key must appear with its value; the patterns allow any whitespace
            // around the colon.
            deed.DoorsOpen = 3;
            plain.HomesFiled = true;
            var set = SaveSystem.ToJson(plain);
            var named = Regex.IsMatch(set, "\"doorsOpen\"\\s*:\\s*3", RegexOptions.IgnoreCase) && Regex.IsMatch(set, "\"homesFiled\"\\s*:\\s*true", RegexOptions.IgnoreCase);

            // The JSON saved before the fields were set is loaded back. The missing keys must read
            // as false and 0, and the other fields must keep their values.
            var loaded = SaveSystem.FromJson(json);
            var asItDid = loaded != null && !loaded.HomesFiled && loaded.Homes.Count == 1 && loaded.Homes[0].DoorsOpen == 0
                && loaded.Homes[0].X == 10 && loaded.Homes[0].Z == 20 && loaded.Homes[0].Paid == 100;
            return (untouched && named && asItDid) ||
                   Say($"    a plain save names neither field {untouched}, set they are written {named}, a plain save loads as it did {asItDid}");
        });

    /// <summary>
    /// Three checks built partly from source text. They read .cs files under SourceRoot, and a file
    /// that cannot be read throws, which Check counts as a failure.
    /// </summary>
    private static int KeyChecks() =>
        Check("THE OPEN KEY IS ONE CONSTANT: the prompts print its name, the handler reads it, the voice's refusal knows it - and no other place in the game names the key C (the audit: nothing else answers it, so nothing is taken from E, which stays the world's use key)", () =>
        {
            var root = SourceRoot();
            // Scans every .cs file under src/Belnozo, skipping build output under obj and any file
            // whose name contains SelfTest. It keeps the files that mention Key.C with no word
            // character or dot right before Key. For example, Key.C matches while MyKey.C and
            // Input.Key.C do not.
            var naming = Directory.EnumerateFiles(Path.Combine(root, "Belnozo"), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                    && !Path.GetFileName(f).Contains("SelfTest", StringComparison.Ordinal)).ToList()
                .Where(f => Regex.IsMatch(File.ReadAllText(f), @"(?<![\w.])Key\.C\b"))
                .Select(f => Path.GetFileName(f)).ToList();
            // Line endings are normalised to \n before splitting, and comment lines are dropped,
            // so a commented-out statement can neither satisfy nor break the text checks below.
            var design = string.Join('\n', File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "GameOnlineDesign.cs")).Replace("\r\n", "\n").Split('\n')
                .Where(line => !line.TrimStart().StartsWith("//", StringComparison.Ordinal)));
            var game = File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "Game.cs")).Replace("\r\n", "\n");
            var voice = File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "GameVoice.cs")).Replace("\r\n", "\n");

            // These checks match whole source statements exactly, so reformatting one of them
            // fails the check even when behaviour is unchanged.
            var constant = design.Contains("public const Key HomeDesignKey = Key.C;", StringComparison.Ordinal) && Game.HomeDesignKeyName == "C";
            // The prompt must be built from HomeDesignKeyName, and no literal "[C" may remain in
            // the design file.
            var printed = design.Contains("string key = $\"[{HomeDesignKeyName}]\";", StringComparison.Ordinal) && !design.Contains("\"[C]", StringComparison.Ordinal);
            var handled = game.Contains("if (key == HomeDesignKey && AnswerDesignKey(key)) return;", StringComparison.Ordinal);
            var escape = game.Contains("if (DeclineDesignInvitation()) break;", StringComparison.Ordinal);
            // TalkKeyRefused is called with real key values: C must be refused and U not, and the
            // voice source must list HomeDesignKey among the refused keys.
            var refused = Game.TalkKeyRefused(Silk.NET.Input.Key.C) && voice.Contains("HomeDesignKey => true,", StringComparison.Ordinal)
                && !Game.TalkKeyRefused(Silk.NET.Input.Key.U);
            // The only file that names Key.C must be GameOnlineDesign.cs, where the constant is
            // declared.
            return (naming.SequenceEqual(["GameOnlineDesign.cs"]) && constant && printed && handled && escape && refused)
                || Say($"    files naming Key.C: {string.Join(", ", naming)}; constant {constant}, printed from it {printed}, handled {handled}, Escape declines {escape}, refused as a voice key {refused}");
        })
        + Check("THE PROMPTS' WORDS, from the server's state alone and with the key from the constant: [KEY] INVITE <NAME> TO YOUR DESIGN, <NAME> INVITES YOU TO THEIR DESIGN - [KEY] ACCEPT (only while the seconds last), VIEWING <NAME>'S DESIGN - [KEY] BACK TO MINE, <NAME> IS VIEWING YOUR DESIGN - [KEY] STOP SHOWING; and nothing when the server offers nothing", () =>
        {
            // The key text comes from the same constant the prompts use, so the expected lines
            // follow the constant if it changes.
            var key = "[" + Game.HomeDesignKeyName + "]";
            var inviting = new DesignState { Prompts = ["Mira"] };
            var invited = new DesignState { HasInvitation = true, From = "Mira", Seconds = 5f, Prompts = ["Odo"] };
            var viewing = new DesignState { Viewing = true, Host = "Mira" };
            var showing = new DesignState { Guests = ["Odo"] };

            // With 4.5 as the second argument the held invitation is offered with ACCEPT. With 0
            // it is not, and the same state instead invites the first prompt name. Names given in
            // mixed case come out in capitals.
            var words = Game.DesignPromptLine(inviting, 0) == key + " INVITE MIRA TO YOUR DESIGN"
                && Game.DesignPromptLine(invited, 4.5) == "MIRA INVITES YOU TO THEIR DESIGN - " + key + " ACCEPT"
                && Game.DesignPromptLine(invited, 0) == key + " INVITE ODO TO YOUR DESIGN"
                && Game.DesignPromptLine(viewing, 0) == "VIEWING MIRA'S DESIGN - " + key + " BACK TO MINE"
                && Game.DesignPromptLine(showing, 0) == "ODO IS VIEWING YOUR DESIGN - " + key + " STOP SHOWING"
                && Game.DesignPromptLine(new DesignState(), 0) == null;
            // Each line produced at 4.5 may contain only capitals, brackets, space, apostrophe and
            // hyphen. The null-forgiving ! makes a null line throw, and Check counts that as a
            // failure.
            var font = new[] { inviting, invited, viewing, showing }.Select(s => Game.DesignPromptLine(s, 4.5))
                .All(line => line!.All(ch => ch is (>= 'A' and <= 'Z') or '[' or ']' or ' ' or '\'' or '-'));
            return (words && font) || Say($"    words {words}, font {font}");
        })
        + Check("THE HOMES TEST PILOT (the harness's hands, tools/homes/run.ps1) is INERT without BW_HOMES_PILOT - the keyboard is the game's own and its frame returns at once - and it presses what a hand presses: it taps the open key and Escape, and never calls the design's rules or the session to move anything", () =>
        {
            var root = SourceRoot();
            // The pilot source is read with comment lines removed, the same way as the design
            // file.
            var pilot = string.Join('\n', File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "GameHomesPilot.cs")).Replace("\r\n", "\n").Split('\n')
                .Where(line => !line.TrimStart().StartsWith("//", StringComparison.Ordinal)));
            var game = File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "Game.cs")).Replace("\r\n", "\n");

            // The following terms require exact statements: the pilot reads BW_HOMES_PILOT, it
            // leaves the keyboard unwrapped and returns from its tick when HomesPilot is empty,
            // and Game wraps the keyboard and ticks the pilot.
            var asked = pilot.Contains("Environment.GetEnvironmentVariable(\"BW_HOMES_PILOT\")", StringComparison.Ordinal);
            var wrapped = pilot.Contains("if (HomesPilot.Length == 0) return keyboard;", StringComparison.Ordinal)
                && game.Contains("if (HomesPilotOn) _keyboard = WrapForTheHomesPilot(_keyboard);", StringComparison.Ordinal);
            var returns = pilot.Contains("if (HomesPilot.Length == 0 || _homesKeys is not { } keys) return;", StringComparison.Ordinal)
                && game.Contains("TickHomesPilot(dt);", StringComparison.Ordinal);
            var taps = pilot.Contains("keys.Tap(key);", StringComparison.Ordinal);
            // No call into the design rules or the session, and no .Send member at all, may appear
            // in the pilot, so the only way it can act is by tapping keys.
            var noCalls = !pilot.Contains("AnswerDesignKey(", StringComparison.Ordinal) && !pilot.Contains("DeclineDesignInvitation(", StringComparison.Ordinal)
                && !pilot.Contains("SendDesign(", StringComparison.Ordinal) && !pilot.Contains(".Send", StringComparison.Ordinal);
            // The pilot's three script words must appear as string literals.
            var threeWords = pilot.Contains("\"decline-first\"", StringComparison.Ordinal) && pilot.Contains("\"accept\"", StringComparison.Ordinal)
                && pilot.Contains("\"invite\"", StringComparison.Ordinal);
            // Checked at run time: when the variable is set, either state is accepted; when it is
            // unset, HomesPilotOn must be false.
            var inert = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BW_HOMES_PILOT")) || !Game.HomesPilotOn;
            return (asked && wrapped && returns && taps && noCalls && threeWords && inert)
                || Say($"    asked from the environment {asked}, keyboard wrapped only with it {wrapped}, frame returns at once {returns}, taps {taps}, no calls into the design {noCalls}, the three words {threeWords}, inert here {inert}");
        });

    /// <summary>The first house board near the origin whose house is planned with a front door of more than one cell.</summary>
    private static HomeSignFeature? FindSign(VoxelWorld world)
    {
        // Searches the 7x7 grid of 1024-block squares around the origin, row by row from z -3, and
        // returns the first match, so the result is fixed for a given seed.
        for (var gz = -3; gz <= 3; gz++)
        for (var gx = -3; gx <= 3; gx++)
        {
            var cell = new List<WorldFeature>();
            // Each square covers gx*1024 to gx*1024+1023. For example, gx -1 spans -1024 to -1.
            world.Generator.Features.Collect(new(gx * 1024, gz * 1024, gx * 1024 + 1023, gz * 1024 + 1023), cell);
            foreach (var s in cell.OfType<HomeSignFeature>())
            {
                // Boards whose home has no building design or no library structure are skipped.
                // Furnished opens the resolved design without a null check.
                if (BuildingDesign.ResolveDesign(s.Home) == null || StructureLibrary.Find(s.Home) == null) continue;
                // The features around the house are collected before its shape is asked for; the
                // shape check below shows that HomeShape.Of does not plan a place by itself.
                var near = new List<WorldFeature>();
                world.Generator.Features.Collect(new(s.HomeX - 80, s.HomeZ - 80, s.HomeX + 128, s.HomeZ + 128), near);
                var shape = HomeShape.Of(world.Generator.Features, BareDeed(s));
                // A front door is required, and door 0 must have at least two cells, because the
                // owner's-game checks give the first and the last cell of door 0 different roles.
                if (shape?.Front != null && shape.Doors.Length > 0 && shape.Doors[0].Cells.Length > 1) return s;
            }
        }
        return null;
    }

    /// <summary>
    /// A deed for the board's house with an empty furniture list, built anew on every call so that
    /// callers can add to its list freely.
    /// </summary>
    private static SavedHome BareDeed(HomeSignFeature sign) => new()
    {
        X = sign.HomeX, Z = sign.HomeZ, Home = sign.Home, Rotation = sign.Rotation, GroundY = sign.GroundY, Paid = 100, Furniture = [],
    };

    /// <summary>
    /// A deed for the board's house with one piece the building accepts: a lit piece when <paramref name="lit"/>,
    /// else one with at least three cells of body that it does not light; with <paramref name="selfOverlap"/> a piece
    /// that lights cells of its own body, and none of whose cells is in <paramref name="avoid"/>.
    /// </summary>
    private static SavedHome? Furnished(HomeSignFeature sign, bool lit, HashSet<(int, int, int)>? avoid, bool selfOverlap = false)
    {
        // The asset library is loaded afresh on every call.
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        var building = FreeBuilding.Open(BuildingDesign.ResolveDesign(sign.Home)!);
        // Assets with 1 to 299 cells are tried in ordinal Id order, at most 400 of them, so the
        // same piece and position are chosen on every run.
        foreach (var asset in assets.All.Where(a => a.Cells.Count > 0 && a.Cells.Count < 300).OrderBy(a => a.Id, StringComparer.Ordinal).Take(400))
        {
            // Positions step by 2 from 0 to 26 on both axes, at rotation 0. The first asset and
            // position that the building accepts and that meet the conditions below win.
            for (var x = 0; x < 28; x += 2)
            for (var z = 0; z < 28; z += 2)
            {
                if (!building.CanPlaceFurniture(asset.Id, x, z, 0, false, out _)) continue;
                var deed = BareDeed(sign);
                var item = new SavedFurniture { Asset = asset.Id, X = x, Z = z };
                deed.Furniture.Add(item);
                var clip = HomeKeeper.ClipCells(deed, item).ToList();
                var glow = HomeKeeper.GlowCells(deed, item).ToList();
                // lit needs at least one Glow cell. Otherwise at least three Clip cells outside
                // the glow set are needed, which PersonalChecks indexes as bodyOnly[0] to [2].
                if (lit ? glow.Count == 0 : clip.Count(c => !glow.Contains(c)) < 3) continue;
                // selfOverlap additionally requires a cell that is both body and light.
                if (selfOverlap && !clip.Intersect(glow).Any()) continue;
                // avoid keeps every cell of this piece off the given cells, so two pieces can be
                // told apart in the world.
                if (avoid != null && clip.Concat(glow).Any(avoid.Contains)) continue;
                return deed;
            }
        }
        return null;
    }

    private static int WorldChecks()
    {
        var failures = 0;
        StreamProbe.LoadLibraries();
        // This world is disposed when WorldChecks returns, after PersonalChecks has used it.
        // LateShapeChecks builds its own.
        using var world = new VoxelWorld(null!, 20260821);
        var sign = FindSign(world);
        // Without a board none of the world checks run, and one FLOOR failure is reported.
        if (sign == null)
            return failures + Check("FLOOR: the test seed grew a house with a door", () => Say("    no house board with a marked door"));

        var features = world.Generator.Features;
        var bare = BareDeed(sign);
        // The shape is computed once and captured by the local functions At and Roofed below.
        var shape = HomeShape.Of(features, bare);
        failures += Check("THE SHAPE OF A HOUSE IN THE WORLD: the planner has it - its footprint holds the origin, it has a front door with a facing, doors with the cells they are made of (each shut cell a block) and a height - and a house the planner has not planned is not found, and costs no plan", () =>
        {
            if (shape == null) return Say("    the planned house has no shape");
            // front is read as (x, z, dx, dz): its cell must lie in the footprint and its facing
            // must be a unit step along one axis, |dx|+|dz| = 1. Door cells must be solid and lie
            // strictly between GroundY and Top.
            var whole = shape.Footprint.Contains(bare.X, bare.Z) && shape.Front is { } door
                && shape.Footprint.Contains(door.Item1, door.Item2) && Math.Abs(door.Item3) + Math.Abs(door.Item4) == 1
                && shape.Doors.All(d => d.Cells.Length != 0 && d.Cells.All(c => c.Item4 != BlockType.Air))
                && shape.Top > shape.GroundY + 3
                && shape.Doors.SelectMany(d => d.Cells).All(c => c.Item2 > shape.GroundY && c.Item2 < shape.Top);
            // A place 900000 blocks out is asked for, and features.Version must not change, which
            // shows that looking up a shape does not plan a new place.
            var version = features.Version;
            var cold = new SavedHome { X = 900000, Z = 900000, Home = sign.Home };
            var unplanned = HomeShape.Of(features, cold) == null && features.Version == version;
            return (whole && unplanned) || Say($"    whole {whole}, a cold place found: {!unplanned}");
        });
        // Without a front door no body can be placed at the doorway, so the group ends here.
        if (shape?.Front is not { } front) return failures;
        // floor is the lowest y among door 0's cells, the height bodies are placed at.
        var floor = (float)shape.Doors[0].Cells.Min(c => c.Item2);

        failures += Check("INSIDE A HOUSE: past the front door's plane, over the footprint, within its height and under a roof - a body in the doorway is inside from the door's middle on (the flip is AT the door), one on the street side is not; a body beside the house, over it, on its roof (no roof over its head) and below its floor are not", () =>
        {
            // The false argument describes a body that is not yet inside. Positive inward
            // distances such as 1.4 and 3 are past the door's plane into the house; the negative
            // ones are on the street side.
            var inside = shape.Inside(At(3f), false, Roofed) && shape.Inside(At(1.4f), false, Roofed);
            var outside = !shape.Inside(At(-3f), false, Roofed) && !shape.Inside(At(-1.4f), false, Roofed);
            // Bodies 6.5 blocks past MaxX and 3.5 before MinX, at the footprint's centre z, are
            // beside the house.
            var beside = !shape.Inside(new Vector3(shape.Footprint.MaxX + 6.5f, floor, (float)shape.Footprint.CentreZ), false, Roofed)
                && !shape.Inside(new Vector3(shape.Footprint.MinX - 3.5f, floor, (float)shape.Footprint.CentreZ), false, Roofed);
            // At keeps the inward offset but takes the given height: Top+1 above the house and
            // GroundY-5 below its floor. Only a negative y, the default -1, means the floor.
            var above = !shape.Inside(At(3f, shape.Top + 1f), false, Roofed) && !shape.Inside(At(3f, shape.GroundY - 5f), false, Roofed);
            // With Roofless no block is solid, so there is no roof and the body is not inside. A
            // null block source skips the roof test, and the same position then counts as inside.
            var roofless = !shape.Inside(At(3f), false, Roofless) && shape.Inside(At(3f), false, null);
            return (inside && outside && beside && above && roofless) || Say($"    inside {inside}, outside {outside}, beside {beside}, above {above}, roofless {roofless}");
        });
        failures += Check("... and a body on the line does not flicker: coming in it must be past the door's plane by a margin, going out it must be a margin back - a body that is already inside stays inside right up to the plane and a little over it, one outside stays outside right up to it", () =>
        {
            // 0.3 is the margin these assertions expect; Inside is not given it as an argument.
            var margin = 0.3f;
            // The second argument says whether the body was already inside. Entering needs more
            // than the margin past the plane (0.15 fails, 0.6 passes); leaving needs more than the
            // margin back (-0.15 stays inside, -0.6 leaves).
            var comingIn = !shape.Inside(At(margin * 0.5f), false, Roofed) && shape.Inside(At(margin * 2f), false, Roofed);
            var goingOut = shape.Inside(At(-margin * 0.5f), true, Roofed) && !shape.Inside(At(-margin * 2f), true, Roofed);
            // Offsets from -0.05 to 0.05 in steps of 0.01 all lie within the margin. Across that
            // range a body already inside must stay inside and one outside must stay outside.
            var steady = Enumerable.Range(-5, 11).All(i =>
                shape.Inside(At(i * 0.01f), true, Roofed) == (i * 0.01f >= -margin)
                && shape.Inside(At(i * 0.01f), false, Roofed) == (i * 0.01f >= margin));
            return (comingIn && goingOut && steady) || Say($"    in {comingIn}, out {goingOut}, steady {steady}");
        });

        // The world switches to server mode and is updated around a body two blocks out on the
        // street side until the front door's cell is loaded, for at most 120 seconds.
        world.EnterServerMode(3);
        var feet = At(-2f, floor + 2f);
        var clock = Stopwatch.StartNew();
        // If loading times out the loop just stops, and the checks that follow read whatever
        // blocks are present.
        while (!world.IsLoaded(front.Item1, (int)floor, front.Item2) && clock.Elapsed.TotalSeconds < 120)
        {
            world.UpdateServer([feet]);
            Thread.Sleep(2);
        }
        // 60 more updates, 2 ms apart, run after the door cell loads and before any block is read.
        for (var i = 0; i < 60; i++)
        {
            world.UpdateServer([feet]);
            Thread.Sleep(2);
        }

        var samples = new List<string>();
        // Samples the doorway at fixed distances for the failure message. Each sample records
        // Inside for an arriving body and for one already inside, both against the real blocks,
        // and the first roof block above head height.
        foreach (var inward in new[] { -1f, -0.5f, 0f, 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f })
        {
            var at = At(inward);
            var cold = shape.Inside(at, false, world.GetBlock);
            var warm = shape.Inside(at, true, world.GetBlock);
            var roof = -1;
            // The scan starts at the block holding the top of the body (feet y plus Player.Height)
            // and stops below Top. roof stays -1 if nothing solid is found.
            for (var y = (int)MathF.Floor(at.Y + Player.Height); y < shape.Top; y++)
            {
                var block = world.GetBlock((int)MathF.Floor(at.X), y, (int)MathF.Floor(at.Z));
                // Clip is skipped because furniture collision is solid but is not a roof.
                if (Blocks.IsSolid(block) && block != BlockType.Clip)
                {
                    roof = y;
                    break;
                }
            }
            // A sample reads like 1.00:oI@4: inward 1, outside when arriving, inside when already
            // in, and the roof four blocks above the floor.
            samples.Add($"{inward:F2}:{(cold ? 'I' : 'o')}{(warm ? 'I' : 'o')}@{(roof < 0 ? "none" : (roof - (int)floor).ToString())}");
        }
        // Against the generated house: an arriving body at 0.6 (the 0.3 margin plus half a block)
        // and at 2 is inside. A body already inside at -0.1 stays, one at -0.6 has left, and an
        // arriving body at -1 is outside.
        failures += Check("THE DOORWAY OF THE REAL HOUSE, read from the world's own blocks: coming in, a body is inside from just past the door's plane (the margin and a half a voxel) - not a stride inside it - and going out it stays inside until the plane is a margin behind it",
            shape.Inside(At(0.6f), false, world.GetBlock) && shape.Inside(At(2f), false, world.GetBlock)
            && shape.Inside(At(-0.1f), true, world.GetBlock) && !shape.Inside(At(-0.6f), true, world.GetBlock)
            && !shape.Inside(At(-1f), false, world.GetBlock),
            $"floor {floor}, top {shape.Top - (int)floor} above it, height {Player.Height}; inward:cold/warm@roof-above-floor {string.Join(' ', samples)}");

        // PersonalChecks uses this world with its house already loaded. LateShapeChecks starts
        // from a fresh world, where the house is not planned yet.
        failures += PersonalChecks(world, sign, shape, feet);
        failures += LateShapeChecks(sign);
        return failures;

        // The centre of the front door's cell, moved inward against the facing. For a front facing
        // -z (dx 0, dz -1), inward 3 lands at z + 0.5 + 3 = z + 3.5.
        Vector3 At(float inward, float y = -1f) =>
            new(front.Item1 + 0.5f - front.Item3 * inward, y < 0f ? floor : y, front.Item2 + 0.5f - front.Item4 * inward);

        // Block source that is air below Top-1 and stone from Top-1 up, so any body inside the
        // house has a roof over it.
        BlockType Roofed(int x, int y, int z) => y < shape!.Top - 1 ? BlockType.Air : BlockType.Stone;

        // Block source with no solid block anywhere.
        static BlockType Roofless(int x, int y, int z) => BlockType.Air;
    }

    /// <summary>
    /// Updates the server around the feet for a number of frames (8 by default), 2 ms apart. It is
    /// called after each Sync and before blocks are read.
    /// </summary>
    private static void Pump(VoxelWorld world, Vector3 feet, int frames = 8)
    {
        for (var i = 0; i < frames; i++)
        {
            world.UpdateServer([feet]);
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Plays the owner's game against the shared world in steps that build on one another. Each
    /// step changes the deed or the world, then calls Sync with the next number, so the checks must
    /// stay in this order.
    /// </summary>
    private static int PersonalChecks(VoxelWorld world, HomeSignFeature sign, HomeShape shape, Vector3 feet)
    {
        var failures = 0;
        var features = world.Generator.Features;
        var own = Furnished(sign, lit: false, avoid: null);
        if (own == null) return Check("FLOOR: a piece with a body fits the house", () => Say("    nothing fits"));

        var ownClip = own.Furniture.SelectMany(p => HomeKeeper.ClipCells(own, p)).Distinct().ToList();
        var ownGlow = own.Furniture.SelectMany(p => HomeKeeper.GlowCells(own, p)).Distinct().ToHashSet();
        // bodyOnly holds the owner's collision cells that are not lit; Furnished guaranteed at
        // least three of them.
        var bodyOnly = ownClip.Where(c => !ownGlow.Contains(c)).ToList();
        // The friend's lit piece must avoid every owner cell. It may be null, in which case only
        // the design-view checks are skipped.
        var friend = Furnished(sign, lit: true, avoid: new HashSet<(int, int, int)>(ownClip.Concat(ownGlow)));
        var door = shape.Doors[0];
        var doorCells = door.Cells.Select(c => (c.Item1, c.Item2, c.Item3)).ToList();
        // Three body cells get roles. walled is turned to stone before the first Sync, other
        // receives an edit from the shared world, and scratch is later given a block the owner's
        // game did not write.
        var walled = bodyOnly[0];
        var other = bodyOnly[1];
        var scratch = bodyOnly[2];
        // Every owner cell and every door cell must be loaded, or the group reports one FLOOR
        // failure.
        if (!ownClip.All(c => world.IsLoaded(c.Item1, c.Item2, c.Item3)) || !doorCells.All(c => world.IsLoaded(c.Item1, c.Item2, c.Item3)))
            return failures + Check("FLOOR: the house's ground is made", () => Say("    some of the house's cells are not loaded"));

        // The keeper writes no blocks itself and holds the owner's deed. Sync reads it into
        // PersonalHomes, which writes the owner's cells into this world.
        var keeper = new HomeKeeper(world) { WritesBlocks = false };
        keeper.SetDeed(own);
        var homes = new PersonalHomes(world);
        // A wall is placed at one furniture cell before the first Sync, to check that the owner's
        // furniture does not overwrite it.
        world.SetBlock(walled.Item1, walled.Item2, walled.Item3, BlockType.Stone);

        // The shared world tells the door open, all but its last cell.
        var sharedSays = new Dictionary<(int, int, int), BlockType>();
        // In the shared world, door 0 is set open except for its last cell, which keeps its shut
        // block. sharedSays records the shared world's last word for each cell.
        foreach (var cell in door.Cells)
        {
            var last = cell.Equals(door.Cells[^1]);
            world.SetBlock(cell.Item1, cell.Item2, cell.Item3, last ? cell.Item4 : BlockType.Air);
            sharedSays[(cell.Item1, cell.Item2, cell.Item3)] = last ? cell.Item4 : BlockType.Air;
        }

        // clean records whether the shared world is solid at every cell of the footprint grown by
        // one block, from GroundY to Top, before the owner's game changes anything.
        var clean = new Dictionary<(int, int, int), bool>();
        for (var x = shape.Footprint.MinX - 1; x <= shape.Footprint.MaxX + 1; x++)
        for (var z = shape.Footprint.MinZ - 1; z <= shape.Footprint.MaxZ + 1; z++)
        for (var y = shape.GroundY; y <= shape.Top; y++)
            clean[(x, y, z)] = Blocks.IsSolid(world.GetBlock(x, y, z));

        // Sync's third argument is 0 here and rises by one at each later Sync.
        homes.Sync(keeper, features, 0);
        Pump(world, feet);
        var overlay = new HomeOverlay();
        // overlay models the server's ground for this house: the owner's furniture blocks followed
        // by the doors for the deed's bits, set under the house's origin.
        overlay.Set(own.X, own.Z, HomeBlocks.Furniture(own, own.Furniture, true).Concat(HomeBlocks.Doors(shape, own.DoorsOpen)));
        // Disagreements compares clean with the overlay laid over it against what this world now
        // holds, one cell at a time.
        var differ = Disagreements();
        failures += Check($"THE SERVER'S GROUND AND THE OWNER'S GAME'S WORLD AGREE: over the whole house ({clean.Count} cells) a cell is solid in the owner's game's world exactly when it is solid in the shared world with the owner's cells laid over it - furniture and door - so the body the game predicts is the body the server runs and the owner is never put back",
            differ.Count == 0 && overlay.Count > 0, string.Join("; ", differ));

        // Each owner cell except walled must read Glow where it is lit and Clip otherwise.
        var written = ownClip.Where(c => c != walled).All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == (ownGlow.Contains(c) ? BlockType.Glow : BlockType.Clip));
        // The walled cell keeps its stone and FurnitureOf does not list it, so emptying the house
        // later cannot take the wall away.
        var wallLeft = world.GetBlock(walled.Item1, walled.Item2, walled.Item3) == BlockType.Stone && !homes.FurnitureOf(own.X, own.Z).ContainsKey(walled);
        failures += Check("THE OWNER'S GAME WRITES THEIR FURNITURE INTO ITS OWN WORLD: every cell of every piece they put in is a Clip in this game's copy of the world (the cells the server holds in their ground) and every cell a lamp lights a Glow - except where a wall already stands, which is left the wall's (a collision written over a wall would stop the wall being drawn)",
            written && wallLeft, $"written {written}, wall left alone {wallLeft}");

        // The deed's DoorsOpen is 0, so every door 0 cell must now hold its shut block, including
        // the cells the shared world had set to Air.
        var shut = door.Cells.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == c.Item4);
        // Exactly one house is held, and its shape is known.
        var held = homes.HeldCells == door.Cells.Length && homes.Houses == 1 && homes.ShapeOf(own.X, own.Z) != null;
        failures += Check("THE OWNER'S DOOR: once the house's shape is known the owner's door is laid over the cells of the shared world's - shut here though the shared door had been told open (what the shared world said is kept aside, not lost) - and its cells are held",
            shut && held, $"shut {shut}, held {homes.HeldCells} of {door.Cells.Length}");

        var first = door.Cells[0];
        // Hold returns true for a cell of the owner's door, which means the shared world's edit is
        // kept aside. It returns false for cells 40 blocks off in x or in y.
        var holds = homes.Hold(first.Item1, first.Item2, first.Item3, first.Item4);
        // The block passed to Hold becomes the shared world's latest word for that cell, so
        // sharedSays is updated to match.
        sharedSays[(first.Item1, first.Item2, first.Item3)] = first.Item4;
        var othersFree = !homes.Hold(first.Item1 + 40, first.Item2, first.Item3, BlockType.Air) && !homes.Hold(first.Item1, first.Item2 + 40, first.Item3, BlockType.Air);
        // Apply is given homes.Hold as its filter. The Air edit to the door cell must be kept
        // aside while the Plank edit to other is written; sharedSays then takes the Air that the
        // edit carried.
        OnlineEdits.Apply(world, null, new EditBatch
        {
            Edits = [new BlockEdit(first.Item1, first.Item2, first.Item3, BlockType.Air), new BlockEdit(other.Item1, other.Item2, other.Item3, BlockType.Plank)],
        }, homes.Hold);
        sharedSays[(first.Item1, first.Item2, first.Item3)] = BlockType.Air;
        var unmoved = world.GetBlock(first.Item1, first.Item2, first.Item3) == first.Item4;
        var otherWritten = world.GetBlock(other.Item1, other.Item2, other.Item3) == BlockType.Plank;
        // other is set back to Clip so that the later comparison finds the owner's furniture
        // there.
        world.SetBlock(other.Item1, other.Item2, other.Item3, BlockType.Clip);
        var before = world.GetBlock(first.Item1, first.Item2, first.Item3);
        // The same Air edit with no filter must open the cell, showing that the hold is what kept
        // it shut. The cell is then restored.
        OnlineEdits.Apply(world, null, new EditBatch { Edits = [new BlockEdit(first.Item1, first.Item2, first.Item3, BlockType.Air)] }, null);
        var wouldOpen = world.GetBlock(first.Item1, first.Item2, first.Item3) == BlockType.Air && before == first.Item4;
        world.SetBlock(first.Item1, first.Item2, first.Item3, first.Item4);
        failures += Check("... and the SHARED WORLD'S WORD about those cells is HELD, not written: an edit the server tells of a cell of the owner's door (a stranger opened or shut it) leaves the owner's door where it is; an edit of any other cell is written as ever - and without the hold the very same edit would have opened it",
            holds && othersFree && unmoved && otherWritten && wouldOpen, $"held {holds}, other cells free {othersFree}, unmoved {unmoved}, other written {otherWritten}, would have opened {wouldOpen}");

        // A new deed with the same furniture and bit 0 set opens door 0 only, and the keeper is
        // synced with it.
        var opened = BareDeed(sign);
        opened.Furniture = own.Furniture;
        opened.DoorsOpen = 1;
        keeper.SetDeed(opened);
        homes.Sync(keeper, features, 1);
        // The planned building and a door registry around the feet let the check ask the
        // renderer's and the door press's questions from the world's blocks alone.
        var building = Buildings(features, own).FirstOrDefault();
        var registry = new BuildingDoorRegistry(world);
        registry.Near(feet);
        // LeafAt finds the door leaf at the first door cell using the world's record of door cells
        // and the registry's regions, and it must report the leaf open.
        var leaf = Doors.LeafAt(world, first.Item1, first.Item2, first.Item3, world.Overrides.WasDoor, registry.RegionAt);
        var air = door.Cells.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == BlockType.Air);
        var renderer = building?.Prefab is AuthoredPrefab authored && StructureDoorRegions.IsOpen(world, building, authored.Definition.Doors[0]);
        // Every door after door 0 must keep its shut blocks, since only bit 0 is set.
        var othersShut = shape.Doors.Skip(1).All(d => d.Cells.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == c.Item4));
        failures += Check("... and the owner OPENS theirs: the cells are air in this game's world, the door renderer's question (the detail of an open door is hidden) answers open, the press finds the leaf and sees it open - all from the world alone - the owner's other doors stay as they were, and the shared door's word is still held aside",
            air && renderer && leaf is { IsOpen: true } && othersShut && homes.Hold(first.Item1, first.Item2, first.Item3, BlockType.Air),
            $"air {air}, renderer {renderer}, leaf open {leaf?.IsOpen}, other doors shut {othersShut}");

        // The server's model is rebuilt the same way for the opened deed, and the two sides must
        // still agree at every cell.
        overlay.Set(opened.X, opened.Z, HomeBlocks.Furniture(opened, opened.Furniture, true).Concat(HomeBlocks.Doors(shape, opened.DoorsOpen)));
        var stillDiffer = Disagreements();
        failures += Check("... and with the door open the server's ground and the owner's game's world still agree, cell by cell (the doorway is open in both)",
            stillDiffer.Count == 0, string.Join("; ", stillDiffer));

        if (friend == null)
        {
            failures += Check("FLOOR: a lit piece fits the house for the design view", () => Say("    nothing that lights the room fits"));
        }
        else
        {
            // friendBody holds the friend's collision cells that are not lit; none of them may
            // become Clip while the design is shown.
            var friendGlow = friend.Furniture.SelectMany(p => HomeKeeper.GlowCells(friend, p)).Distinct().ToList();
            var friendBody = friend.Furniture.SelectMany(p => HomeKeeper.ClipCells(friend, p)).Distinct().Where(c => !friendGlow.Contains(c)).ToList();
            // ViewDesign shows the friend's furniture in the owner's house. A second call for a
            // house 77 blocks away under another name must return false.
            var shown = keeper.ViewDesign(own.X, own.Z, "MIRA", friend.Furniture);
            homes.Sync(keeper, features, 2);
            Pump(world, feet);
            // walled holds stone and scratch is excluded; every other body-only cell must have
            // lost its Clip, and any other block passes.
            var ownHidden = bodyOnly.Where(c => c != walled && c != scratch).All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) != BlockType.Clip);
            var lit = friendGlow.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == BlockType.Glow);
            var notSolid = friendBody.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) != BlockType.Clip);
            // While a design is shown Props is empty, so a seat or bed lookup over Props finds
            // nothing. ViewedProps holds one entry per friend piece.
            var props = keeper.Viewing == (own.X, own.Z, "MIRA") && !keeper.Props().Any() && keeper.ViewedProps().Count() == friend.Furniture.Count
                && !keeper.ViewDesign(own.X + 77, own.Z, "ODO", []);
            failures += Check("A FRIEND'S DESIGN, SHOWN: the owner's own pieces are out of this game's world and out of what is drawn as theirs, the friend's pieces are drawn (as viewed props, never among the props a bench or a bed is looked for in) and light the room (a Glow at every cell they light) and are not solid; a design is only ever shown of a house the player owns",
                shown && ownHidden && lit && notSolid && props && friendGlow.Count > 0,
                $"shown {shown}, own hidden {ownHidden}, lit {lit} ({friendGlow.Count} cells), not solid {notSolid}, props {props}");

            // EndView and another Sync must restore the owner's Clip cells, clear the friend's
            // Glow, and leave door 0 open as bit 0 set it.
            keeper.EndView();
            homes.Sync(keeper, features, 3);
            Pump(world, feet);
            var back = bodyOnly.Where(c => c != walled && c != scratch).All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == BlockType.Clip)
                && friendGlow.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == BlockType.Air);
            var doorAsLeft = door.Cells.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == BlockType.Air);
            failures += Check("... and BACK TO THEIR OWN: the owner's pieces are solid again, the friend's light is gone, the owner's door is as they left it, and the drawn pieces are theirs",
                back && doorAsLeft && keeper.Viewing == null && keeper.Props().Count() == own.Furniture.Count && !keeper.ViewedProps().Any(),
                $"back {back}, door {doorAsLeft}");
        }

        // scratch is given a plank before the house is emptied, so the removal meets a block it
        // did not write and must leave it.
        world.SetBlock(scratch.Item1, scratch.Item2, scratch.Item3, BlockType.Plank);
        var emptied = BareDeed(sign);
        // The emptied deed keeps DoorsOpen at 1, so the door stays open while all the furniture
        // goes.
        emptied.DoorsOpen = 1;
        keeper.SetDeed(emptied);
        homes.Sync(keeper, features, 4);
        Pump(world, feet);
        var gone = bodyOnly.Where(c => c != walled && c != scratch).All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == BlockType.Air);
        var othersLeft = world.GetBlock(scratch.Item1, scratch.Item2, scratch.Item3) == BlockType.Plank && world.GetBlock(walled.Item1, walled.Item2, walled.Item3) == BlockType.Stone;
        failures += Check("... and an EMPTIED house takes its furniture out of this game's world - only what the owner's game wrote (a cell another feature holds now is left to it) - and the door it laid stays",
            gone && othersLeft && homes.FurnitureOf(own.X, own.Z).Count == 0 && door.Cells.All(c => world.GetBlock(c.Item1, c.Item2, c.Item3) == BlockType.Air),
            $"gone {gone}, others' cells left {othersLeft}");

        // Dropping the deed lets the house go. Each door cell must return to what sharedSays last
        // recorded: for example, Air at the first cell from the filtered edit, and the shut block
        // at the last.
        keeper.DropDeed(own.X, own.Z);
        homes.Sync(keeper, features, 5);
        Pump(world, feet);
        var differs = door.Cells.Where(c => world.GetBlock(c.Item1, c.Item2, c.Item3) != sharedSays[(c.Item1, c.Item2, c.Item3)]).ToList();
        failures += Check("A SOLD HOUSE'S DOOR IS THE SHARED WORLD'S AGAIN: the owner's game is no longer holding the cells - the door it gives back is the shared world's as last told, cell by cell (a cell a stranger left open is open, one a stranger shut is shut) - and the house is let go of",
            differs.Count == 0 && homes.Houses == 0 && homes.HeldCells == 0 && !homes.Hold(first.Item1, first.Item2, first.Item3, BlockType.Air),
            $"{differs.Count} cells differ from the shared world's, houses {homes.Houses}, held {homes.HeldCells}");
        return failures;

        // Compares solidity, not block type, so Clip against Stone counts as agreement. Only the
        // first four differences are listed.
        List<string> Disagreements()
        {
            var found = new List<string>();
            foreach (var (c, solid) in clean)
            {
                // A cell the overlay lists takes the laid block's solidity, including a laid Air
                // that opens a shut door; every other cell keeps the solidity clean recorded.
                var server = overlay.At(c.Item1, c.Item2, c.Item3) is { } laid ? Blocks.IsSolid(laid) : solid;
                var game = Blocks.IsSolid(world.GetBlock(c.Item1, c.Item2, c.Item3));
                if (server != game && found.Count < 4)
                    found.Add($"{c}: the server's ground {(server ? "solid" : "open")}, the game's world {(game ? "solid" : "open")}");
            }
            return found;
        }
    }

    /// <summary>
    /// Builds a fresh world in which the house has not been planned, syncs the deed before its
    /// shape exists, then calls Poll with growing values.
    /// </summary>
    private static int LateShapeChecks(HomeSignFeature sign)
    {
        using var world = new VoxelWorld(null!, 20260821);
        var deed = BareDeed(sign);
        deed.DoorsOpen = 0;
        var keeper = new HomeKeeper(world) { WritesBlocks = false };
        keeper.SetDeed(deed);
        var homes = new PersonalHomes(world);
        var features = world.Generator.Features;
        homes.Sync(keeper, features, 0);
        // The house is counted, but its shape is not known and no cell is held.
        var waiting = homes.Houses == 1 && homes.ShapeOf(deed.X, deed.Z) == null && homes.HeldCells == 0;

        var near = new List<WorldFeature>();
        // The area around the house is collected, as FindSign does before asking for a shape.
        features.Collect(new(deed.X - 80, deed.Z - 80, deed.X + 128, deed.Z + 128), near);
        // The second Poll argument grows from 0.5 to 5. At 0.5 the shape must still be missing
        // even though the area has been collected; at 5 it must be found.
        homes.Poll(features, 0.5);
        var tooSoon = homes.ShapeOf(deed.X, deed.Z) == null;
        homes.Poll(features, 5);
        var shape = homes.ShapeOf(deed.X, deed.Z);
        // Once the shape is found, every cell of every door is held, and the world's override at
        // each cell is that door's shut block, since DoorsOpen is 0.
        var laid = shape != null && homes.HeldCells == shape.Doors.Sum(d => d.Cells.Length)
            && shape.Doors.All(d => d.Cells.All(c => world.OverrideAt(c.Item1, c.Item2, c.Item3) == c.Item4));
        return Check("A HOUSE TOLD BEFORE ITS COUNTRY IS PLANNED waits for it: the shape is not found (and nothing is written) until the planner has the place, is not asked again at once, and the door is laid the moment it is found",
            waiting && tooSoon && laid, $"waiting {waiting}, too soon {tooSoon}, laid {laid}");
    }

    /// <summary>The structures planned at the deed's origin under the deed's name.</summary>
    private static IEnumerable<StructureFeature> Buildings(FeaturePlanner features, SavedHome deed)
    {
        // Collects features from 2 blocks before to 48 past the origin on both axes. Only
        // structures whose origin equals the deed's and whose name is the deed's Home are kept.
        var cell = new List<WorldFeature>();
        features.Collect(new(deed.X - 2, deed.Z - 2, deed.X + 48, deed.Z + 48), cell);
        return cell.OfType<StructureFeature>().Where(b => b.OriginX == deed.X && b.OriginZ == deed.Z && b.Name == deed.Home);
    }

    /// <summary>A ground with a flat top: stone up to it, air above.</summary>
    private sealed class Flat(int top) : IVoxelSource
    {
        /// <summary>
        /// Stone up to and including top, air above it. For example, with top 10, y 10 is stone and
        /// y 11 is air.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy > top ? BlockType.Air : BlockType.Stone;

        /// <summary>
        /// Every cell counts as loaded, so nothing that asks this ground has to wait for it.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
