/*
 * Supplies shared pieces for the village editor self-tests: a reflection lookup for private
 * instance fields, a fixed table of expected per-seed results, checks on footprints and on text
 * order, a way to read the features planned for a cell, and a feature source that stalls planning
 * for one cell. The static helpers hold no mutable state and work only from their arguments.
 * HoldsCell is the one stateful piece. It shares two events with the test that builds it: it sets
 * one when planning reaches its cell and blocks on the other, so the test can act while that cell
 * is held and then let it resume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Silk.NET.OpenGL;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;
using static Belnozo.Core.VillageEditHarness;

namespace Belnozo.Core;

/// <summary>
/// Self-tests for the village editor: added, removed and rebuilt buildings,
/// the saved and reloaded layout, and the villages beside an edited one.
/// </summary>
public static partial class VillageEditSelfTest
{
    /// <summary>
    /// The private instance field <paramref name="name"/> of <paramref name="type"/>,
    /// or a <see cref="MissingFieldException"/> when it is not there.
    /// </summary>
    internal static System.Reflection.FieldInfo FieldOf(System.Type type, string name)
        => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
           ?? throw new System.MissingFieldException(type.Name, name);

    /// <summary>
    /// Expected results keyed by seed, an optional layout name and an index. Rows with a null Name
    /// carry Index 0 or 1. Named rows all use Index 0 and repeat their name in Asks. For a given
    /// seed, every Index 0 row has the same X and Z, such as -2538, -1460 for seed 4242. Some rows
    /// match exactly: seed 4242 with a null name at index 0 and the same seed named
    /// "small--blacksmith--weap-mer--copy" hold the same Asks, BlocksUs and Hash.
    /// </summary>
    static readonly (int Seed, string Name, int Index, int X, int Z, string Asks, int BlocksUs,
                     (ulong A, ulong B) Hash)[] Golden =
    {
        (4242, null, 0, -2538, -1460, "small--blacksmith--weap-mer--copy", 1176, (8204305871439300745UL, 5408044492312339451UL)),
        (4242, null, 1, 2472, -1611, "gen04--small--smith--carp--food--furn", 1176, (15263385097887107509UL, 15444826501816226371UL)),
        (20260821, null, 0, 2615, 1478, "gen04--small--smith--carp--food--furn", 1176, (1205338799994258435UL, 8659288252732062738UL)),
        (20260821, null, 1, -1490, 2637, "small--blacksmith--weap-mer--copy", 980, (7940057627118171957UL, 1068864768540993648UL)),
        (29694, null, 0, 2498, -1464, "gen06--small--armorer--weap--ammo", 1176, (15305737397598923931UL, 9428118721939977059UL)),
        (29694, null, 1, -2629, 1462, "gen06--small--armorer--weap--ammo", 980, (4308941043931972987UL, 15983705090331363331UL)),
        (4242, "large--all-buildings", 0, -2538, -1460, "large--all-buildings", 1176, (13208863896817084591UL, 10878351824755126675UL)),
        (4242, "small--blacksmith--weap-mer--copy", 0, -2538, -1460, "small--blacksmith--weap-mer--copy", 1176, (8204305871439300745UL, 5408044492312339451UL)),
        (4242, "small--blacksmith--weap-mer", 0, -2538, -1460, "small--blacksmith--weap-mer", 1176, (2238489347987002050UL, 1448693476044370607UL)),
        (4242, "village-layout-1-2", 0, -2538, -1460, "village-layout-1-2", 1350, (17739688985996099352UL, 13780336055346807817UL)),
        (4242, "village-layout-1-3", 0, -2538, -1460, "village-layout-1-3", 486, (5487754689052798321UL, 16603996727085471720UL)),
        (4242, "village-layout-1", 0, -2538, -1460, "village-layout-1", 1350, (15469616686691008350UL, 9575947350919361169UL)),
        (4242, "gen01--small--smith--food--ammo", 0, -2538, -1460, "gen01--small--smith--food--ammo", 1014, (3030400158447082864UL, 10524039157123258143UL)),
        (4242, "gen02--small--carp--arm--ammo", 0, -2538, -1460, "gen02--small--carp--arm--ammo", 1014, (8775653990340530357UL, 51267919701151866UL)),
        (4242, "gen03--medium--armorer--carp--furn--ammo--cart", 0, -2538, -1460, "gen03--medium--armorer--carp--furn--ammo--cart", 1350, (4371946325120121030UL, 17079573605560583567UL)),
        (4242, "gen04--small--smith--carp--food--furn", 0, -2538, -1460, "gen04--small--smith--carp--food--furn", 1092, (4209434747469150065UL, 12902934056396644048UL)),
        (4242, "gen05--medium--carp--smith--arm--furn--weap", 0, -2538, -1460, "gen05--medium--carp--smith--arm--furn--weap", 1350, (12151606371205787954UL, 17263642999462637847UL)),
        (4242, "gen06--small--armorer--weap--ammo", 0, -2538, -1460, "gen06--small--armorer--weap--ammo", 1092, (14118818723251449639UL, 1436732652014685905UL)),
        (20260821, "large--all-buildings", 0, 2615, 1478, "large--all-buildings", 1176, (11735056799349171845UL, 13758192736577295886UL)),
        (20260821, "small--blacksmith--weap-mer--copy", 0, 2615, 1478, "small--blacksmith--weap-mer--copy", 1176, (1768364043951099098UL, 17045169258372218039UL)),
        (20260821, "small--blacksmith--weap-mer", 0, 2615, 1478, "small--blacksmith--weap-mer", 1176, (14487766988033116382UL, 4251784150856382053UL)),
        (20260821, "village-layout-1-2", 0, 2615, 1478, "village-layout-1-2", 1350, (17919111005527141829UL, 3503793582902206798UL)),
        (20260821, "village-layout-1-3", 0, 2615, 1478, "village-layout-1-3", 600, (9044293901301812868UL, 16552758663346118608UL)),
        (20260821, "village-layout-1", 0, 2615, 1478, "village-layout-1", 1350, (8197259285433571733UL, 9333075089900691755UL)),
        (20260821, "gen01--small--smith--food--ammo", 0, 2615, 1478, "gen01--small--smith--food--ammo", 1092, (7017060352270768301UL, 13142697808766832956UL)),
        (20260821, "gen02--small--carp--arm--ammo", 0, 2615, 1478, "gen02--small--carp--arm--ammo", 1176, (18320273779290440791UL, 4863821682780284357UL)),
        (20260821, "gen03--medium--armorer--carp--furn--ammo--cart", 0, 2615, 1478, "gen03--medium--armorer--carp--furn--ammo--cart", 1350, (14988391591814353175UL, 8133929033360167596UL)),
        (20260821, "gen04--small--smith--carp--food--furn", 0, 2615, 1478, "gen04--small--smith--carp--food--furn", 1176, (1205338799994258435UL, 8659288252732062738UL)),
        (20260821, "gen05--medium--carp--smith--arm--furn--weap", 0, 2615, 1478, "gen05--medium--carp--smith--arm--furn--weap", 1350, (2887033800121658091UL, 10101225782463855755UL)),
        (20260821, "gen06--small--armorer--weap--ammo", 0, 2615, 1478, "gen06--small--armorer--weap--ammo", 1176, (3801992031309424251UL, 12268210618067331114UL)),
    };

    /// <summary>
    /// Whether every cell of the footprint lies within the village ground's rim,
    /// measured from the site toward that cell.
    /// </summary>
    static bool RimHolds(RectI area, ref ite a)
    {
        // Both bounds are inclusive, so a one-cell area has MinX equal to MaxX. An area whose Min
        // exceeds its Max runs no iterations and counts as holding.
        for (int z = area.MinZ; z <= area.MaxZ; z++)
        for (int x = area.MinX; x <= area.MaxX; x++)
        {
            // The offset from the site gives both the distance to test and the direction asked of
            // the rim.
            float dx = x - a.site.X, dz = z - a.site.Z;
            // The rim can differ by direction, so each cell is measured against the rim toward
            // itself. For a site at (0,0) and the cell (3,4), the distance is 5, and the area
            // fails only if the rim toward (3,4) is under 5. A cell exactly on the rim passes
            // because the test is strict.
            if (System.MathF.Sqrt(dx * dx + dz * dz)
                > VillageGroundFeature.RimToward(in a.site, dx, dz))
                return false;
        }
        // Reached only when no cell lay beyond the rim.
        return true;
    }

    /// <summary>
    /// Whether the lines appear in the text in the order given, each one
    /// after the one before it.
    /// </summary>
    internal static bool InOrder(string text, params string[] lines)
    {
        // Starting at -1 makes the first search begin at index 0.
        int from = -1;
        foreach (string line in lines)
        {
            // Each search starts one past where the previous match began, not where it ended, so
            // matches may overlap. In "abc", "ab" is found at 0 and "bc" at 1, which passes. A
            // line listed twice needs two occurrences. The ordinal comparison is exact, so neither
            // case nor culture changes what matches.
            int at = text.IndexOf(line, from + 1, StringComparison.Ordinal);
            // Fails on the first line not found after its predecessor.
            if (at < 0) return false;
            from = at;
        }
        // An empty list of lines also returns true.
        return true;
    }

    /// <summary>
    /// The features the standing world's generator plans for the cell.
    /// </summary>
    static List<WorldFeature> FeaturesAt(Standing world, ref isy a)
    {
        // A fresh list on each call, so callers never share or see each other's results.
        List<WorldFeature> got = new();
        world.Generator.Features.Collect(a.cell, got);
        return got;
    }

    /// <summary>
    /// A <see cref="IFeatureSource"/> that holds one cell's planning.
    ///
    /// Asked for that cell, it signals that it has arrived and then waits on a
    /// gate the test opens, for at most two minutes; every other cell passes
    /// straight through and plans nothing.
    /// </summary>
    sealed class HoldsCell : IFeatureSource
    {
        readonly int heldX, heldZ;
        /// <summary>
        /// arrived is set when planning reaches the held cell, and release is waited on; the
        /// constructor maps entered to arrived and gate to release, and the caller keeps both
        /// events.
        /// </summary>
        readonly System.Threading.ManualResetEventSlim arrived, release;

        public HoldsCell(int cx, int cz, System.Threading.ManualResetEventSlim entered,
                         System.Threading.ManualResetEventSlim gate)
        { heldX = cx; heldZ = cz; arrived = entered; release = gate; }

        public int StreamId => 388816;

        public void Plan(PlanContext context, List<WorldFeature> into)
        {
            // Any other cell returns at once, touching neither event nor the list, so it plans
            // nothing.
            if (context.CellX != heldX || context.CellZ != heldZ) return;
            // Setting arrived before waiting lets a test blocked on the entered event wake while
            // this thread is still held.
            arrived.Set();
            // The wait returns false after 120 seconds if the gate was never opened, and the
            // result is ignored. Plan returns with nothing added either way, so a held cell stalls
            // its planning thread for two minutes at most.
            release.Wait(System.TimeSpan.FromSeconds(120));
        }
    }
}
