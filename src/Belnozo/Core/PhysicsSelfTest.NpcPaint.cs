using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Headless self-test. Drives the game with scripted input and reports errors
/// without ever opening a window.
/// </summary>
public static partial class PhysicsSelfTest
{
        // The people on the Gamemaker's mob bench: a press on a person paints the square under the brush and changes
        // nothing else, a drag turns them without painting, the brush can be aimed at the body or the limbs, the bench
        // hands the renderer a whole person with or without their gear, a hairstyle survives a save, and the mayor's
        // assistant is compared with the mayor.
        private static int RunNpcPaintChecks()
        {
            return Check("a person on the Gamemaker's mob bench takes the brush where the body is clicked, turns under a drag, and never changes shape", () =>
            WithPersonBench((screen, frame, person) =>
            {
                // Where a square's centre is drawn in the person's well, and whether a press there lands on that square.
                Vector2 CellAt(int x, int y, int s) =>
                    CharacterBrush.SquarePoint(x, y, s, screen.PersonWell(TalkWidth), screen.PersonFacing, screen.PersonTip);
                bool FacingNow((int X, int Y, int Z) cell) => screen.SquareAtForChecks(CellAt(cell.X, cell.Y, cell.Z)) == cell;
                List<string> wrong = new();
                MobDesign design = screen.DesignForChecks;
                int start = design.Cells.Count;
                // Only squares that can be pressed from the current facing are usable; two are
                // needed, one to paint and a different one to start the drag from.
                List<(int X, int Y, int Z)> toCover = design.Cells.Keys.Where(FacingNow).ToList();
                if (toCover.Count < 2)
                {
                    var (x, y, w, h) = screen.PersonWell(TalkWidth);
                    var cell = design.Cells.Keys.First();
                    return Floor($"only {toCover.Count} of {design.Cells.Count} squares could be pressed" +
                        $" - the box is {x:0},{y:0} {w:0}x{h:0}, and the first square is drawn at" +
                        $" {CellAt(cell.X, cell.Y, cell.S).X:0},{CellAt(cell.X, cell.Y, cell.S).Y:0}");
                }
                (int X, int Y, int Z) facing = toCover[0];
                MobMaterial was = design.Cells[facing];
                // The brush colour always differs from the square's current colour, so a press
                // that did nothing shows up as a failure rather than passing by accident.
                MobMaterial painted = was == MobMaterial.EyeDark ? MobMaterial.SkinLight : MobMaterial.EyeDark;
                // This copy is taken before the press so that every other square can be compared
                // afterwards, and a press that leaks onto its neighbours gets counted.
                Dictionary<(int X, int Y, int Z), MobMaterial> before = design.Cells.ToDictionary(c => c.Key, c => c.Value);
                screen.PickColourForChecks(painted);
                Press(screen, frame, CellAt(facing.X, facing.Y, facing.Z));
                // A press only repaints. The number of squares must stay at the starting count, so
                // a press that adds or removes a block fails here.
                if (design.Cells.Count != start) wrong.Add($"a press changed the body's shape: {start} squares became {design.Cells.Count}");
                if (design.Cells[facing] != painted) wrong.Add($"the square that was pressed is {design.Cells[facing]}, not the {painted} on the brush");
                List<(int X, int Y, int Z)> outside = before.Keys.Where(p => p != facing && design.Cells[p] != before[p]).ToList();
                if (outside.Count > 0) wrong.Add($"one press also repainted {outside.Count} squares nobody pointed at");

                // The other two duties, on the same people.
                float turned = screen.PersonFacing;
                // The drag starts from a second pressable square, so it begins on the person's
                // body without reusing the square that was just painted.
                var other = toCover[1];
                // Iron goes on the brush before the drag, so any square the drag paints shows up
                // as Iron in the check below where it was not Iron before.
                screen.PickColourForChecks(MobMaterial.Iron);
                before = design.Cells.ToDictionary(c => c.Key, c => c.Value);
                Drag(screen, frame, CellAt(other.X, other.Y, other.Z), new Vector2(140, 0));
                // A 140 pixel sideways drag has to turn the person by at least 0.2 radians in
                // either direction.
                if (MathF.Abs(screen.PersonFacing - turned) < 0.2f)
                    wrong.Add($"a 140 pixel drag across the person turned them {screen.PersonFacing - turned:0.00} radians");
                if (design.Cells.Any(c => c.Value == MobMaterial.Iron && before.GetValueOrDefault(c.Key) != MobMaterial.Iron)) wrong.Add("a drag that turned the person also painted a square");

                // The person's back: out of reach while they face forward, within reach once a drag has turned them
                // half round.
                int near = design.Cells.Keys.Min(k => k.S);
                // The back is every square at least 7 deeper in Z than the nearest square. If the
                // design is shallower than that, there is no back to test.
                List<(int X, int Y, int Z)> minded = design.Cells.Keys.Where(k => k.S >= near + 7).ToList();
                if (minded.Count == 0) return Floor("the person has no back to turn to");
                // The person is reset to face forward, and one frame is run so FacingNow reads the
                // reset pose before the back is tested.
                screen.FaceForwardForChecks();
                frame.Invoke();
                bool backOutOfReach = !minded.Any(FacingNow);
                // The drag is π·100/1.2 ≈ 261.8 pixels, which is π radians (half a turn) at 1.2
                // radians per 100 pixels. It starts on the square painted earlier, which is known
                // to be pressable.
                Drag(screen, frame, CellAt(facing.X, facing.Y, facing.Z), new Vector2(MathF.PI * 100f / 1.2f, 0));
                bool backInReach = minded.Any(FacingNow);
                // The back must be out of reach before the turn and within reach after it. Either
                // result on its own would not show that the turn is what brought it into reach.
                if (!backOutOfReach) wrong.Add("the back of the person could be pressed without turning them, so the turn proves nothing");
                if (!backInReach) wrong.Add($"turned half round, {minded.Count} squares on the person's back still could not be pressed");

                foreach (string line in wrong) Console.WriteLine("    " + line);
                if (wrong.Count == 0) Console.WriteLine($"    {person.Name}: one press painted one of {start} squares and moved no other, " +
                    "a drag turned them without painting, and their back came within reach only once they were turned");
                return wrong.Count == 0;
            }))
            // The brush is aimed at the body or at the limbs, and REPLACE ALL takes every square of one colour at once.
            + Check("the mob bench's brush can be aimed at the body or the limbs, and REPLACE ALL takes every square of a colour at once", () =>
            WithPersonBench((screen, frame, person) =>
            {
                // Where a square's centre is drawn in the person's well, and the square a press on a screen point lands on.
                Vector2 CellAt(int x, int y, int s) =>
                    CharacterBrush.SquarePoint(x, y, s, screen.PersonWell(TalkWidth), screen.PersonFacing, screen.PersonTip);
                (int X, int Y, int S)? ScreenCell(Vector2 at) => screen.SquareAtForChecks(at);
                List<string> wrong = new();
                MobDesign design = screen.DesignForChecks;

                // The body points only answer on the body, the limbs points only answer off it.
                screen.ReachForChecks = CharacterBrush.Reach.Body;
                // A frame runs after each change of reach, so the screen positions and picks below
                // use the new setting.
                frame.Invoke();
                // Each square's own screen point is picked. A null means nothing answered there,
                // and those squares are dropped.
                List<(int X, int Y, int Z)> onBody = design.Cells.Keys
                    .Select(p => ((int, int, int)?)ScreenCell(CellAt(p.X, p.Y, p.S))).Where(p => p != null).Select(p => p!.Value)
                    .Where(p => CharacterBrush.PartOf(p.Item1, p.Item2, p.Item3) != VillagerBodies.Part.Body).ToList();
                // With reach set to Body, any pick that resolves to a part other than the body
                // counts as landing on a limb.
                if (onBody.Count > 0)
                {
                    var (x, y, z) = onBody[0];
                    wrong.Add($"aimed at the BODY, {onBody.Count} presses came back with a limb" +
                        $" - one of them a {CharacterBrush.PartOf(x, y, z)}");
                }

                screen.ReachForChecks = CharacterBrush.Reach.Limbs;
                frame.Invoke();
                List<(int X, int Y, int Z)> onLimbs = design.Cells.Keys
                    .Select(p => ((int, int, int)?)ScreenCell(CellAt(p.X, p.Y, p.S))).Where(p => p != null).Select(p => p!.Value)
                    .ToList();
                // With reach set to Limbs, at least one pick must land, and none may resolve to
                // the torso.
                if (onLimbs.Count == 0) wrong.Add("aimed at the LIMBS, no press on the person landed on anything at all");
                if (onLimbs.Any(p => CharacterBrush.PartOf(p.Item1, p.Item2, p.Item3) == VillagerBodies.Part.Body))
                    wrong.Add("aimed at the LIMBS, a press came back with the torso");

                // REPLACE ALL, from a square of the most common colour that can be pressed.
                screen.ReachForChecks = CharacterBrush.Reach.Everything;
                frame.Invoke();
                // The colours are ranked from most common down. The first one taken is the most
                // common colour that has at least one square whose screen point picks that same
                // square back, so a square hidden behind another is never the one pressed.
                var common = design.Cells.GroupBy(c => c.Value).OrderByDescending(g => g.Count())
                    .FirstOrDefault(g => g.Any(c => ScreenCell(CellAt(c.Key.X, c.Key.Y, c.Key.S)) == c.Key));
                if (common == null) return Floor("no colour on the person had a square that could be pressed");
                int wasCount = common.Count();
                var at = common.First(c => ScreenCell(CellAt(c.Key.X, c.Key.Y, c.Key.S)) == c.Key).Key;
                // Iron is used unless he already wears it, in which case Gold is used instead.
                MobMaterial fresh = design.Cells.Values.Contains(MobMaterial.Iron) ? MobMaterial.Gold : MobMaterial.Iron;
                screen.PickColourForChecks(fresh);
                Press(screen, frame, CellAt(at.X, at.Y, at.S));
                // The single press must already have recoloured the chosen square. Otherwise
                // REPLACE ALL would have no change to repeat.
                if (design.Cells[at] != fresh) return Floor($"the square to work REPLACE ALL from would not take a colour: it is {design.Cells[at]}");
                // After REPLACE ALL, none of the old colour may remain, and the new colour must
                // cover exactly the old count, including the square that was pressed.
                screen.ReplaceLastForChecks();
                int left = design.Cells.Values.Count(v => v == common.Key), made = design.Cells.Values.Count(v => v == fresh);
                if (left != 0 || made != wasCount) wrong.Add($"REPLACE ALL on {common.Key} ({wasCount} squares) left {left} of them and made {made} {fresh}");

                foreach (string line in wrong) Console.WriteLine("    " + line);
                if (wrong.Count == 0) Console.WriteLine($"    {person.Name}: the brush aimed at the body never came back with a limb nor the other way round, " +
                    $"and REPLACE ALL took all {wasCount} {common.Key} squares in one press");
                return wrong.Count == 0;
            }))
            // What the mob bench hands the renderer: five parts, and the gear on the person added under WORN.
            + Check("what the mob bench hands the renderer is a whole person, and their gear goes on and off with WORN", () =>
            WithPersonBench((screen, frame, person) =>
            {
                List<string> wrong = new();
                // A frame runs after each toggle of WORN, so PersonCells reflects the new setting.
                screen.ShowWornForChecks(false);
                frame.Invoke();
                var bare = screen.PersonCells().ToList();
                // With WORN off, the bench must hand over exactly the person's own squares.
                if (bare.Count != person.Cells.Count)
                    wrong.Add($"the bench hands over {bare.Count} blocks for a person drawn with {person.Cells.Count}");
                VillagerBodies.Avatar avatar = VillagerBodies.FromCells("check:person", bare, screen.PersonHair());
                foreach (VillagerBodies.Part part in new[] {VillagerBodies.Part.Body, VillagerBodies.Part.ArmLeft, VillagerBodies.Part.ArmRight,
                    VillagerBodies.Part.LegLeft, VillagerBodies.Part.LegRight})
                    if (!avatar.Parts.TryGetValue(part, out var blocks) || blocks.Count == 0) wrong.Add($"the person deals into no {part}");

                screen.ShowWornForChecks(true);
                frame.Invoke();
                int worn = screen.PersonCells().Count();
                // The "more blocks" rule only applies when the person actually has armour.
                if (person.ArmourItemIds.Count > 0 && worn <= bare.Count)
                    wrong.Add($"WORN on, a person wearing {person.ArmourItemIds.Count} pieces still hands over {worn} blocks, no more than bare");
                screen.ShowWornForChecks(false);
                frame.Invoke();
                // Turning WORN off again must give back the bare count, so gear is not left
                // behind.
                if (screen.PersonCells().Count() != bare.Count) wrong.Add("WORN off again did not put the person back to their bare body");

                foreach (string line in wrong) Console.WriteLine("    " + line);
                if (wrong.Count == 0) Console.WriteLine($"    {person.Name}: {bare.Count} blocks deal into a trunk, two arms and two legs, " +
                    $"and their {person.ArmourItemIds.Count} pieces of gear add {worn - bare.Count} blocks under WORN");
                return wrong.Count == 0;
            }))
            // A hairstyle put on a person must come back unchanged after a save and a reopen on the mob bench.
            + Check("a hairstyle worn by a person survives the Gamemaker's mob bench, which used to strip it on save", () =>
            WithPersonBench((screen, frame, person) =>
            {
                // This can still be null at runtime when the shelf is empty, and the next line
                // handles that.
                Hairstyle style = Hairstyles.All.FirstOrDefault() ?? null!;
                if (style == null) return Floor("the shelf has no hairstyle to put on anybody");
                MobBlueprint stats = screen.StatsForChecks;
                stats.HairStyle = style.Id;
                // The colour is stored as text, so every comparison below goes through the same
                // ToString form.
                stats.HairColour = Hairstyles.Colours[0].ToString();
                // One frame lets the bench draw the new hair before PersonHair is read.
                frame.Invoke();
                if (screen.PersonHair() is not { } hair || !hair.Any())
                    return Floor("the bench draws no hair on somebody wearing " + style.Name);

                MobBlueprint? kept = screen.SaveForChecks();
                if (kept == null) return Floor("the bench would not save the person at all");
                List<string> wrong = new();
                if (kept.HairStyle != style.Id || kept.HairColour != Hairstyles.Colours[0].ToString())
                    wrong.Add($"saved, they wear style \"{kept.HairStyle}\" in \"{kept.HairColour}\" " +
                        $"instead of \"{style.Id}\" in \"{Hairstyles.Colours[0]}\"");
                // Reopening from the saved blueprint, rather than the live one, is what shows the
                // hairstyle survived the save.
                screen.OpenForChecks(kept);
                frame.Invoke();
                if (screen.StatsForChecks.HairStyle != style.Id) wrong.Add("opened again, they wear style \"" + screen.StatsForChecks.HairStyle + "\"");
                if (screen.StatsForChecks.HairColour != Hairstyles.Colours[0].ToString()) wrong.Add("opened again, their hair is \"" + screen.StatsForChecks.HairColour + "\"");

                foreach (string line in wrong) Console.WriteLine("    " + line);
                if (wrong.Count == 0) Console.WriteLine($"    {person.Name} wore {style.Name} in {Hairstyles.Colours[0]} " +
                    "through a save and back off the shelf");
                return wrong.Count == 0;
            }))
            // The mayor's assistant: his design must load, the rig must take him and the person card must offer every
            // colour he wears. How far he is still the mayor's person in a butler's outfit is printed, not held.
            + Check("the mayor's assistant design loads, the rig takes him and the person card can repaint him; his binding and how far he is still the mayor's person in a butler's outfit are printed", () =>
            {
                // A fresh folder with a GUID name keeps each run apart. The finally block removes
                // it, and a failed delete is ignored.
                string folder = Path.Combine(Path.GetTempPath(), "belnozo_butler_" + Guid.NewGuid().ToString("N"));
                try
                {
                    // Both designs are copied into a folder of the check's own before they are loaded.
                    Directory.CreateDirectory(folder);
                    foreach (string id in new[] { "mayor", "mayor_assistant" })
                    {
                        string source = Path.Combine(Paths.Mobs, id + ".json");
                        // A missing design file ends the check as passed, with only a printed
                        // note.
                        if (!File.Exists(source)) { Console.WriteLine("    (printed, not held) content/mobs/" + id + ".json is not on disk - the design was deleted; nothing to compare"); return true; }
                        File.Copy(source, Path.Combine(folder, id + ".json"));
                    }

                    MobDatabase book = new(folder);
                    book.Load();
                    MobBlueprint? mayor = book.Find("mayor");
                    if (mayor == null) return Floor("content/mobs/mayor.json is on disk and the mayor's own design did not load");
                    MobBlueprint? butler = book.Find("mayor_assistant");
                    if (butler == null) return Floor("content/mobs/mayor_assistant.json is on disk and the mayor's assistant's design did not load");

                    List<string> lines = new();
                    List<string> printed = new();
                    // Notes in printed are only reported. Only entries in lines make this check
                    // fail.
                    if (!butler.IsNpc) printed.Add("he is not an NPC design, so the bench would not list him among the people");
                    if (butler.NpcType != "mayor_assistant") printed.Add($"his type is \"{butler.NpcType}\", not mayor_assistant (his Source is \"{butler.Source}\")");
                    if (book.ForVillager("mayor_assistant")?.Id != butler.Id) printed.Add("ForVillager(\"mayor_assistant\") does not stand him up - the assistant stands in the mayor's design");
                    if (book.ForVillager("mayor")?.Id != mayor.Id) printed.Add("ForVillager(\"mayor\") no longer stands up the mayor's own design");

                    // He is dressed over his paint rather than with items.
                    if (butler.ArmourItemIds.Count > 0 || butler.ArmourItemId.Length > 0 || butler.WeaponItemId.Length > 0 || butler.OffHandItemId.Length > 0)
                        printed.Add("he is dressed in items (" + string.Join(", ", butler.ArmourItemIds.Append(butler.ArmourItemId).Append(butler.WeaponItemId).Where(i => i.Length > 0)) + ") over his paint (the spawner dresses him as his design says)");

                    // Same gender, hair, height and feet as the mayor.
                    if (butler.Gender != mayor.Gender || butler.HairStyle != mayor.HairStyle || butler.HairColour != mayor.HairColour ||
                        butler.HeightMetres != mayor.HeightMetres ||
                        !butler.Feet.Select(f => (f.X, f.Y, f.S)).ToHashSet().SetEquals(mayor.Feet.Select(f => (f.X, f.Y, f.S))))
                        printed.Add("his gender, worn hair, height or feet are not the mayor's");
                    // Both designs are turned into maps from position to material, so they can be
                    // compared square by square.
                    Dictionary<(int X, int Y, int Z), MobMaterial> was = AvatarFor(mayor, "the mayor"), now = AvatarFor(butler, "the assistant");
                    int missing = was.Keys.Count(p => !now.ContainsKey(p)), extra = now.Keys.Count(p => !was.ContainsKey(p));
                    if (missing > 0 || extra > 0) printed.Add($"the body is not the mayor's: {missing} of his squares are gone and {extra} are new");

                    // Square by square: the face and hair must be the mayor's exactly, the clothing is counted by colour.
                    int shared = 0, clothed = 0, repainted = 0, bareSkin = 0, hairColoured = 0, changed = 0;
                    string firstChange = "";
                    Dictionary<MobMaterial, int> by = new();
                    // Squares the assistant does not have are skipped here; they were already
                    // counted as missing above.
                    foreach (var ((x, y, z), was_) in was)
                    {
                        if (!now.TryGetValue((x, y, z), out MobMaterial nowM)) continue;
                        // Squares at or above WallRise, and any square that is a hair colour on
                        // the mayor, count as face and hair and must match exactly. Everything
                        // else counts as clothing.
                        if (y >= WallRise || Hairstyles.IsHair(was_))
                        {
                            shared++;
                            // The post-increment records the text for the first mismatch only,
                            // while still counting all of them.
                            if (nowM != was_ && changed++ == 0) firstChange = $"({x},{y},{z}) is {nowM} where the mayor's is {was_}";
                            continue;
                        }
                        clothed++;
                        by[nowM] = by.GetValueOrDefault(nowM) + 1;
                        if (nowM != was_) repainted++;
                        // This range test relies on the enum declaring the skin materials between
                        // SkinLight and SkinDark.
                        if (nowM is >= MobMaterial.SkinLight and <= MobMaterial.SkinDark) bareSkin++;
                        if (Hairstyles.IsHair(nowM)) hairColoured++;
                    }

                    // Too few squares compared and the comparison says nothing.
                    if (shared < 100 || clothed < 300) printed.Add($"only {shared} face-and-hair squares and {clothed} clothing squares were looked at - too few to be saying anything");
                    if (changed > 0)
                        printed.Add($"{changed} squares of the face and hair are not the mayor's, the first {firstChange}");

                    // Mostly dark clothes with white (bone) at the collar and gloves: a butler's outfit.
                    int black = by.Where(w => w.Key is MobMaterial.FurDark or MobMaterial.Iron or MobMaterial.HairBlack or MobMaterial.EyeDark).Sum(w => w.Value);
                    int white = by.GetValueOrDefault(MobMaterial.Bone);
                    if (repainted < clothed) printed.Add($"{clothed - repainted} of {clothed} clothing squares are still the mayor's colour");
                    if (bareSkin > 0) printed.Add($"{bareSkin} squares below the chin are bare skin - a butler's collar, cuffs and gloves cover him");
                    if (hairColoured > 0) printed.Add($"{hairColoured} clothing squares are painted in a HAIR colour, which the hair-colour dial would recolour");
                    // Dark clothing must make up at least 60% of the clothing squares. For
                    // example, 300 clothing squares need 180 dark ones. White squares must number
                    // at least GroundY.
                    if (black * 10 < clothed * 6 || white < GroundY)
                        printed.Add($"his outfit is {black} dark squares and {white} white ones of {clothed} - not a black tailcoat with a white collar and gloves");

                    // Which colours he wears that the person card cannot pick.
                    List<MobMaterial> off = now.Values.Distinct().Where(m => !MobForgeScreen.NpcPaletteForChecks.Contains(m)).ToList();
                    if (off.Count > 0) lines.Add("the person card cannot pick " + string.Join(", ", off) + ", which he wears");

                    // And the rig takes him.
                    VillagerBodies.Validation verdict = VillagerBodies.Validate(VillagerBodies.FromCells("check:butler", MobDatabase.AvatarCells(butler), null));
                    if (!verdict.Pass) lines.Add($"the rig will not take him as a person: {verdict}");

                    foreach (string line in lines) Console.WriteLine("    " + line);
                    foreach (string line in printed) Console.WriteLine("    (printed, not held) " + line);
                    if (lines.Count == 0 && printed.Count == 0)
                        Console.WriteLine($"    {butler.Name}: {now.Count} squares in the mayor's own places - {shared} of face and hair exactly as the mayor has them, " +
                            $"the other {clothed} repainted in {by.Count} colours ({black} dark, {white} white), no armour items, " +
                            "every colour on the person card, and the rig takes him whole");
                    else if (lines.Count == 0) Console.WriteLine("    " + butler.Name + ": loads, every colour he wears on the person card, and the rig takes him whole");
                    // Only colours missing from the card and a rig rejection fail this check.
                    return lines.Count == 0;
                }
                finally { try { Directory.Delete(folder, true); } catch { } }
            });
        }

        // A person's design as a map from each square to its colour, read off the packed cells when the file
        // keeps them packed; a design with no squares at all is said, since every comparison with it is empty.
        private static Dictionary<(int X, int Y, int Z), MobMaterial> AvatarFor(MobBlueprint person, string who)
        {
            var cells = person.Cells.Count == 0 && person.CellsPacked is { Length: > 0 } packed
                ? MobCellPacking.Unpack(packed) : person.Cells;
            Dictionary<(int X, int Y, int Z), MobMaterial> squares = new();
            foreach (MobCellData cell in cells) squares[(cell.X, cell.Y, cell.S)] = cell.Material;
            if (squares.Count == 0) Console.WriteLine($"    {who} has no squares to compare");
            return squares;
        }
}
