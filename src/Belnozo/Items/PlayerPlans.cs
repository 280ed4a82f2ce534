/*
 * Turns a free drawing into a saved plan and back again. Problem vets a drawing, Canonical writes
 * it as fixed-order JSON text, IdOf hashes that text into the plan's id, and PackText compresses
 * it and encodes it in base64 under the book's size caps. Make runs these steps in that order,
 * then opens its own result and keeps the plan only when the reopened drawing writes the identical
 * canonical text. Open goes the other way: it checks the id's form, unpacks with bounds before and
 * after Brotli decompression, rehashes the text against the stored id, and hands it to Read, which
 * rebuilds the drawing box by box and runs Problem again at the end. Every cap is read live from
 * HomesteadBook.Current, so saving and opening share one set of limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Items
{
    // A plan is a building made by free drawing - blocks and door spaces and a
    // second-floor mark, nothing else. It is kept as packed text whose id is
    // taken from the drawing's own canonical reading.
    public static class PlayerPlans
    {
        /// <summary>
        /// Each cap is read from HomesteadBook.Current on every access, so a change to the current
        /// book applies from the next check on, with no caching here.
        /// </summary>
        public static int MaxPlans => HomesteadBook.Current.MaxDraftedPlans;
        public static int MaxBlocks => HomesteadBook.Current.MaxPlanBlocks;
        public static int MaxDetail => HomesteadBook.Current.MaxPlanQuarterCells;
        public static int MaxDoors => HomesteadBook.Current.MaxPlanDoors;
        public static int MaxBoxes => HomesteadBook.Current.MaxPlanBoxes;
        public static int MaxPackedBytes => HomesteadBook.Current.MaxPackedBytes;
        /// <summary>
        /// PackText compares this cap with the canonical text's length in chars, while UnpackText
        /// compares it with the running count of decompressed bytes.
        /// </summary>
        public static int MaxDocumentChars => HomesteadBook.Current.MaxUnpackedBytes;

        // 48x64x48 is where the grid is made. The book may shrink PlanGrid* and
        // cannot grow it past this, so every helper reads the shared book's
        // effective bounds.
        public const int MaxName = 22;
        /// <summary>
        /// Read accepts a document only when its "v" field is exactly this number. The value is
        /// also part of the hashed text, so changing it changes every id as well.
        /// </summary>
        public const int DocumentVersion = 1;

        /// <summary>
        /// Example: a book asking for a PlanGridX of 64 gets 48 here, and one asking for 32 gets
        /// 32.
        /// </summary>
        public static int GridX => Math.Min(HomesteadBook.Current.PlanGridX, 48);
        public static int GridZ => Math.Min(HomesteadBook.Current.PlanGridZ, 48);
        public static int GridY => Math.Min(HomesteadBook.Current.PlanGridY, 64);

        /// <summary>
        /// These names are compared ordinally, so case must match exactly, and they are refused
        /// even though the palette knows them.
        /// </summary>
        public static readonly IReadOnlyList<string> ForbiddenMaterials = ["CLIP", "GLOW", "WATER_BLOCK"];

        /// <summary>
        /// A material passes only if it is non-null, is found in the palette and is not on the
        /// forbidden list. Problem, ReadBoxes and Copy all use this one rule.
        /// </summary>
        public static bool MaterialAllowed(string material)
            => material != null && BuildingPalette.Find(material) != null
                && !ForbiddenMaterials.Contains(material, StringComparer.Ordinal);

        /// <summary>
        /// Returns a refusal only when the game is online and land claims are closed. Offline play,
        /// or online play with land open, yields null.
        /// </summary>
        public static string ShutOnline(bool online, bool landOpen)
            => online && !landOpen ? "LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET" : null;

        // null when this drawing may be saved as a plan, else why not. A plan is
        // structure and nothing else - no furniture, villager, sign, guards or
        // price.
        public static string Problem(FreeBuilding design)
        {
            // Checks run from cheapest to costliest and the first failure wins. The pack test at
            // the end builds and compresses the whole canonical text, which is why it comes last.
            if (design.BlockCount == 0) return "NOTHING TO SAVE - LAY A BLOCK FIRST";
            if (design.Furniture.Count > 0) return "A PLAN CARRIES NO FURNITURE";
            if (design.NpcSpawn != null || design.SaleSign != null || design.GuardPosts.Count > 0)
                return "A PLAN HAS NO VILLAGER, SIGN OR GUARD";
            if (design.Price != 0) return "A PLAN HAS NO PRICE";
            // Block and detail materials are checked together, each distinct name once. The
            // message uses the palette label when the palette has one and the raw name otherwise.
            foreach (string mat in design.BlockCells.Values.Concat(design.QuarterCells.Values).Distinct())
                if (!MaterialAllowed(mat))
                    return (BuildingPalette.Find(mat)?.Label ?? mat) + " IS NOT A PLAN MATERIAL";
            string grid = GridProblem(design);
            if (grid != null) return grid;
            if (design.BlockCount > MaxBlocks)
                return $"A PLAN HOLDS {MaxBlocks:N0} BLOCKS AT MOST - THIS ONE HAS {design.BlockCount:N0}";
            if (design.QuarterCount > MaxDetail)
                return $"A PLAN HOLDS {MaxDetail:N0} DETAIL CELLS AT MOST - THIS ONE HAS {design.QuarterCount:N0}";
            // The doors and the floor mark.
            if (design.Doors.Count > MaxDoors)
                return $"A PLAN HAS {MaxDoors} DOORS AT MOST";
            // Each door is judged by the drawing's own door rule, and the first complaint is
            // returned.
            foreach (StructureDoor door in design.Doors)
            {
                string why = design.DoorProblem(door, door);
                if (why != null) return why;
            }
            BuildingFloorMark mark = design.UpperMark;
            // A drawing without a mark is allowed. A mark that is present needs at least one solid
            // cell in its rectangle, as FloorUnderMark decides.
            if (mark != null && !FloorUnderMark(design, mark))
                return "THE SECOND FLOOR MARK HAS NO FLOOR UNDER IT - MARK IT AGAIN";
            // Counts the same boxes that Canonical would write, so this cap agrees with the one
            // Read enforces on the box lists.
            if (Boxes(design.BlockCells).Count + Boxes(design.QuarterCells).Count > MaxBoxes)
                return $"THAT IS TOO MANY SEPARATE PIECES - A PLAN COMES TO {MaxBoxes:N0} AT MOST";
            // The book's size caps hold the drawing too: one too big to pack may not be a plan.
            if (PackText(Canonical(design)) == null)
                return "THAT IS MORE THAN A PLAN CAN HOLD";
            return null;
        }

        // The blocks, the doors and the floor mark must all stand inside the grid.
        public static string GridProblem(FreeBuilding design)
        {
            // Block extents and door spaces are tested against the upper edges only, while the
            // floor mark is tested on both sides.
            int gx = GridX, gz = GridZ, gy = GridY;
            // Bounds is null for a drawing with no blocks, and then only the doors and the mark
            // can reach past the grid.
            var outle = design.Bounds();
            bool reaches = outle != null
                && (outle.Value.Item4 >= gx || outle.Value.Item6 >= gz || outle.Value.Item5 >= gy);
            reaches = reaches || design.Doors.Any(d => d.X1 >= gx || d.Z1 >= gz || d.Y1 >= gy);
            BuildingFloorMark m = design.UpperMark;
            if (m != null)
            {
                int minX = Math.Min(m.X0, m.X1), minZ = Math.Min(m.Z0, m.Z1);
                reaches = reaches || minX < 0 || minZ < 0 || m.Y < 0
                    || Math.Max(m.X0, m.X1) >= gx || Math.Max(m.Z0, m.Z1) >= gz || m.Y >= gy;
            }
            // Example: on a grid 48 by 48 and 64 high, a block whose highest x is 48 reaches past
            // the grid, while one whose highest x is 47 stays inside.
            return reaches ? $"A PLAN STANDS INSIDE {gx} X {gz} BLOCKS AND {gy} HIGH" : null;
        }

        // A second floor has to hang from something. Every cell of the mark is
        // tested with SolidAt.
        private static bool FloorUnderMark(FreeBuilding design, BuildingFloorMark mark)
        {
            // The mark's corners may be given in either order, so the rectangle is normalized
            // first. Example: a mark from x 4 to x 2 at z 1 and height 5 tests (2,5,1), (3,5,1)
            // and (4,5,1) and stops at the first solid cell.
            int z0 = Math.Min(mark.Z0, mark.Z1), z1 = Math.Max(mark.Z0, mark.Z1);
            int x0 = Math.Min(mark.X0, mark.X1), x1 = Math.Max(mark.X0, mark.X1);
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    if (design.SolidAt(x, mark.Y, z)) return true;
            return false;
        }

        /// <summary>
        /// An empty cell set gives an empty list without calling StructureCells.Boxes.
        /// </summary>
        private static List<StructureOp> Boxes(IReadOnlyDictionary<(int, int, int), string> cells)
            => cells.Count == 0 ? new List<StructureOp>() : StructureCells.Boxes(cells);

        // Whole blocks, then quarter detail, each as [x1,x2,y1,y2,z1,z2,"material"],
        // in StructureCells.Boxes' own order; the door spaces as
        // [x1,x2,y1,y2,z1,z2]; one second-floor mark as [y,x1,x2,z1,z2] or null.
        public static string Canonical(FreeBuilding design)
        {
            // The text is built by hand in a fixed key and element order, so equal drawings give
            // equal strings and therefore equal ids. Reordering any Append changes every id and
            // breaks the read-back comparison in Make.
            var text = new StringBuilder(4096);
            // Example: one block box 2 by 1 by 1, no detail, no doors and no mark read as
            // {"v":1,"blocks":[[0,1,0,0,0,0,"<material>"]],"detail":[],"doors":[],"floor":null}.
            text.Append("{\"v\":").Append(DocumentVersion).Append(",\"blocks\":[");
            AppendBoxes(text, Boxes(design.BlockCells));
            text.Append("],\"detail\":[");
            AppendBoxes(text, Boxes(design.QuarterCells));
            text.Append("],\"doors\":[");
            // Doors keep the order of design.Doors, so the same doors listed in a different order
            // give different text and a different id.
            for (int i = 0; i < design.Doors.Count; i++)
            {
                StructureDoor d = design.Doors[i];
                if (i > 0) text.Append(',');
                text.Append('[').Append(d.X0).Append(',').Append(d.X1).Append(',')
                    .Append(d.Y0).Append(',').Append(d.Y1).Append(',')
                    .Append(d.Z0).Append(',').Append(d.Z1).Append(']');
            }
            text.Append("],\"floor\":");
            BuildingFloorMark mark = design.UpperMark;
            // The mark's height comes first, in the order Read expects: y, x0, x1, z0, z1.
            if (mark != null)
                text.Append('[').Append(mark.Y).Append(',')
                    .Append(mark.X0).Append(',').Append(mark.X1).Append(',')
                    .Append(mark.Z0).Append(',').Append(mark.Z1).Append(']');
            else
                text.Append("null");
            return text.Append('}').ToString();
        }

        private static void AppendBoxes(StringBuilder text, List<StructureOp> boxes)
        {
            for (int i = 0; i < boxes.Count; i++)
            {
                StructureOp b = boxes[i];
                if (i > 0) text.Append(',');
                // Box corners are written as x0, x1, y0, y1, z0, z1, the same order ReadBoxes
                // reads them back in.
                text.Append('[').Append(b.X0).Append(',').Append(b.X1).Append(',')
                    .Append(b.Y0).Append(',').Append(b.Y1).Append(',')
                    .Append(b.Z0).Append(',').Append(b.Z1).Append(",\"")
                    .Append(b.Material).Append("\"]");
            }
        }

        public static string IdOf(string canonical)
        {
            // The hash of the text and of the text reversed, sixteen hex digits behind "hp_".
            uint forward = unchecked((uint)StableHash.Of(canonical));
            // Each hash is cast unchecked to uint, so a negative value prints as eight hex digits
            // with no sign. Example: -1 becomes ffffffff.
            uint backward = unchecked((uint)StableHash.Of(Reverse(canonical)));
            return "hp_" + forward.ToString("x8") + backward.ToString("x8");
        }

        /// <summary>
        /// Reverses UTF-16 code units, not text elements. The result is only hashed, so it never
        /// has to be valid text.
        /// </summary>
        private static string Reverse(string text)
        {
            char[] units = text.ToCharArray();
            System.Array.Reverse(units);
            return new string(units);
        }

        /// <summary>
        /// Gives the same id that Make would store for this drawing.
        /// </summary>
        public static string IdFor(FreeBuilding design) => IdOf(Canonical(design));

        // The document's packed form. Null when it is too big to be a plan.
        public static string Pack(FreeBuilding design) => PackText(Canonical(design));

        internal static string PackText(string canonical)
        {
            // The length test comes first, so an oversized text is refused without being
            // compressed.
            if (canonical.Length > MaxDocumentChars) return null;
            byte[] raw = NetProtocol.Pack(canonical);
            // Both caps must hold: a text under the char cap that still compresses past
            // MaxPackedBytes also returns null.
            return raw.Length > MaxPackedBytes ? null : System.Convert.ToBase64String(raw);
        }

        // A packed document's own reading, bounded before and after decompressing.
        internal static string UnpackText(string packed, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(packed)) { why = "THE PLAN IS EMPTY"; return null; }
            // Base64 spends four chars for every three bytes, so a valid packing is at most
            // MaxPackedBytes * 4 / 3 plus a few chars of padding, and anything longer is refused
            // before decoding. Example: with a cap of 3000 bytes the limit is 4008 chars, and 3000
            // bytes encode to 4000.
            if (packed.Length > MaxPackedBytes * 4 / 3 + 8)
            {
                why = "THE PLAN IS TOO BIG TO BE ONE";
                return null;
            }

            byte[] raw;
            try { raw = System.Convert.FromBase64String(packed); }
            catch (FormatException) { why = "THE PLAN IS NOT READABLE"; return null; }
            // An empty byte array is refused along with an oversized one, so the Brotli reader is
            // never given nothing.
            if (raw.Length == 0 || raw.Length > MaxPackedBytes)
            {
                why = "THE PLAN IS TOO BIG TO BE ONE";
                return null;
            }

            try
            {
                using var source = new MemoryStream(raw);
                using var reader = new BrotliStream(source, CompressionMode.Decompress);
                using var output = new MemoryStream();
                // Reading in 16 KiB pieces and checking the running total before each write keeps
                // a small input that expands hugely from filling memory. The read fails as soon as
                // the next piece would pass MaxDocumentChars bytes.
                var buffer = new byte[16384];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + count > MaxDocumentChars)
                    {
                        why = "THE PLAN UNPACKS TO MORE THAN A PLAN CAN BE";
                        return null;
                    }
                    output.Write(buffer, 0, count);
                }
                // GetBuffer may return more bytes than were written, so only output.Length bytes
                // are decoded as UTF-8.
                return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
            }
            catch (Exception e) when (e is InvalidDataException || e is InvalidOperationException || e is IOException)
            {
                // Corrupt compressed data shows up as one of these exceptions, and each becomes
                // the same unreadable message.
                why = "THE PLAN IS NOT READABLE";
                return null;
            }
        }

        // A saved plan from a drawing, refused unless it reads back exactly as drawn.
        public static SavedPlan Make(FreeBuilding design, string name, long owner, out string why)
        {
            // Problem has already packed the canonical text once. It is packed again here to keep
            // the result.
            why = Problem(design) ?? "";
            if (why.Length > 0) return null;
            string canonical = Canonical(design);
            string packed = PackText(canonical);
            if (packed == null)
            {
                why = "THAT IS MORE THAN A PLAN CAN HOLD";
                return null;
            }
            // The id is the hash of the canonical text alone, so identical drawings get the same
            // id whatever their name or owner.
            var plan = new SavedPlan { Id = IdOf(canonical) };
            string clean = BenchRequests.CleanName(name);
            // A name that cleans to null or to empty becomes NEW PLAN.
            plan.Name = clean != null && clean.Length > 0 ? clean : "NEW PLAN";
            plan.Owner = owner;
            plan.Packed = packed;
            // The new plan is opened exactly as a stored one would be: id check, unpacking, Read
            // and a second Problem. It is returned only if it survives and writes the same
            // canonical text. When Open fails, its reason is kept, and a fallback message covers a
            // text mismatch that came with no reason.
            FreeBuilding back = Open(plan, out why);
            if (back == null || Canonical(back) != canonical)
            {
                why = why.Length > 0 ? why : "THAT PLAN DOES NOT READ BACK AS DRAWN";
                return null;
            }
            return plan;
        }

        public static FreeBuilding Open(SavedPlan plan, out string why)
        {
            why = "";
            if (plan == null)
            {
                why = "NO SUCH PLAN";
                return null;
            }
            // The id's form is checked by HomesteadPlans before any unpacking work is done.
            if (!HomesteadPlans.IsDraftedId(plan.Id))
            {
                why = "THAT IS NOT A PLAN'S NAME";
                return null;
            }
            string text = UnpackText(plan.Packed, out why);
            if (text == null) return null;
            // Rehashing the unpacked text ties content to id, so a packed string copied under
            // another plan's id is refused here.
            if (IdOf(text) != plan.Id)
            {
                why = "THE PLAN'S NAME IS NOT ITS CONTENT";
                return null;
            }
            // Read rebuilds and revalidates the drawing, and any reason it gives for failing
            // passes straight out.
            return Read(text, out why);
        }

        internal static FreeBuilding Read(string text, out string why)
        {
            why = "";
            // Any parse or conversion failure in this block ends as the unreadable message at the
            // bottom. That includes nesting deeper than the four levels the parser allows; a plan
            // needs only three: root object, list, box.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 4 });
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    why = "THE PLAN IS NOT A PLAN";
                    return null;
                }

                JsonElement? blocks = null, detail = null, doors = null, floor = null;
                bool versionOk = false;
                // Every key must be one of the five known ones. A repeated key is allowed, and its
                // last value wins.
                foreach (JsonProperty field in root.EnumerateObject())
                {
                    switch (field.Name)
                    {
                        case "v":
                            versionOk = field.Value.ValueKind == JsonValueKind.Number
                                && field.Value.TryGetInt32(out int version) && version == DocumentVersion;
                            break;
                        case "blocks": blocks = field.Value; break;
                        case "detail": detail = field.Value; break;
                        case "doors": doors = field.Value; break;
                        case "floor": floor = field.Value; break;
                        default:
                            why = "A PLAN CARRIES NOTHING BUT BLOCKS, DETAIL, DOORS AND A FLOOR";
                            return null;
                    }
                }
                // All four parts and a matching version are required. The floor must be present
                // but may be JSON null.
                if (!versionOk || blocks?.ValueKind != JsonValueKind.Array
                    || detail?.ValueKind != JsonValueKind.Array
                    || doors?.ValueKind != JsonValueKind.Array || floor == null)
                {
                    why = "THE PLAN IS NOT A PLAN";
                    return null;
                }

                int blockBoxCount = blocks.Value.GetArrayLength();
                int detailBoxCount = detail.Value.GetArrayLength();
                int doorCount = doors.Value.GetArrayLength();
                // The counts are capped before any box is read, so an oversized list costs only
                // its length lookup.
                if (blockBoxCount + detailBoxCount > MaxBoxes)
                {
                    why = "TOO MANY SEPARATE PIECES TO BE A PLAN";
                    return null;
                }
                if (doorCount > MaxDoors)
                {
                    why = $"A PLAN HAS {MaxDoors} DOORS AT MOST";
                    return null;
                }
                // Detail alone is not a plan: at least one block box is needed.
                if (blockBoxCount == 0)
                {
                    why = "A PLAN HAS NOTHING BUILT";
                    return null;
                }

                var blockBoxes = new List<(int, int, int, int, int, int, string)>(blockBoxCount);
                var detailBoxes = new List<(int, int, int, int, int, int, string)>(detailBoxCount);
                long blockVolume = 0, detailVolume = 0;
                if (!ReadBoxes(blocks.Value, false, MaxBlocks, blockBoxes, ref blockVolume, out why)) return null;
                if (!ReadBoxes(detail.Value, true, MaxDetail, detailBoxes, ref detailVolume, out why)) return null;

                // Boxes are expanded cell by cell into a fresh drawing, so SetBlock and SetQuarter
                // apply their own rules to every cell.
                var design = new FreeBuilding();
                foreach (var (x0, x1, y0, y1, z0, z1, material) in blockBoxes)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                            for (int x = x0; x <= x1; x++)
                                if (!design.SetBlock(x, y, z, material))
                                {
                                    why = "THE PLAN LAYS A BLOCK THE FORGE WOULD NOT";
                                    return null;
                                }
                // The summed box volume matches the block count only if no two boxes cover the
                // same cell. Example: boxes x 0..1 and x 1..2 on one row add up to a volume of 4
                // but lay only 3 distinct cells, so the plan is refused.
                if (design.BlockCount != blockVolume)
                {
                    why = "THE PLAN'S BOXES OVERLAP";
                    return null;
                }
                foreach (var (x0, x1, y0, y1, z0, z1, material) in detailBoxes)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                            for (int x = x0; x <= x1; x++)
                                if (!design.SetQuarter(x, y, z, material))
                                {
                                    why = "THE PLAN LAYS DETAIL THE FORGE WOULD NOT";
                                    return null;
                                }
                // The same overlap test is applied to detail, counted in quarter cells.
                if (design.QuarterCount != detailVolume)
                {
                    why = "THE PLAN'S DETAIL BOXES OVERLAP";
                    return null;
                }

                // Each door must be exactly six integers, with corners in either order, lying
                // inside the grid on every axis, before AddDoor applies its own check.
                foreach (JsonElement door in doors.Value.EnumerateArray())
                {
                    if (door.ValueKind != JsonValueKind.Array || door.GetArrayLength() != 6)
                    {
                        why = "A DOOR IN THE PLAN IS NOT A DOOR";
                        return null;
                    }
                    int[] at = new int[6];
                    int n = 0;
                    foreach (JsonElement part in door.EnumerateArray())
                        if (part.ValueKind != JsonValueKind.Number || !part.TryGetInt32(out at[n++]))
                        {
                            why = "A DOOR IN THE PLAN IS NOT A DOOR";
                            return null;
                        }
                    if (Math.Min(at[0], at[1]) < 0 || Math.Max(at[0], at[1]) >= GridX || Math.Min(at[2], at[3]) < 0
                        || Math.Max(at[2], at[3]) >= GridY || Math.Min(at[4], at[5]) < 0 || Math.Max(at[4], at[5]) >= GridZ)
                    {
                        why = "A DOOR IN THE PLAN RUNS OFF THE GRID";
                        return null;
                    }
                    var space = new StructureDoor { X0 = at[0], X1 = at[1], Y0 = at[2], Y1 = at[3], Z0 = at[4], Z1 = at[5] };
                    if (!design.AddDoor(space, out string doorWhy))
                    {
                        why = doorWhy;
                        return null;
                    }
                }

                // A JSON null floor means no mark. Anything else must be five integers in the
                // order y, x0, x1, z0, z1, all inside the grid.
                if (floor.Value.ValueKind != JsonValueKind.Null)
                {
                    if (floor.Value.ValueKind != JsonValueKind.Array || floor.Value.GetArrayLength() != 5)
                    {
                        why = "THE FLOOR MARK IN THE PLAN IS NOT ONE";
                        return null;
                    }
                    int[] at = new int[5];
                    int n = 0;
                    foreach (JsonElement part in floor.Value.EnumerateArray())
                        if (part.ValueKind != JsonValueKind.Number || !part.TryGetInt32(out at[n++]))
                        {
                            why = "THE FLOOR MARK IN THE PLAN IS NOT ONE";
                            return null;
                        }
                    int minX = Math.Min(at[1], at[2]), maxX = Math.Max(at[1], at[2]);
                    int minZ = Math.Min(at[3], at[4]), maxZ = Math.Max(at[3], at[4]);
                    if (at[0] < 0 || at[0] >= GridY || minX < 0 || maxX >= GridX || minZ < 0 || maxZ >= GridZ)
                    {
                        why = "THE FLOOR MARK RUNS OFF THE GRID";
                        return null;
                    }
                    var mark = new BuildingFloorMark { Y = at[0], X0 = at[1], X1 = at[2], Z0 = at[3], Z1 = at[4] };
                    if (!design.SetUpperMark(mark, out string markWhy))
                    {
                        why = markWhy;
                        return null;
                    }
                }

                // Problem runs last on the rebuilt drawing, so whatever Make refuses is also
                // refused on open, including the pack-size test.
                string problem = Problem(design);
                if (problem != null)
                {
                    why = problem;
                    return null;
                }
                return design;
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException
                || e is FormatException || e is ArgumentException)
            {
                // Argument and format errors from building the drawing or reading numbers join the
                // parse errors under one message.
                why = "THE PLAN IS NOT READABLE";
                return null;
            }
        }

        // One list of boxes, each checked against the grid (four to a block for
        // detail), the plan materials and the volume cap.
        private static bool ReadBoxes(JsonElement list, bool quarter, int cap,
            List<(int, int, int, int, int, int, string)> into, ref long volume, out string why)
        {
            why = "";
            // Detail coordinates are in quarter units, four to a block on each axis. Example: with
            // a GridX of 48, a detail box may reach x 191, but a block box only x 47.
            int scale = quarter ? 4 : 1;
            int sizeX = GridX * scale, sizeZ = GridZ * scale, sizeY = GridY * scale;
            foreach (JsonElement box in list.EnumerateArray())
            {
                if (box.ValueKind != JsonValueKind.Array || box.GetArrayLength() != 7)
                {
                    why = "A BOX IN THE PLAN IS NOT A BOX";
                    return false;
                }
                int[] at = new int[6];
                int n = 0;
                string material = "";
                // The first six entries must be integers, and the seventh, which the length test
                // guarantees exists, must be a string.
                foreach (JsonElement part in box.EnumerateArray())
                {
                    if (n < 6)
                    {
                        if (part.ValueKind != JsonValueKind.Number || !part.TryGetInt32(out at[n]))
                        {
                            why = "A BOX IN THE PLAN IS NOT A BOX";
                            return false;
                        }
                        n++;
                    }
                    else if (part.ValueKind == JsonValueKind.String)
                        material = part.GetString() ?? "";
                    else
                    {
                        why = "A BOX IN THE PLAN IS NOT A BOX";
                        return false;
                    }
                }
                int x0 = at[0], x1 = at[1], y0 = at[2], y1 = at[3], z0 = at[4], z1 = at[5];
                // Box corners must come low first here, while doors and the floor mark accept
                // either order.
                if (x0 > x1 || y0 > y1 || z0 > z1)
                {
                    why = "A BOX IN THE PLAN RUNS BACKWARDS";
                    return false;
                }
                if (x0 < 0 || y0 < 0 || z0 < 0 || x1 >= sizeX || y1 >= sizeY || z1 >= sizeZ)
                {
                    why = "THE PLAN RUNS OFF THE GRID";
                    return false;
                }
                if (!MaterialAllowed(material))
                {
                    why = (BuildingPalette.Find(material)?.Label ?? "THAT MATERIAL") + " IS NOT A PLAN MATERIAL";
                    return false;
                }
                // Besides being allowed, a material must suit its list: block materials for the
                // block list, quarter materials for the detail list.
                if (quarter ? !BuildingPalette.IsQuarter(material) : !BuildingPalette.IsBlock(material))
                {
                    why = BuildingPalette.Find(material).Label + " IS NOT A " + (quarter ? "DETAIL" : "BLOCK") + " MATERIAL";
                    return false;
                }
                // The cast to long keeps the product from overflowing int. The total runs across
                // every box in the list, so the cap limits the whole plan, not one box. Example:
                // two boxes of 10 by 10 by 10 add 2,000 against the cap.
                volume += (long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1);
                if (volume > cap)
                {
                    why = quarter ? $"A PLAN HOLDS {cap:N0} DETAIL CELLS AT MOST" : $"A PLAN HOLDS {cap:N0} BLOCKS AT MOST";
                    return false;
                }
                into.Add((x0, x1, y0, y1, z0, z1, material));
            }
            return true;
        }

        public static StructureDefinition Definition(SavedPlan plan, out string why)
        {
            why = "";
            // Opening repeats every check, so a definition is built only from a plan that passes
            // Open. The plan's id goes to ToStructure, and the returned definition's role is set
            // empty.
            FreeBuilding design = Open(plan, out why);
            if (design == null) return null;
            StructureDefinition definition = BuildingExport.ToStructure(design, plan.Id);
            definition.Role = "";
            return definition;
        }

        // A shipped building stripped to what a plan may carry.
        public static FreeBuilding Copy(BuildingBlueprint shipped)
        {
            // Furniture, villager, sign, guards, price and source are dropped, so the copy meets
            // Problem's rules for those parts.
            FreeBuilding design = FreeBuilding.Open(shipped);
            design.KeepFurniture(System.Array.Empty<BuildingFurnitureItem>());
            design.KeepNpcSpawn(null);
            design.KeepSaleSign(null);
            design.KeepGuards(null);
            design.Price = 0;
            design.Source = null;
            // Block cells whose materials the plan rule refuses are removed. The matches are
            // gathered with ToList first so that removing cells does not change the sequence being
            // enumerated. Detail cells are not filtered, so Problem can still refuse the copy
            // because of a detail material.
            foreach (KeyValuePair<(int, int, int), string> cell in design.BlockCells.Where(c => !MaterialAllowed(c.Value)).ToList())
                design.RemoveBlock(cell.Key.Item1, cell.Key.Item2, cell.Key.Item3);
            return design;
        }
    }
}
