/*
 * Runs the self-checks for the forged weapon and armour effects, prints a pass, FAIL or ERROR line
 * for each, and returns how many did not pass. Run hands each check method to Check, which catches
 * exceptions and turns the outcome into 0 or 1. Most checks gather failure sentences in a list and
 * end with Lines, which prints them indented and passes only when the list is empty. Full and
 * Mixed build blueprints, and Painted, Quads, BlockOf and Beyond read back what the model builder
 * and mesher produced. The shader checks compare whitespace-collapsed GLSL text against lines
 * built from the C# laws, and the item check works in a temporary folder that it deletes at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// Self-checks for the weapon and armour effects:
///
/// - which blocks of a forged weapon are blade and which are handle;
/// - how the break-apart gaps walk the blade's diagonal slices;
/// - when an effect may run at all;
/// - how popped and burst blocks move;
/// - how a loose mesh carries each block to the shader;
/// - that the shaders say what the laws say;
/// - that an effect is saved and copied with its item.
/// </summary>
public static partial class WeaponEffectSelfTest
{
    /// <summary>
    /// Calls every check in a fixed order; no check depends on another, so any of them can be
    /// reordered or removed. The result is the count of checks that failed or threw, so 0 means
    /// everything passed.
    /// </summary>
    public static int Run()
    {
        // Each Check call adds 1 for a failed or thrown check and 0 for a pass, so one broken
        // check never stops the ones after it.
        int failures = 0;
        // The long name is only printed beside the result; the delegate alone decides pass or
        // fail.
        failures += Check("the blade is every block but the handle: a sword's and a spear's rows above the grip, an axe's and a musket's past the haft (an older, narrower axe as the forge reopens it), a bow's limbs but never its grip",
            BladeIsAllButTheHandle);
        failures += Check("two gaps on the diagonal: one diagonal slice stands apart, a block's gap toward the handle and a block's gap toward the tip, the weapon exactly two blocks longer; nothing moves into the handle, and a bow's limbs walk away from its grip",
            TwoGapsOnTheDiagonal);
        failures += Check("the gaps open at the hilt, walk up the shaft slice by slice to the tip and back down to the hilt, and round again forever",
            WalksUpAndDown);
        failures += Check("only at rest: whole through a fight and for five seconds after the last swing, a raised guard counting as a fight; a weapon nobody holds always runs",
            OnlyAtRest);
        failures += Check("a popped block wiggles loose and flies off toward an open side - slow, fast, slow - spins two or three whole turns where it hovers, and flies back the same way to wiggle into its slot square; a block shut in front and behind stays",
            PopsLandSquare);
        failures += Check("blocks pop all over the weapon at random: several out at once whatever its size, none as a rest begins, almost every block in turn, never in step",
            PopsAtRandom);
        failures += Check("blocks burst into an exploded view - every neighbour a set gap apart, nothing turned - held 1.5 s, closed, rested, and again",
            BurstsAndHolds);
        failures += Check("armour moves block by block: a worn block is the box of cells it paints and moves as one, pops off the body never into it, and the Portal offers armour POP BLOCKS and BURST",
            ArmourMovesBlockByBlock);
        failures += Check("a loose blade whole is the plain blade: every face the plain mesh draws, word for word, plus the faces between blocks - all six of every block",
            LooseIsPlainWhole);
        failures += Check("every corner of a loose mesh finds its own block the way the shader finds it, and the shader's tables are the mesher's",
            CornersFindTheirBlock);
        failures += Check("the mesh carries every block to the shader: each corner of a moving weapon and of a worn helmet across its several chunks holds its own cell's block in its light word, its full sky kept",
            MeshCarriesItsBlocks);
        failures += Check("the shaders say what the law says: weaponfx.glsl's numbers, gaps and uniforms, voxel.vert and shadow.vert both moving the corner before placing it",
            ShadersAgreeWithTheLaw);
        failures += Check("the effect rides the item: written by name only when there is one, kept by a copy and a save, and handed to the sword in the hand when the Portal saves it - and taken off again",
            EffectRidesTheItem);
        return failures;
    }

    /// <summary>
    /// The five weapon kinds that every per-kind check loops over. A kind left out of this array is
    /// never checked.
    /// </summary>
    private static readonly ForgeWeaponKind[] Kinds =
    [
        ForgeWeaponKind.Sword, ForgeWeaponKind.Axe, ForgeWeaponKind.Spear,
        ForgeWeaponKind.Bow, ForgeWeaponKind.Musket,
    ];

    /// <summary>
    /// Builds a blueprint that fills the kind's whole grid with one steel cell in the middle layer
    /// at every (x, y), so Cells.Count is width times height. widthLess drops columns from the
    /// high-x end: a grid 9 wide with widthLess 2 keeps columns 0 to 6.
    /// </summary>
    private static ForgeBlueprint Full(ForgeWeaponKind kind, int widthLess = 0)
    {
        var (w, h) = ForgeDesign.GridOf(kind);
        // May leave w at zero or below if widthLess reaches the grid width, and then the blueprint
        // has no cells.
        w -= widthLess;
        var print = new ForgeBlueprint { Kind = kind, Width = w, Height = h };
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            print.Cells.Add(new ForgeCellData
            {
                X = x, Y = y, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Steel,
            });
        return print;
    }

    /// <summary>
    /// For every kind, sorts each cell of a full blueprint into handle or blade by the forge's
    /// rule. It then requires the static IsHandleOf to agree, BladeVoxels to return exactly the
    /// blade cells, and BladeOf to hold every one of them. On the painted plain model, exactly
    /// those blocks must be held and some blocks must be left over as the handle. It ends by
    /// checking a narrower axe against the design reopened from it.
    /// </summary>
    private static bool BladeIsAllButTheHandle()
    {
        var fails = new List<string>();
        foreach (var kind in Kinds)
        {
            var print = Full(kind);
            var design = new ForgeDesign(kind);
            // asHandle counts the handle cells, and disagreed counts the cells where the
            // blueprint-only rule and the expected split differ.
            int asHandle = 0;
            int disagreed = 0;
            foreach (var cell in print.Cells)
            {
                // bow: the grip is the band of rows around the middle of the
                // bow, the rest being its limbs
                var handle = kind == ForgeWeaponKind.Bow
                    ? cell.Y >= print.Height / 2 - 2 && cell.Y <= print.Height / 2 + 1
                    : design.IsHandleCell(cell.X, cell.Y);
                if (handle) asHandle++;
                // IsHandleOf reads only the blueprint, with no ForgeDesign. It has to reach the
                // same split as the design or the bow band, because it is the split the model
                // builder sees.
                if (ForgeDesign.IsHandleOf(print, cell.X, cell.Y) != handle) disagreed++;
            }

            // Each blade voxel is an (X, Y, Z) triple, the same triple Holds and Painted use.
            var blocks = ForgeModelBuilder.BladeVoxels(print).ToList();
            var blade = ForgeModelBuilder.BladeOf(print);
            if (disagreed > 0) fails.Add($"{kind}: {disagreed} cells split otherwise than the forge splits them");
            if (asHandle == 0) fails.Add($"{kind}: no handle at all - nothing would stay in the hand");
            if (blocks.Count != print.Cells.Count - asHandle)
                fails.Add($"{kind}: {blocks.Count} blade blocks, not {print.Cells.Count - asHandle}");
            // A null blade is reported as holding 0 blocks, and the two checks after it are
            // skipped.
            if (blade == null || blade.Count != blocks.Count)
                fails.Add($"{kind}: the blade holds {blade?.Count ?? 0} blocks, not {blocks.Count}");
            // Holds is what decides whether a block moves. A blade voxel that Holds rejects would
            // be drawn but stay put.
            if (blade != null && blocks.Any(v => !blade.Holds(v.X, v.Y, v.Z)))
                fails.Add($"{kind}: a blade block the shader would read as still");

            if (blade != null)
            {
                // the whole model, the way the plain build paints it: of all
                // its blocks, exactly the blade's move, and the handle is drawn
                var painted = Painted(print);
                // Counts, among every painted block including the handle, the ones the blade
                // holds. The count must be exactly the blade's, so no handle block moves.
                int whole = painted.Count(v => blade.Holds(v.X, v.Y, v.Z));
                if (whole != blocks.Count)
                    fails.Add($"{kind}: {whole} of the model's {painted.Count} blocks would move, not the blade's {blocks.Count}");
                // The painted model must have more blocks than the blade. The surplus is the
                // handle, which must be drawn even though it never moves.
                if (painted.Count <= blocks.Count)
                    fails.Add($"{kind}: the model has {painted.Count} blocks and the blade {blocks.Count} - no handle drawn");
            }

            Console.WriteLine($"    {kind}: {blocks.Count} of {print.Cells.Count} cells are blade, {asHandle} handle, {blade?.Slices ?? 0} diagonal slices");
        }

        // Makes an axe two columns narrower than its grid. Opening it in a ForgeDesign may give a
        // wider design, and the cells must keep their handle split once shifted into it.
        var narrow = Full(ForgeWeaponKind.Axe, 2);
        var reopened = new ForgeDesign(ForgeWeaponKind.Axe, narrow);
        // offset is half the width the reopened design adds. Two extra columns give offset 1, so
        // narrow column x is compared with reopened column x + 1.
        int offset = (reopened.Width - narrow.Width) / 2;
        int moved = narrow.Cells.Count(c => ForgeDesign.IsHandleOf(narrow, c.X, c.Y)
                                            != reopened.IsHandleCell(c.X + offset, c.Y));
        // Because of integer division, a width gain of 0 or 1 both give offset 0, and both are
        // reported as not narrower.
        if (offset == 0) fails.Add("the narrow axe was not narrower");
        if (moved > 0) fails.Add($"a narrower axe: {moved} cells split otherwise than the forge splits it reopened");

        return Lines(fails);
    }

    /// <summary>
    /// Walks the break-apart gap through every slice of each kind's blade at full level. At each
    /// place it checks that only the slice the walk stands on lifts by exactly one gap and that
    /// every block moves away from the handle. It also requires a full gap on both sides of the
    /// standing slice and a tip exactly two gaps out.
    /// </summary>
    private static bool TwoGapsOnTheDiagonal()
    {
        var fails = new List<string>();

        // the structure the laws stand on: diagonal, not the long or the
        // cross direction
        const float gap = 1f;
        // The straight blade of a plain sword is used to check the slice numbering. LowX and
        // UpFrom are read as the blade's first column and first row.
        var straight = ForgeModelBuilder.BladeOf(Full(ForgeWeaponKind.Sword));
        int low = straight.LowX;
        int up = straight.UpFrom;
        // On the diagonal, the slice is the column step plus the row step. The corner block is
        // slice 0, one step out or across is 1, and one of each is 2, so a long or cross numbering
        // fails here.
        if (straight.SliceOf(low, up) != 0 || straight.SliceOf(low + 1, up) != 1
            || straight.SliceOf(low, up + 1) != 1 || straight.SliceOf(low + 1, up + 1) != 2)
            fails.Add("a row out or a column across is not one slice on - the slices are not diagonal");

        foreach (var kind in Kinds)
        {
            var print = Full(kind);
            var blade = ForgeModelBuilder.BladeOf(print);
            var blocks = ForgeModelBuilder.BladeVoxels(print).ToList();
            var painted = blocks.ToHashSet();

            // last is the highest slice the walk reaches, so the loop visits every slice from 0 to
            // last once.
            int last = BreakApartLaw.LastSlice(blade.Slices);

            // the whole blade: at every place, every block at the gap of its
            // slice and the weapon a whole two blocks longer
            int longer = 0;
            int offBy = 0;
            int gapless = 0;
            int lessThanEnds = 0;
            int wrongSide = 0;
            int startedApart = 0;
            for (int beat = 0; beat <= last; beat++)
            {
                // The walk is (progress, level), and level 1 means fully open. Progress equal to
                // beat puts the gap walk on slice beat.
                var walk = ((float)beat, 1f);
                // By the lift formula the shader is checked to hold, a slice level with the walk
                // lifts 1 gap, a slice past it lifts 2, and a slice behind it lifts 0. At progress
                // 3, slices 2, 3 and 4 lift 0, 1 and 2, so the largest lift must be 2 * gap.
                if (MathF.Abs(blocks.Max(v => MathF.Abs(blade.Lift(walk, v.X, v.Y))) - 2 * gap) > 1e-4f) longer++;

                foreach (var (x, y, z) in blocks)
                {
                    float lift = blade.Lift(walk, x, y);
                    // SideOf gives +1 on the shaft above the handle, -1 below it (a bow's lower
                    // limb), and 0 inside the handle.
                    int side = blade.SideOf(y);

                    // along the shaft a block moves away from the handle or
                    // not at all - never into it
                    if (side == 0 || (lift != 0 && MathF.Sign(lift) != side)) wrongSide++;

                    // A block stands apart when its lift is exactly one gap. That must be true for
                    // the slice the walk is on and for no other slice.
                    bool standsApart = MathF.Abs(MathF.Abs(lift) - gap) < 1e-4f;
                    if (standsApart != (blade.SliceOf(x, y) == beat)) offBy++;

                    if (standsApart)
                    {
                        startedApart++;
                        // The handle-side neighbour is one row back along the shaft. If it is not
                        // a blade block it never moves, so its lift counts as 0.
                        float handle = painted.Contains((x, y - side, z)) ? blade.Lift(walk, x, y - side) : 0f;
                        if (MathF.Abs(MathF.Abs(lift - handle) - gap) > 1e-4f) gapless++;
                        // The tip-side neighbour, where there is one, is a slice further on and
                        // lifts 2. It must differ from this block by exactly one gap.
                        if (painted.Contains((x, y + side, z)) &&
                            MathF.Abs(MathF.Abs(blade.Lift(walk, x, y + side) - lift) - gap) > 1e-4f) lessThanEnds++;
                    }
                }
            }

            if (longer > 0) fails.Add($"{kind}: at {longer} of {last + 1} places the weapon is not exactly two blocks longer");
            if (offBy > 0) fails.Add($"{kind}: {offBy} times a block stood apart that is not of the slice standing apart, or the other way");
            if (gapless > 0) fails.Add($"{kind}: {gapless} blocks standing apart without a gap toward the handle");
            if (lessThanEnds > 0) fails.Add($"{kind}: {lessThanEnds} blocks standing apart without a gap toward the tip");
            if (wrongSide > 0) fails.Add($"{kind}: {wrongSide} blocks moved the wrong way along the shaft - into the handle");
            // startedApart stays 0 only if no beat put any block at one gap, which would mean the
            // walk never opened at all.
            if (startedApart == 0) fails.Add($"{kind}: nothing ever stood apart");

            Console.WriteLine($"    {kind}: {blade.Slices} diagonal slices, slices 0 to {last} each stand apart in turn, two blocks longer throughout");
        }

        return Lines(fails);
    }

    /// <summary>
    /// Checks the timing of the break-apart walk on a full sword: shut at time 0, fully open at the
    /// hilt after 0.3 s, then one slice every 0.08 s up to the last slice and back down. It also
    /// requires the walk to stay on the blade, never to step back except at the turn, to match
    /// Period, and to repeat exactly, even 20000 laps on.
    /// </summary>
    private static bool WalksUpAndDown()
    {
        var reference = new List<string>();
        int slices = ForgeModelBuilder.BladeOf(Full(ForgeWeaponKind.Sword)).Slices;
        int last = BreakApartLaw.LastSlice(slices);
        float beat = BreakApartLaw.Period(slices);
        // begins is the time the gaps take to open at the hilt, and step is the time per slice.
        // Both are the values the law is expected to use.
        float begins = 0.3f;
        float step = 0.08f;

        // as the rest begins the gaps are shut at the hilt; opened, they
        // stand all the way open there
        var (progress, level) = BreakApartLaw.At(0, slices);
        var (openProgress, openLevel) = BreakApartLaw.At(begins, slices);

        if (progress != 0 || level != 0)
            reference.Add($"as the rest begins the gaps are {level:0.00} open at slice {progress:0.00}, not shut at the hilt");
        if (openLevel != 1 || openProgress != 0)
            reference.Add($"opened, the gaps are {openLevel:0.00} open at slice {openProgress:0.00}, not all the way at the hilt");

        // The walk should stand on slice swing on the way up and on 2 * last - swing on the way
        // down. With last 5, swing 7 should be slice 3. The 1e-6 s nudge keeps each sample just
        // past its beat's edge.
        for (int swing = 0; swing <= 2 * last; swing++)
        {
            double when = begins + swing * step + 1e-6;
            float found = BreakApartLaw.At(when, slices).Progress;
            int should = swing <= last ? swing : 2 * last - swing;
            if (MathF.Abs(found - should) > 0.001f)
            {
                reference.Add($"beat {swing}: the gaps stand at slice {found:0.000}, not {should}");
                break;
            }
        }

        // One full walk is last steps up and last steps down. With last 20 that is 40 * 0.08 = 3.2
        // s.
        double lasts = 2d * last * step;

        // 5 ms a sample: always on the blade, and never a step back while it
        // walks up or down, but where it turns
        float before = 0f;
        // Samples every 5 ms across one walk. The first half must never fall and the second must
        // never rise, each within 1e-5.
        for (int sample = 0; sample * 0.005 < lasts; sample++)
        {
            double into = sample * 0.005;
            float found = BreakApartLaw.At(begins + into, slices).Progress;
            bool up = into < lasts / 2;
            // Samples within 10 ms of the midpoint are excused, because the walk turns there.
            bool turning = Math.Abs(into - lasts / 2) < 0.01;

            if (found < 0 || found > last)
            {
                reference.Add($"at {into:0.000} s into the walk the gaps stand at slice {found:0.00}, off the blade's 0 to {last}");
                break;
            }

            if (!turning && (up ? found + 1e-5f < before : found > before + 1e-5f))
            {
                reference.Add($"at {into:0.000} s into the walk the gaps turned back {(up ? "on the way up" : "on the way down")}");
                break;
            }

            before = found;
        }

        // Period must give the same length as last * 2 * step, within 1e-4 s.
        if (Math.Abs(beat - lasts) > 1e-4)
            reference.Add($"the walk is said to take {beat:0.0000} s and takes {lasts:0.0000} s");

        // the walk is a thousand whole times over and looks the same
        var (progressAt, levelAt) = BreakApartLaw.At(begins + 1.234, slices);
        foreach (int lap in new[] { 1, 1000, 20000 })
        {
            var later = BreakApartLaw.At(begins + 1.234 + lap * lasts, slices);
            if (Math.Abs(later.Progress - progressAt) > 0.002f || later.Level != levelAt)
                reference.Add($"{lap} laps on the gaps stand at slice {later.Progress:0.000}, not {progressAt:0.000}");
        }

        Console.WriteLine($"    a full sword: {slices} slices; the gaps open at the hilt in {begins:0.0} s, walk up to slice {last} and back down in {beat:0.00} s, and again");

        return Lines(reference);
    }

    /// <summary>
    /// Checks when the effect may run. WeaponRest.For turns an idle time into an effect time that
    /// is negative under five seconds, and a Wielded scope sets the clock Now returns. A real
    /// Player's idle timer must climb at rest and fall to zero on a swing or a raised guard,
    /// reaching five seconds only five seconds after the swing ends.
    /// </summary>
    private static bool OnlyAtRest()
    {
        var reference = new List<string>();

        // the rest the timer gives: nothing under five seconds idle, and the
        // effect's own clock after that
        if (WeaponRest.For(0f, 100) >= 0 || WeaponRest.For(4.99f, 100) >= 0)
            reference.Add("a weapon rested under five seconds would run");
        // Six seconds of rest must give exactly 1 s of effect time, so the effect clock is the
        // idle time minus five.
        if (WeaponRest.For(6f, 100) != 1)
            reference.Add($"rested six seconds, a weapon is {WeaponRest.For(6f, 100)} s into its effect, not 1");

        // a weapon nobody holds runs on the free clock
        if (WeaponRest.For(null, 7.5) != 7.5)
            reference.Add("a weapon nobody holds is not on the free clock");

        // and before the rest, the blade is whole
        if (BreakApartLaw.At(-0.01, 30).Level != 0)
            reference.Add("before the rest the gaps are open");

        // drawn for a wielder, the clock is the wielder's rest, and leaving a
        // scope gives back the one around it
        double freeClock = WeaponRest.Now();
        // Wielded opens a scope until it is disposed. Inside it Now reads the wielder's rest, and
        // the nested 7 s scope must give 7 - 5 = 2.
        using (WeaponRest.Wielded(3f))
        {
            if (WeaponRest.Now() >= 0)
                reference.Add("drawn for a wielder three seconds from a fight, the effect would run");
            using (WeaponRest.Wielded(7f))
                if (Math.Abs(WeaponRest.Now() - 2) > 1e-6)
                    reference.Add($"drawn for a wielder rested seven seconds, the effect is {WeaponRest.Now():0.00} s in, not 2");
            // After the inner scope ends, the outer 3 s scope is back in force, so Now must again
            // be negative.
            if (WeaponRest.Now() >= 0)
                reference.Add("leaving a scope did not give back the one around it");
        }
        if (WeaponRest.Now() < freeClock)
            reference.Add("outside every scope the weapon is not back on the free clock");

        // and a real player: a sword in the hand, rested, swung, left, and
        // guarded
        var self = new Belnozo.Core.Player();
        var breaking = EffectSword("fx_rest");
        self.EquipDirect(breaking);
        if (!ReferenceEquals(self.Equipment.MainHand, breaking))
            return Lines([.. reference, "FLOOR: the sword never reached the hand"]);

        // 360 ticks of 1/60 s are six seconds of rest.
        for (int tick = 0; tick < 360; tick++)
            self.TickTimers(1f / 60f);
        float idle = self.WeaponIdleSeconds;

        if (!self.TryAttack())
            return Lines([.. reference, "FLOOR: the sword would not swing"]);
        // One tick into the swing, the idle time must already be zero.
        self.TickTimers(1f / 60f);
        float mid = self.WeaponIdleSeconds;
        while (self.IsSwinging) self.TickTimers(1f / 60f);

        // four seconds on, the effect would still be its whole self ...
        for (int tick = 0; tick < 240; tick++)
            self.TickTimers(1f / 60f);
        float onFour = self.WeaponIdleSeconds;

        // ... and five on, it is on its own clock, running
        for (int tick = 0; tick < 66; tick++)
            self.TickTimers(1f / 60f);
        float onFive = self.WeaponIdleSeconds;

        // and a raised guard is a fight too
        self.HoldBlock(true);
        // One tick with the guard held must zero the idle time, just as a swing does.
        self.TickTimers(1f / 60f);
        float guarded = self.WeaponIdleSeconds;
        self.HoldBlock(false);

        if (idle < 5f)
            reference.Add($"six seconds at rest, the player's weapon has rested {idle:0.00} s");
        if (mid != 0)
            reference.Add($"mid-swing the player's weapon has rested {mid:0.00} s");
        if (WeaponRest.For(onFour, 0) >= 0)
            reference.Add($"four seconds after the swing ({onFour:0.00} s) the effect would already run");
        if (WeaponRest.For(onFive, 0) < 0)
            reference.Add($"five seconds after the swing ({onFive:0.00} s) the effect has not come back");
        if (guarded != 0)
            reference.Add($"under a raised guard the player's weapon has rested {guarded:0.00} s");
        Console.WriteLine($"    the player: rested {idle:0.0} s, swung - {mid:0.0} s, four seconds on {onFour:0.0} s (whole), five on {onFive:0.0} s (running), guard up {guarded:0.0} s");
        return Lines(reference);
    }

    /// <summary>
    /// Pops each block of a mixed sword and follows one flight through its whole schedule. The
    /// block starts in place, wiggles loose, flies 4 blocks out in 0.45 s, hovers, spins a whole 2
    /// or 3 turns, and flies back in 0.45 s with a wiggle to land square. Blocks covered in front
    /// and behind must never pop.
    /// </summary>
    private static bool PopsLandSquare()
    {
        var fails = new List<string>();
        var print = Mixed(ForgeWeaponKind.Sword);
        var painted = Painted(print);
        // BlocksOf groups the painted cells into blocks and gives each a PopFace. A PopFace below
        // 0 means the block never pops.
        var blocks = ForgeModelBuilder.BlocksOf(print, WeaponEffect.PopBlocks);
        var pop = BlockPop.Of(blocks);

        int barred = 0, stayed = 0, wrongFace = 0, inTheWeapon = 0, notStraight = 0;
        int notAboveIt = 0, stillOut = 0, badPeriod = 0, spunOrMissed = 0, neverWiggled = 0;
        var turns = new HashSet<int>();
        foreach (var block in blocks.All)
        {
            var (x, y, z) = block.Cells[0];
            // Here front is z + 1 and back is z - 1, the same sides Beyond gives for faces 4 and
            // 5.
            bool front = painted.Contains((x, y, z + 1));
            bool back = painted.Contains((x, y, z - 1));

            if (front && back)
            {
                barred++;
                if (block.PopFace >= 0) stayed++;
            }
            else
            {
                // a flight's whole life: out, held, and in
                var key = block.Key;
                var (kx, ky, kz) = key;
                // Schedule gives the block's pop duration and the start time of its flight, from
                // its key and the pop's Every.
                var (_, lasts, start) = BlockPopLaw.Schedule(pop.Every, kx, ky, kz);
                // An open block must fly along z only: face 4 toward an open front, face 5 toward
                // an open back.
                if (block.PopFace is not (4 or 5) || block.PopFace == 4 && front || block.PopFace == 5 && back)
                    wrongFace++;
                // 1.8 to 2.8 s is the range the shader's FX_POP_SHORTEST and FX_POP_LONGEST are
                // checked to hold.
                if (lasts < 1.8f || lasts > 2.8f) badPeriod++;

                // The six poses are: just after the start, the end of the fly-off, the middle, the
                // start of the fly-back, just before landing, and 10 ms after landing.
                var begun = pop.Pose(start + 0.0001, key);
                var holding = pop.Pose(start + 0.45f, key);
                var held = pop.Pose(start + lasts * 0.5, key);
                var flown = pop.Pose(start + lasts - 0.45f, key);
                var back2 = pop.Pose(start + lasts - 0.0001, key);
                var landed = pop.Pose(start + lasts + 0.01, key);

                // as the pop begins, the block is still in its spot
                if (begun.Up > 0.01f || MathF.Abs(begun.Twist) > 0.01f || MathF.Abs(begun.Turn) > 0.01f)
                    inTheWeapon++;

                // hovering its full height, still once flown off, and whole
                // turns done by the time it flies back
                if (MathF.Abs(held.Up - 4f) > 1e-4f || held.Turn != 0)
                    notAboveIt++;
                // Twist counts spin in radians, so dividing by 2π gives turns. At the start of the
                // fly-back, the spin must be a whole number of turns.
                float spins = flown.Twist / (2f * MathF.PI);
                // At the end of the fly-off the block must be fully out with no spin and no wiggle
                // yet, and at the start of the fly-back it must still be 4 out.
                bool settled = MathF.Abs(holding.Up - 4f) <= 1e-3f
                               && MathF.Abs(holding.Twist) <= 1e-3f
                               && MathF.Abs(holding.Turn) <= 1e-3f
                               && MathF.Abs(flown.Up - 4f) <= 1e-3f
                               && MathF.Abs(spins - MathF.Round(spins)) <= 0.01f;
                if (!settled) spunOrMissed++;

                // it wiggles as it flies off and as it flies back
                float turnedMost = 0f, wiggledMost = 0f;
                // Samples 19 moments across the first 0.171 s of the fly-off (0.45 * 19 / 50) and
                // the same span before landing. The wiggle must reach at least 0.1 in each.
                for (int frame = 1; frame < 20; frame++)
                {
                    turnedMost = MathF.Max(turnedMost,
                        MathF.Abs(pop.Pose(start + 0.45f * frame / 50.0, key).Turn));
                    wiggledMost = MathF.Max(wiggledMost,
                        MathF.Abs(pop.Pose(start + lasts - 0.45f * frame / 50.0, key).Turn));
                }

                if (turnedMost < 0.1f || wiggledMost < 0.1f)
                    neverWiggled++;

                // and back where it left
                float off = back2.Twist / (2f * MathF.PI);
                if (back2.Up > 0.01f || MathF.Abs(off - MathF.Round(off)) > 0.01f || MathF.Abs(back2.Turn) > 0.01f)
                    notStraight++;
                turns.Add((int)MathF.Round(off));

                // and nothing left out once it has landed
                if (landed.Up != 0 || landed.Twist != 0)
                    stillOut++;
            }
        }

        if (barred == 0) fails.Add("FLOOR: the drawing has no block shut in front and behind to try");
        if (stayed > 0) fails.Add($"{stayed} of {barred} blocks shut in front and behind would pop - into the blocks around them");
        if (wrongFace > 0) fails.Add($"{wrongFace} blocks fly toward a covered side, or not out of the flat");
        if (badPeriod > 0) fails.Add($"{badPeriod} pops last outside {1.8f}-{2.8f} s");
        if (inTheWeapon > 0) fails.Add($"{inTheWeapon} blocks are already off their spot as their pop begins");
        if (notAboveIt > 0) fails.Add($"{notAboveIt} blocks are not hovering their full {4f} blocks up mid-pop");
        if (notStraight > 0) fails.Add($"{notStraight} blocks land off their spot or turned part of a turn");
        if (stillOut > 0) fails.Add($"{stillOut} blocks still out after their pop");
        if (spunOrMissed > 0) fails.Add($"{spunOrMissed} times a block turned in flight, or was not all the way off and straight at the end of its {0.45f} s flight off");
        if (neverWiggled > 0) fails.Add($"{neverWiggled} blocks did not wiggle loose, or did not wiggle back in");

        // the speed the effect promises: slow, fast, slow - read off the
        // very middle of the flight, past the ease at both ends
        static float Speed(float beat) => (BlockPopLaw.Flight(beat + 0.01f) - BlockPopLaw.Flight(beat - 0.01f)) / 0.02f;
        if (!(Speed(0.5f) > 4f * Speed(0.08f)) || !(Speed(0.5f) > 4f * Speed(0.92f)))
            fails.Add($"a flight runs {Speed(0.08f):0.00}, {Speed(0.5f):0.00}, {Speed(0.92f):0.00} at its start, middle and end - not slow, fast, slow");

        // turns two or three times, no other count
        if (!turns.SetEquals([2, 3]))
            fails.Add($"blocks turn {string.Join("/", turns.Order())} times - not two or three, \"a few times\"");

        // hovering, a turning block reaches half its diagonal from its
        // centre, and must stay clear of its own spot
        if (4f - 0.5f - MathF.Sqrt(3f) / 2f <= 0f)
            fails.Add($"hovering {4f} up, a turning block still reaches into its own spot");
        // The shortest pop, less its two 0.45 s flights, leaves 1.8 − 0.9 = 0.9 s of hover.
        float shortest = 1.8f - 0.45f - 0.45f;
        if (shortest < 0.8f)
            fails.Add($"the shortest pop hovers only {shortest:0.00} s");

        Console.WriteLine($"    a mixed sword: {painted.Count} blocks, {barred} shut in front and behind stay; the rest wiggle loose and fly {4f} blocks off in {0.45f} s, spin {string.Join(" or ", turns.Order())} turns over at least {shortest:0.00} s, and fly back in {0.45f} s to wiggle in square");

        return Lines(fails);

    }

    /// <summary>
    /// Samples every kind's pops every 0.1 s over 300 s, about 3000 samples. On average 3 to 9
    /// blocks must be out, at most a quarter at once, none at time 0, and 95% popping at least
    /// once. No more than 4 may leave between two samples.
    /// </summary>
    private static bool PopsAtRandom()
    {
        // the whole weapon each: several blocks out at once, none as a rest
        // begins, almost all of them in turn, and few leaving together
        var fails = new List<string>();
        foreach (var kind in Kinds)
        {
            var blocks = ForgeModelBuilder.BlocksOf(Full(kind), WeaponEffect.PopBlocks);
            var pop = BlockPop.Of(blocks);
            // Only blocks with a PopFace are counted, so blocks covered on both sides stay out of
            // every ratio.
            var cells = blocks.All.Where(b => b.PopFace >= 0).Select(b => b.Key).ToList();

            int beats = 0, total = 0, most = 0, atTheStart = 0, busiestBeat = 0;
            var popped = new HashSet<(int, int, int)>();
            var poppedBefore = new HashSet<(int, int, int)>();
            for (double at = 0; at < 300; at += 0.1)
            {
                int out_ = 0, leaving = 0;
                var now = new HashSet<(int, int, int)>();
                foreach (var cell in cells)
                {
                    // A block counts as out whenever its Up is above zero, whether it is flying or
                    // hovering.
                    if (pop.Pose(at, cell).Up <= 0) continue;
                    out_++;
                    now.Add(cell);
                    popped.Add(cell);
                    // A block out now but not at the previous sample has just left. busiestBeat
                    // keeps the most that left in one step.
                    if (!poppedBefore.Contains(cell)) leaving++;
                }
                // at starts at exactly 0, so the first sample records the blocks out as the rest
                // begins.
                if (at == 0) atTheStart = out_;
                beats++;
                total += out_;
                most = Math.Max(most, out_);
                busiestBeat = Math.Max(busiestBeat, leaving);
                poppedBefore = now;
            }

            double average = (double)total / beats;
            double covered = (double)popped.Count / cells.Count;
            if (average is < 3 or > 9) fails.Add($"{kind}: on average {average:0.0} blocks are out at once, not several");
            if (most > cells.Count / 4) fails.Add($"{kind}: {most} of {cells.Count} blocks were out at once");
            if (atTheStart > 0) fails.Add($"{kind}: {atTheStart} blocks already out as the rest begins");
            if (covered < 0.95) fails.Add($"{kind}: only {covered:P0} of the blocks popped in {300:0} s");
            if (busiestBeat > 4) fails.Add($"{kind}: {busiestBeat} blocks left together in one tenth of a second");

            Console.WriteLine($"    {kind}: {cells.Count} blocks, {average:0.0} out at once on average (at most {most}), {covered:P0} popped in {300:0} s, at most {busiestBeat} leaving together");
        }
        return Lines(fails);
    }

    /// <summary>
    /// Checks BurstLaw's 4 s cycle: closed at 0, fully spread from 0.5 to 2.0 s, closed again from
    /// 2.51 s to 4 s, the same 1000 cycles on, and closed before the rest. Then, on a sword and a
    /// worn helmet, each block's X-neighbour must sit one block plus a 0.3 gap away when spread.
    /// </summary>
    private static bool BurstsAndHolds()
    {
        var fails = new List<string>();
        if (BurstLaw.Apart(0) != 0) fails.Add("spread as the rest begins");
        for (double at = 0.5; at <= 2.0; at += 0.05)
            if (BurstLaw.Apart(at) != 1) { fails.Add($"at {at:0.00} s, in the hold, only {BurstLaw.Apart(at):0.00} spread"); break; }
        for (double at = 2.51; at < 4.0; at += 0.05)
            if (BurstLaw.Apart(at) != 0) { fails.Add($"at {at:0.00} s, in the rest, still {BurstLaw.Apart(at):0.00} spread"); break; }
        // 1 + 1000 * 4.0 s is one second into the thousand-and-first cycle, and must match one
        // second into the first.
        if (Math.Abs(BurstLaw.Apart(1 + 1000 * 4.0) - BurstLaw.Apart(1)) > 1e-3)
            fails.Add("a burst a thousand cycles on is not where it was in its first");
        if (BurstLaw.Apart(-1) != 0) fails.Add("spread before the rest");

        // what is made of it: fully spread, neighbouring blocks stand a set
        // gap apart along the burst
        foreach (var (name, made) in new (string, ModelBlocks)[]
        {
            ("a sword", ForgeModelBuilder.BlocksOf(Full(ForgeWeaponKind.Sword), WeaponEffect.Burst)),
            ("a helmet", ArmourForgeModelBuilder.BlocksOf(
                ArmourForgeDesign.DefaultShell(ArmourPieceKind.Helmet, ForgeMaterial.Iron), WeaponEffect.Burst)),
        })
        {
            const double spread = 1.25;
            var burst = BlockBurst.Of(made);
            // Keyed by each block's first cell, this maps to where the block's centre lands once
            // BlockBurst moves it.
            var cornerAt = made.All.ToDictionary(
                b => b.Cells[0],
                b => b.Centre + burst.Offset(b.Centre, spread));

            int checkedPairs = 0, badGaps = 0;
            foreach (var (cell, centre) in cornerAt)
            {
                var (x, y, z) = cell;
                var neighbour = (x + 1, y, z);
                // Only pairs whose +X neighbour is also a block are measured; cells at the edge
                // are skipped.
                if (!cornerAt.TryGetValue(neighbour, out var there)) continue;
                checkedPairs++;
                // one block plus the gap apart
                if (MathF.Abs(there.X - centre.X - 1 - 0.3f) > 1e-4f) badGaps++;
            }

            if (checkedPairs == 0) fails.Add(name + ": no neighbouring blocks to part");
            if (badGaps > 0) fails.Add($"{name}: {badGaps} of {checkedPairs} neighbours spread other than {0.3f} of a block apart");
            // These two models are expected to have one cell in every block, so the neighbour
            // measure compares single cells.
            if (made.All.Any(b => b.Cells.Length != 1)) fails.Add(name + ": a block of more than one cell on a one-cell piece");
            Console.WriteLine($"    {name}: {made.All.Count} blocks, {checkedPairs} neighbouring pairs a {0.3f} block gap apart when spread");
        }
        return Lines(fails);
    }

    /// <summary>
    /// A blueprint over the kind's whole grid, with holes, mixed materials and
    /// some cells in the front and back layers too.
    /// </summary>
    private static ForgeBlueprint Mixed(ForgeWeaponKind kind)
    {
        var (width, height) = ForgeDesign.GridOf(kind);
        var materials = new[]
        {
            ForgeMaterial.Wood, ForgeMaterial.Copper, ForgeMaterial.Iron,
            ForgeMaterial.Steel, ForgeMaterial.Brass, ForgeMaterial.Leather,
        };

        var print = new ForgeBlueprint { Kind = kind, Width = width, Height = height };
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            // Leaves a hole wherever (7x + 3y) is a multiple of 11: (0, 0) and (4, 9), for
            // example. A hole gets no front or back cell either.
            if ((x * 7 + y * 3) % 11 == 0) continue;
            // Picks the material by x + y/3 over the six, so (4, 7) gives 4 + 2 = 6, which wraps
            // to Wood.
            var material = materials[(x + y / 3) % materials.Length];
            print.Cells.Add(new ForgeCellData { X = x, Y = y, Layer = ForgeLayer.Middle, Material = material });
            // A front cell where x + y is a multiple of 3, and a steel back cell where x + 2y is a
            // multiple of 4.
            if ((x + y) % 3 == 0)
                print.Cells.Add(new ForgeCellData { X = x, Y = y, Layer = ForgeLayer.Front, Material = material });
            if ((x + 2 * y) % 4 == 0)
                print.Cells.Add(new ForgeCellData { X = x, Y = y, Layer = ForgeLayer.Back, Material = ForgeMaterial.Steel });
        }
        return print;
    }

    /// <summary>Every cell the plain model of a blueprint paints.</summary>
    private static HashSet<(int X, int Y, int Z)> Painted(ForgeBlueprint print)
    {
        // Builds the model onto a single 1×1×1 chunk canvas and scans its full 32³ cells, so any
        // part of a model beyond that one chunk would not be seen.
        var canvas = new MicroCanvas(1, 1, 1);
        ForgeModelBuilder.Build(print)(canvas.SoleChunk);

        var painted = new HashSet<(int, int, int)>();
        var raw = canvas.SoleChunk.Raw;
        for (int y = 0; y < 32; y++)
        for (int z = 0; z < 32; z++)
        for (int x = 0; x < 32; x++)
            if (raw[Chunk.Index(x, y, z)] != BlockType.Air) painted.Add((x, y, z));
        return painted;
    }

    /// <summary>The block a corner word belongs to, by the mesher's own table.</summary>
    private static (int X, int Y, int Z) BlockOf(uint word, int vertex) =>
        ChunkMesher.BlockOfCorner(
            (int)(word & 63), (int)(word >> 6 & 63), (int)(word >> 12 & 63), Face(word), vertex & 3);

    /// <summary>
    /// Face numbers run 0 to 5 in Beyond's order: +x, −x, +y, −y, +z, −z.
    /// </summary>
    private static int Face(uint word) => (int)(word >> 18 & 7);

    /// <summary>A mesh's opaque quads, word for word.</summary>
    private static List<(uint A, uint B, uint C, uint D)> Quads(MeshData mesh)
    {
        var quads = new List<(uint, uint, uint, uint)>();
        var vertices = mesh.OpaqueVertices;
        for (int v = 0; v + 3 < vertices.Length; v += 4)
            quads.Add((vertices[v], vertices[v + 1], vertices[v + 2], vertices[v + 3]));
        return quads;
    }

    /// <summary>
    /// Compares, for each kind's mixed blueprint, the loose mesh against the plain mesh as
    /// multisets of exact quads. Every plain quad must appear unchanged, and every extra quad must
    /// face another painted block. Every painted block must have all six faces, and each quad's six
    /// indices must point only at its own four corners.
    /// </summary>
    private static bool LooseIsPlainWhole()
    {
        var fails = new List<string>();
        foreach (var kind in Kinds)
        {
            var print = Mixed(kind);

            // the plain mesh baked on a one-chunk canvas, and the loose one
            var build = ForgeModelBuilder.Build(print);
            // The plain build is baked on a one-chunk canvas, so Single fails unless exactly one
            // mesh comes back.
            var whole = VoxelModel.Bake(canvas => build(canvas.SoleChunk), 1, 1, 1).Meshes.Single();
            var loose = ForgeModelBuilder.BakeLoose(print).Meshes.Single();
            var painted = Painted(print);

            // the loose faces, each a word for word as the plain mesh drew it
            var own = Quads(loose)
                .GroupBy(q => q)
                .ToDictionary(g => g.Key, g => g.Count());
            int missing = 0;
            foreach (var quad in Quads(whole))
            {
                // Each plain quad uses up one matching loose quad. A plain quad with nothing left
                // to match counts as missing.
                if (own.TryGetValue(quad, out int left) && left > 0) own[quad] = left - 1;
                else missing++;
            }

            // the added faces, every one against a painted block
            int added = own.Values.Sum();
            // The loose quads left over are the faces between blocks. Each one's first corner
            // names its block, and the cell past its face must be painted.
            int onAir = own.Where(kv => kv.Value > 0)
                .Sum(kv => painted.Contains(Beyond(BlockOf(kv.Key.A, 0), Face(kv.Key.A))) ? 0 : kv.Value);

            // every painted block carries all six once, and every face belongs
            // to one of them
            var faces = new Dictionary<(int, int, int), int>();
            var vertices = loose.OpaqueVertices;
            for (int v = 0; v + 3 < vertices.Length; v += 4)
            {
                var block = BlockOf(vertices[v], v);
                // Sets the face's bit in its block's mask. 0x3F is all six bits, one for each face
                // 0 to 5.
                faces[block] = faces.GetValueOrDefault(block) | (1 << Face(vertices[v]));
            }
            int whole_ = painted.Count(b => faces.GetValueOrDefault(b) != 0x3F);
            int strays = faces.Keys.Count(b => !painted.Contains(b));

            // a quad is its four corners and two triangles, its six indices
            // naming only its own corners
            int blocks = vertices.Length / 4;
            var indices = loose.OpaqueIndices;
            int crossing = 0;
            for (int q = 0; q < indices.Length / 6; q++)
                for (int k = 0; k < 6; k++)
                    if (indices[q * 6 + k] / 4 != q) { crossing++; break; }

            if (missing > 0) fails.Add($"{kind}: {missing} faces the plain mesh draws are missing or changed");
            if (onAir > 0) fails.Add($"{kind}: {onAir} added faces stand against open air");
            if (blocks != painted.Count * 6) fails.Add($"{kind}: {blocks} faces for {painted.Count} blocks, not {painted.Count * 6}");
            if (whole_ > 0) fails.Add($"{kind}: {whole_} blocks without all six faces");
            if (strays > 0) fails.Add($"{kind}: {strays} faces belong to no block of the model");
            if (crossing > 0 || indices.Length != blocks * 6)
                fails.Add($"{kind}: {crossing} faces index corners not their own ({indices.Length} indices for {blocks} faces)");

            Console.WriteLine($"    {kind}: {painted.Count} blocks - plain {Quads(whole).Count} faces, loose {blocks} (+{added} between blocks)");
        }
        return Lines(fails);
    }

    /// <summary>
    /// Steps from a block to the cell its face looks at, with faces numbered as in the corner
    /// word's face bits.
    /// </summary>
    private static (int X, int Y, int Z) Beyond((int X, int Y, int Z) block, int face) => face switch
    {
        0 => (block.X + 1, block.Y, block.Z),
        1 => (block.X - 1, block.Y, block.Z),
        2 => (block.X, block.Y + 1, block.Z),
        3 => (block.X, block.Y - 1, block.Z),
        4 => (block.X, block.Y, block.Z + 1),
        _ => (block.X, block.Y, block.Z - 1),
    };

    /// <summary>The key of the block a cell belongs to, from its payload's offset to the block's centre.</summary>
    private static (int X, int Y, int Z) Named((int X, int Y, int Z) cell, uint payload)
    {
        // Unpack gives the offset from the cell's centre to its block's centre, and KeyOf names
        // the block from that centre.
        var (_, middle) = ModelBlocks.Unpack(payload);
        return ModelBlocks.KeyOf(new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f) + middle);
    }

    /// <summary>
    /// Bakes a moving sword and a worn helmet through the same builders the game uses, then reads
    /// back every corner of every chunk mesh. Each corner's light word must hold its own cell's
    /// payload in the high 16 bits and 0xFF in the low 16. No face may stand between two cells of
    /// the same block.
    /// </summary>
    private static bool MeshCarriesItsBlocks()
    {
        var fails = new List<string>();

        // what is put on: a moving sword, and a helmet worn - both through
        // the same pipes the game uses
        var print = Mixed(ForgeWeaponKind.Sword);
        // MotionOf gives the block payloads for both effects together, and BakeLoose writes them
        // into the held mesh.
        var moving = ForgeModelBuilder.MotionOf(print, WeaponEffect.PopBlocks | WeaponEffect.Burst);
        var held = ForgeModelBuilder.BakeLoose(print, moving);

        var worn = ArmourForgeDesign.DefaultShell(ArmourPieceKind.Helmet, ForgeMaterial.Iron);
        var pairs = new List<(EquipSlot, ArmourBlueprint)> { (EquipSlot.Head, worn) };
        var body = WornArmour.Deal(pairs).Body;
        // EffectsByCell keys the head's effects to the cells the helmet paints. BlocksFor turns
        // them into the payload source the bake reads through PayloadAt.
        var (effectsPerPiece, _) = WornArmour.EffectsByCell(pairs, new Dictionary<EquipSlot, WeaponEffect>
        {
            [EquipSlot.Head] = WeaponEffect.PopBlocks | WeaponEffect.Burst,
        });
        var blocks = WornArmour.BlocksFor(body, 0, effectsPerPiece);
        // The helmet is baked over 2×2×2 chunks, so its corners are local to each chunk's home.
        var wornMesh = VoxelModel.Bake(canvas =>
        {
            // the same painter's rule the worn model is drawn with
            foreach (var (x, y, z, type) in body)
                ModelLibrary.PaintDesignVoxel(canvas, x, y, z, type, 0);
        }, 2, 2, 2, false, true, blocks.PayloadAt);

        foreach (var (name, baked, blocksOf) in new[]
        {
            ("a sword", held, moving.Blocks),
            ("a worn helmet", wornMesh, blocks),
        })
        {
            int corners = 0, wrong = 0, lostSky = 0, strayFaces = 0, chunks = 0;
            foreach (var (mesh, home) in baked.PlacedMeshes)
            {
                chunks++;
                var vertices = mesh.OpaqueVertices;
                var light = mesh.OpaqueLight;
                // One light word is needed for each corner. A mesh with a different count is
                // reported and left unread.
                if (light.Length != vertices.Length) { fails.Add($"{name}: {light.Length} light words for {vertices.Length} corners"); continue; }

                for (int v = 0; v < vertices.Length; v++)
                {
                    var (x, y, z) = BlockOf(vertices[v], v);
                    // Adds the chunk's home to the local corner so the cell lines up with the
                    // coordinates PayloadAt uses.
                    var cell = (x + (int)home.X, y + (int)home.Y, z + (int)home.Z);

                    // the corner carries the payload of the block it is in
                    corners++;
                    uint payload = blocksOf.PayloadAt(cell.Item1, cell.Item2, cell.Item3);
                    // The payload travels in the top 16 bits of the light word, which is what the
                    // vertex shaders read as aLight >> 16u.
                    if (light[v] >> 16 != payload) wrong++;
                    // The low 16 bits must stay at the full-sky 0xFF, so the payload must not
                    // overwrite the light.
                    if ((light[v] & 0xFFFF) != 0xFF) lostSky++;

                    // and, once per face: no face stands between two cells of
                    // one block
                    if (v % 4 != 0) continue;
                    var beyond = Beyond(cell, Face(vertices[v]));
                    uint outside = blocksOf.PayloadAt(beyond.Item1, beyond.Item2, beyond.Item3);
                    // Payload 0 is treated as no block. A face is counted as inside a block when
                    // the cells on both sides name the same block.
                    bool paired = payload != 0 && outside != 0
                        && Named(cell, payload) == Named(beyond, outside);
                    if (paired) strayFaces++;
                }
            }

            if (wrong > 0) fails.Add($"{name}: {wrong} of {corners} corners carry another cell's block, or none");
            if (lostSky > 0) fails.Add($"{name}: {lostSky} corners lost their full sky to the payload");
            if (strayFaces > 0) fails.Add($"{name}: {strayFaces} faces drawn between two cells of one block");
            Console.WriteLine($"    {name}: {corners} corners over {chunks} part(s), each carrying its own block, none inside a block");
        }
        return Lines(fails);
    }

    /// <summary>
    /// Reads each kind's loose mesh and requires all four corners of each face to name the same
    /// painted block. It then builds the shader's face tables from ChunkMesher's own FaceFrame and
    /// CornerOf, and requires weaponfx.glsl to contain each table word for word, ignoring
    /// whitespace.
    /// </summary>
    private static bool CornersFindTheirBlock()
    {
        var fails = new List<string>();

        // every loose face's four corners name one and the same painted
        // block, on every weapon kind
        foreach (var kind in Kinds)
        {
            var print = Mixed(kind);
            var painted = Painted(print);
            var vertices = ForgeModelBuilder.BakeLoose(print).Meshes.Single().OpaqueVertices;

            int disagreed = 0, strays = 0;
            for (int v = 0; v + 3 < vertices.Length; v += 4)
            {
                var first = BlockOf(vertices[v], v);
                for (int k = 1; k < 4; k++)
                    if (BlockOf(vertices[v + k], v + k) != first) { disagreed++; break; }
                if (!painted.Contains(first)) strays++;
            }
            if (disagreed > 0) fails.Add($"{kind}: {disagreed} faces whose corners name different blocks");
            if (strays > 0) fails.Add($"{kind}: {strays} faces whose corners name a block that is not there");
        }

        // and the shader's tables are the mesher's, read out of the shader
        // source itself
        var shader = Squash(File.ReadAllText(Path.Combine(Paths.Shaders, "weaponfx.glsl")));
        static string Vec3(ValueTuple<int, int, int> v) => $"vec3({v.Item1}, {v.Item2}, {v.Item3})";
        // Writes the GLSL declaration of a six-entry vec3 table, one entry per face in face order
        // 0 to 5.
        static string Table(string name, Func<int, (int X, int Y, int Z)> pick) =>
            $"const vec3 {name}[6] = vec3[6](" + string.Join(", ",
                Enumerable.Range(0, 6).Select(f => Vec3(pick(f)))) + ");";

        foreach (var line in new[]
        {
            Table("FX_ORIGIN", f => ChunkMesher.FaceFrame(f).Origin),
            Table("FX_U", f => ChunkMesher.FaceFrame(f).AxisU),
            Table("FX_V", f => ChunkMesher.FaceFrame(f).AxisV),
            "const vec2 FX_CORNER[4] = vec2[4]("
                + string.Join(", ", Enumerable.Range(0, 4).Select(k =>
                    $"vec2({ChunkMesher.CornerOf(k).I}, {ChunkMesher.CornerOf(k).J})")) + ");",
        })
            if (!shader.Contains(Squash(line), StringComparison.Ordinal))
                fails.Add("weaponfx.glsl does not say: " + line);

        return Lines(fails);
    }

    /// <summary>
    /// Requires weaponfx.glsl to hold each expected line, with its constants printed from the
    /// values the C# checks above use. It compares the shader's hash with GlslHash over a grid of
    /// cells and salts. It then requires both vertex shaders to include weaponfx.glsl, call fxMove,
    /// and place the corner only after moving it.
    /// </summary>
    private static bool ShadersAgreeWithTheLaw()
    {
        // the floats in their GLSL text's shape
        static string F(float value) => value.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture);

        var fails = new List<string>();
        var weaponfx = Squash(File.ReadAllText(Path.Combine(Paths.Shaders, "weaponfx.glsl")));
        var voxel = Squash(File.ReadAllText(Path.Combine(Paths.Shaders, "voxel.vert")));
        var shadow = Squash(File.ReadAllText(Path.Combine(Paths.Shaders, "shadow.vert")));

        foreach (var line in new[]
        {
            "const float FX_GAP = " + F(1f) + ";",
            "uniform vec4 uFxBreak;",
            "uniform vec4 uFxShape;",
            "uniform ivec4 uFxCells[24];",
            "uniform vec4 uFxPop;",
            "uniform vec4 uFxBurst;",
            "uniform vec3 uFxCentre;",
            "uniform vec3 uFxPart;",

            // the format the bits are read on
            "int layer = cell.z - 14;",
            $"int row = layer * {32} + cell.y;",
            "return ((uFxCells[row >> 2][row & 3] >> cell.x) & 1) != 0;",

            // the laws themselves, one place each
            "if (cell.y >= up) { side = 1.0; along = cell.y - up; }",
            "else if (cell.y <= down) { side = -1.0; along = down - cell.y; }",
            "float slice = float(along + cell.x - int(uFxShape.x));",
            "float lift = clamp(slice - uFxBreak.y + 1.0, 0.0, 1.0) + clamp(slice - uFxBreak.y, 0.0, 1.0);",
            "return side * FX_GAP * uFxBreak.z * lift;",
            "moved.y += fxLift(cell);",
            "vec3 toCentre = vec3(float((payload >> 3u) & 7u), float((payload >> 6u) & 7u), float((payload >> 9u) & 7u)) - 3.0;",
            "vec3 centre = vec3(cell) + 0.5 + toCentre * 0.5;",
            "ivec3 key = ivec3(floor((centre + uFxPart) * 2.0 + 0.5));",
            "vec3 moved = fxPop(local, centre, key, payload & 7u, normal);",
            "const vec3 FX_NORMALS[6] = vec3[6](" + string.Join(", ", ModelBlocks.Normals.Select(n => $"vec3({(int)n.X}, {(int)n.Y}, {(int)n.Z})")) + ");",
            "const float FX_POP_SHORTEST = " + F(1.8f) + ";",
            "const float FX_POP_LONGEST = " + F(2.8f) + ";",
            "const float FX_POP_MIN_EVERY = " + F(4f) + ";",
            "const float FX_POP_HEIGHT = " + F(4f) + ";",
            "const float FX_POP_FLY_OFF = " + F(0.45f) + ";",
            "const float FX_POP_FLY_BACK = " + F(0.45f) + ";",
            "const float FX_POP_WIGGLE = " + F(0.25f) + ";",
            "const float FX_POP_WIGGLES = " + F(2.5f) + ";",

            // and their arithmetic
            GlslHashLine,
            "h ^= h >> 13u;",
            "h *= 0x5BD1E995u;",
            "h ^= h >> 15u;",
            "return float(h & 0xFFFFFFu) / 16777216.0;",
            "if (uFxPop.x < 0.5 || face == 0u) return local;",
            "float every = max(FX_POP_MIN_EVERY, uFxPop.z * (0.6 + 0.8 * fxHash(key, 1u)));",
            "float lasts = FX_POP_SHORTEST + (FX_POP_LONGEST - FX_POP_SHORTEST) * fxHash(key, 2u);",
            "float since = uFxPop.y - fxHash(key, 3u) * every;",
            "float at = mod(since, every);",
            "if (at >= lasts) return local;",
            "return u * u * u * (u * (u * 6.0 - 15.0) + 10.0);",
            "return FX_POP_WIGGLE * sin(6.2831853 * FX_POP_WIGGLES * u) * (1.0 - u) * (1.0 - u);",
            "if (at < FX_POP_FLY_OFF)",
            "float u = at / FX_POP_FLY_OFF;",
            "off = fxFlight(u); spun = 0.0; twist = fxWiggle(u);",
            "else if (at > lasts - FX_POP_FLY_BACK)",
            "float u = (at - (lasts - FX_POP_FLY_BACK)) / FX_POP_FLY_BACK;",
            "off = 1.0 - fxFlight(u); spun = 1.0; twist = fxWiggle(1.0 - u);",
            "spun = fxEase((at - FX_POP_FLY_OFF) / (lasts - FX_POP_FLY_OFF - FX_POP_FLY_BACK));",
            "vec3 out_ = FX_NORMALS[face - 1u];",
            "float turns = 2.0 + floor(fxHash(key, 8u) * 2.0);",
            "vec3 axis = normalize(vec3(fxHash(key, 5u) - 0.5 + 0.01, fxHash(key, 6u) - 0.5 + 0.02, fxHash(key, 7u) - 0.5 + 0.03));",
            "mat3 turn = fxTurn(axis, 6.2831853 * turns * spun) * fxTurn(out_, twist);",
            "normal = turn * normal;",
            "return centre + out_ * (FX_POP_HEIGHT * uFxPop.w * off) + turn * (local - centre);",
            "const float FX_BURST_GAP = " + F(0.3f) + ";",
            "if (uFxBurst.x > 0.5 && ((payload >> 12u) & 1u) != 0u)",
            "moved += (vec3(key) * 0.5 - uFxCentre) * FX_BURST_GAP * uFxBurst.y;",
            "if (uFxBreak.x < 0.5 && uFxPop.x < 0.5 && uFxBurst.x < 0.5) return local;",
            "if (uFxBreak.x < 0.5 || !fxIsBlade(cell)) return 0.0;",
        })
            if (!weaponfx.Contains(Squash(line), StringComparison.Ordinal))
                fails.Add("weaponfx.glsl does not say: " + line);

        // and the same hash, cell for cell, on the CPU
        int differed = 0;
        // The samples cover x 0 to 30 in steps of 3, z 0 to 30 in steps of 2, y 14 to 16, and all
        // eight salts used in the pop lines.
        for (int x = 0; x < 32; x += 3)
            for (int z = 0; z < 32; z += 2)
                for (int y = 14; y <= 16; y++)
                    for (uint salt = 1; salt <= 8; salt++)
                        if (GlslHash(x, z, y, salt) != BlockPopLaw.Hash(x, z, y, salt)) differed++;
        if (differed > 0)
            fails.Add($"BlockPopLaw.Hash differs from weaponfx.glsl's fxHash at {differed} cells");

        // Each vertex shader must call fxMove with the given arguments.
        foreach (var (file, text, signature) in new[]
        {
            ("voxel.vert", voxel, "local = fxMove(local, face, gl_VertexID & 3, aLight >> 16u, faceNormal);"),
            ("shadow.vert", shadow, "local = fxMove(local, (aPacked >> 18) & 7u, gl_VertexID & 3, aLight >> 16u, unusedNormal);"),
        })
        {
            // LastIndexOf finds the last worldPos line, and it must come after the fxMove call. A
            // file with no such line gives −1 and is reported as placing before moving.
            int moves = text.IndexOf(Squash(signature), StringComparison.Ordinal);
            int place = text.LastIndexOf(Squash("vec3 worldPos = (uModel * vec4(local, 1.0)).xyz + uChunkOrigin;"), StringComparison.Ordinal);
            if (!text.Contains("#include \"weaponfx.glsl\"", StringComparison.Ordinal))
                fails.Add(file + " does not include weaponfx.glsl");
            if (moves < 0) fails.Add(file + " does not say: " + signature);
            else if (place < moves) fails.Add(file + " places the corner before it moves it");
        }

        // The lit normal must come from faceNormal after fxMove has turned it, carried through the
        // model matrix.
        if (!voxel.Contains(Squash("vec3 normal = normalize(mat3(uModel) * faceNormal);"), StringComparison.Ordinal))
            fails.Add("voxel.vert lights a face by its unturned normal");

        return Lines(fails);
    }

    /// <summary>weaponfx.glsl's 0..1 fxHash, in C#.</summary>
    private static float GlslHash(int x, int y, int z, uint salt)
    {
        // int multiplication wraps in an unchecked context, giving the same low 32 bits as GLSL
        // uint arithmetic.
        int h = x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ (int)salt * unchecked((int)0x9E3779B1);
        // The shifts go through uint so they are logical, filling with zeros as GLSL's uint >>
        // does, not with the sign bit.
        h = (h ^ (int)((uint)h >> 13)) * 1540483477;
        h ^= (int)((uint)h >> 15);
        // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1).
        return (float)((uint)h & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// A sword design with one wood column in the middle, rows 0 to 14. TryPlace results are not
    /// read, and the item gets the given id and a fixed name.
    /// </summary>
    private static ItemDefinition EffectSword(string id)
    {
        var design = new ForgeDesign(ForgeWeaponKind.Sword);
        int column = design.Width / 2;
        for (int row = 0; row <= 14; row++)
            design.TryPlace(column, row, ForgeLayer.Middle, ForgeMaterial.Wood);
        var made = design.ToItemDefinition();
        made.Id = id;
        made.Name = "Checked Sword";
        return made;
    }

    private static bool EffectRidesTheItem()
    {
        var fails = new List<string>();
        // A unique temporary folder keeps each run apart. The finally block deletes it whether the
        // check passes, fails or throws.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_weaponfx_" + Guid.NewGuid());
        try
        {
            string items = Path.Combine(scratch, "items");
            var library = new ItemDatabase(items, false);
            var breaking = EffectSword("fx_breaking");
            breaking.VisualEffect = WeaponEffect.BreakApart;
            library.Save(breaking);
            library.Save(EffectSword("fx_still"));

            string onDisk = File.ReadAllText(Path.Combine(items, "fx_breaking.json"));
            string plain = File.ReadAllText(Path.Combine(items, "fx_still.json"));
            // The effect must be saved as the enum's name under "visualEffect". A sword with no
            // effect must get no such property at all.
            if (!onDisk.Contains("\"visualEffect\": \"BreakApart\"", StringComparison.Ordinal))
                fails.Add("a breaking sword's file does not name its effect");
            if (plain.Contains("visualEffect", StringComparison.OrdinalIgnoreCase))
                fails.Add("a still sword's file gained a visualEffect line");

            // Load reads the files back, so Find returns what was on disk rather than the saved
            // objects.
            library.Load();
            if (library.Find("fx_breaking")?.VisualEffect != WeaponEffect.BreakApart)
                fails.Add("read back, the breaking sword lost its effect");
            if (library.Find("fx_still")?.VisualEffect != WeaponEffect.None)
                fails.Add("read back, the still sword has an effect");

            if (library.Find("fx_breaking").Clone().VisualEffect != WeaponEffect.BreakApart)
                fails.Add("a copy of the breaking sword lost its effect");

            var save = new SaveData();
            save.Equipment.Add(new SavedEquip { Slot = EquipSlot.MainHand, Item = library.Find("fx_breaking").Clone() });
            string savePath = Path.Combine(scratch, "save.json");
            SaveSystem.Write(save, savePath);
            // The save file must round-trip the main-hand item with its effect. A null read counts
            // as lost.
            if (SaveSystem.Read(savePath)?.Equipment[0].Item.VisualEffect != WeaponEffect.BreakApart)
                fails.Add("a save lost the effect of the sword in the hand");

            // The Portal asks what to offer, and whether an item can wear one.
            var bare = ItemDefinition.NewWeapon(Archetype.Sword);
            var armour = bare.Clone(); armour.Category = ItemCategory.Armour;
            // A drawn sword must be offered every effect, in the same order as WeaponEffects.All.
            if (!WeaponEffects.OfferedFor(library.Find("fx_still")).SequenceEqual(WeaponEffects.All))
                fails.Add("a drawn sword is not offered every effect");
            // A weapon with no drawing has no blade to split, so it must not be able to wear an
            // effect.
            if (WeaponEffects.CanWear(bare))
                fails.Add("a sword with no drawing can wear an effect - nothing says where its blade is");
            if (WeaponEffects.OfferedFor(armour).Contains(WeaponEffect.BreakApart))
                fails.Add("armour is offered BREAK APART - it has no blade or shaft");
            if (!WeaponEffects.CanWear(armour))
                fails.Add("armour can wear no effect");

            // And through the Portal itself, the way the forge page drives it:
            // the toggles switch, the sword in the hand follows, the library's
            // file follows - and switched back off, all of it is gone.
            var adventurer = new Belnozo.Core.Player();
            var wielded = library.Find("fx_still").Clone();
            adventurer.EquipDirect(wielded);
            if (!ReferenceEquals(adventurer.Equipment.MainHand, wielded))
            { fails.Add("FLOOR: the sword never reached the hand, so the Portal had nothing to open on"); return Lines(fails); }

            // Saved fires with the authored item, and FollowAuthored must update the object
            // already in the hand. The checks below compare wielded itself, not a fresh lookup.
            var page = new Belnozo.Core.Portal(library, new UiRenderer());
            page.Saved += authored => adventurer.FollowAuthored(authored);
            page.Open(adventurer.Equipment.MainHand);
            foreach (var effect in WeaponEffects.All)
                WeaponEffects.Toggle(page.CurrentForChecks, effect);
            page.SaveForChecks();

            const WeaponEffect all = WeaponEffect.BreakApart | WeaponEffect.PopBlocks | WeaponEffect.Burst;
            string wrote = File.ReadAllText(Path.Combine(items, "fx_still.json"));
            if (wielded.VisualEffect != all)
                fails.Add("all switched on in the Portal, the sword in the hand shows " + wielded.VisualEffect);
            // A combined flags value is written as its names joined by ", ", in the order the enum
            // declares them.
            if (!wrote.Contains("\"visualEffect\": \"BreakApart, PopBlocks, Burst\"", StringComparison.Ordinal))
                fails.Add("all switched on, the library's file does not name all three");
            library.Load();
            if (library.Find("fx_still")?.VisualEffect != all)
                fails.Add("read back, the sword wears " + library.Find("fx_still")?.VisualEffect + ", not all three");

            page.Open(adventurer.Equipment.MainHand);
            WeaponEffects.Toggle(page.CurrentForChecks, WeaponEffect.BreakApart);
            page.SaveForChecks();
            if (wielded.VisualEffect != (WeaponEffect.PopBlocks | WeaponEffect.Burst))
                fails.Add("BREAK APART switched off, the sword in the hand shows " + wielded.VisualEffect
                    + ", not POP BLOCKS and BURST");

            // Switching off the last two effects must leave None, and the saved file must lose the
            // visualEffect property again.
            page.Open(adventurer.Equipment.MainHand);
            WeaponEffects.Toggle(page.CurrentForChecks, WeaponEffect.PopBlocks);
            WeaponEffects.Toggle(page.CurrentForChecks, WeaponEffect.Burst);
            page.SaveForChecks();
            if (wielded.VisualEffect != WeaponEffect.None)
                fails.Add("all switched off, the sword in the hand still shows " + wielded.VisualEffect);
            if (File.ReadAllText(Path.Combine(items, "fx_still.json")).Contains("visualEffect", StringComparison.Ordinal))
                fails.Add("all switched off, the file still carries a visualEffect line");

            return Lines(fails);
        }
        finally
        {
            // Errors while deleting the folder are swallowed so they cannot change the check's
            // result.
            try { Directory.Delete(scratch, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// The hash's first line, kept as a constant because the exact GLSL text is compared against
    /// the shader file.
    /// </summary>
    private const string GlslHashLine = "uint h = uint(c.x) * 73856093u ^ uint(c.y) * 19349663u ^ uint(c.z) * 83492791u ^ salt * 2654435761u;";

    /// <summary>
    /// Collapses every run of whitespace, newlines included, to one space.
    /// </summary>
    private static string Squash(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");

    private static bool Lines(List<string> lines)
    {
        foreach (var line in lines) Console.WriteLine("    " + line);
        // Prints each failure indented under its check, and passes only when there were none.
        return lines.Count == 0;
    }

    /// <summary>
    /// Runs one check and prints its result. A thrown exception prints as ERROR, with the first
    /// stack line that mentions Belnozo, and counts as a failure.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception error)
        {
            Console.WriteLine($"  ERROR  {name}: {error.Message}");
            string? frame = (error.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(line => line.Contains("Belnozo"))?.Trim();
            if (frame != null) Console.WriteLine("         " + frame);
            return 1;
        }
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }
}
