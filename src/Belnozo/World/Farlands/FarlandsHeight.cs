namespace Belnozo.World.Farlands;

/// <summary>
/// What the air actually says: the sealed fate, the measured clearance and the plate's own record stirred into ONE
/// surface value and ONE floor value. The lift is rounded to the nearest block and the surface is held under the cap,
/// so the deck never lands above its limit, and a deck too thin to stand fails as open air with no special case.
/// </summary>
public sealed class FarlandsHeight
{
    private readonly int _fs;
    private readonly Noise _bank, _lump, _cone, _strata;
    private readonly FarFault _fault;

    public FarlandsHeight(FarlandsField field) : this(field, FarFault.None) { }

    internal FarlandsHeight(FarlandsField field, FarFault fault)
    {
        _fault = fault;
        Field = field;
        // Each noise is seeded off the far seed with its own offset (11, 13, 14 and 15, plus 21
        // for the band hash). Reusing an offset would correlate two layers.
        _fs = FarlandsRules.FarSeed(field.Seed);
        _strata = new Noise(_fs + 11);
        _bank = new Noise(_fs + 13);
        _lump = new Noise(_fs + 14);
        _cone = new Noise(_fs + 15);
    }

    public FarlandsField Field { get; }

    /// <summary>The column at a point, with the nature the air measured it against. Outside the belt that is the ground,
    /// untouched - a definite answer for a caller that must give one.</summary>
    public FarColumn At(int wx, int wz, in FarNature nature)
    {
        if (!Field.Locate(wx, wz, out float r, out float t)) return Untouched(in nature);
        return At(wx, wz, r, t, in nature);
    }

    /// <summary>As <see cref="At(int,int,in FarNature)"/> for a point whose ring stretch the caller already measured, so the
    /// measurement is not computed twice.</summary>
    public FarColumn At(int wx, int wz, float r, float t, in FarNature nature)
    {
        PlateHit plate;
        Fate fate = Field.Position(wx, wz, r, t, out plate);
        return Seat(wx, wz, r, t, fate, in plate, in nature);
    }

    /// <summary>The column a point has when nothing reaches it: the natural ground, untouched.</summary>
    public static FarColumn Untouched(in FarNature nature) =>
        new(FarKind.Natural, 0f, float.NegativeInfinity, nature.Height, nature.Height, 0, 0, nature.WaterLevel, false, false, false, -1, -1);

    /// <summary>The modifier stack given the fate a position gave. A void fate is open sky (or a seam where the plate lives on);
    /// ground below the clearance is cut away. Otherwise the deck is lifted by its bank, lift and tilt, held under the cap,
    /// given a thickness from the ground's height, the plate's scale, the lump and the cone pile, and set on a floor; a deck
    /// left thinner than a step is open air.</summary>
    public FarColumn Seat(int wx, int wz, float r, float t, Fate fate, in PlateHit plate, in FarNature nature)
    {
        // t is decided before the void branch, so sky columns also carry the flag.
        bool noKarst = t >= 600f; // test 2

        if (fate == Fate.Void)
        {
            // A dead plate gives open sky; a live one gives a seam, where the plate continues past
            // the gap.
            return Sky(plate.Dead ? FarKind.Sky : FarKind.Seam, r, t, in nature, in plate, noKarst);
        }

        int nat = nature.Height;
        float clear = FarMath.Ramp(t, 900f, 1620f, 92f);
        // The clearance ramps from 0 at t=900 to 92 at t=1620. Ground below it is cut to sky
        // before any lift is applied.
        if (nat < clear) return Sky(FarKind.Cut, r, t, in nature, in plate, noKarst); // physical

        // The robe thins the deck towards the plate's lens edge and where the ground barely clears the air.
        float offset = FarMath.Clamp01(System.MathF.Min(plate.LensEdge / 40f, (nat - clear) / 12f));
        // The robe is offset^0.75. For example, offset 0.5 gives sqrt(0.5*0.707), about 0.59, so a
        // margin column keeps about 59% of its thickness.
        float robe = FarMath.SqrtOf(offset * FarMath.SqrtOf(offset));

        // A host plate's bank is switched off, unless the fault board asks for it; every borrowed plate keeps the full swing.
        var bank = plate.Host && (_fault & FarFault.HostBanks) == 0 ? 0f : Bank(wx, wz, t);
        // The lift is rounded half up: 2.5 becomes 3 and -2.5 becomes -2.
        int lift = RoundDown(bank + plate.Lift + plate.Tilt);
        if ((_fault & FarFault.FlatPlainClamp) != 0 && lift < 100 - nat) lift = 100 - nat;

        int cap = CapAt(t);
        // The lift may go negative here, which pulls the surface down to the cap.
        if (nat + lift > cap) lift = cap - nat; // keep the deck under the cap
        int surface = nat + lift;

        // Interior columns carry the hill's full thickness; the margin thins it with the square-root robe, so the
        // ground tapers to its foot from wherever the deck actually begins. Cones pile over everything.
        float lumps = Cones(wx, wz);
        float thick = (64f + 0.9f * System.MathF.Max(0f, nat - 120f)) * plate.ThickScale * robe * (1f + 0.3f * Lump(wx, wz)) + lumps * robe;
        // The 5-block minimum holds only before the easing below; the easing can bring thick under
        // 5 again.
        thick = System.MathF.Max(thick, 5f);

        // The thickness is eased against the room under the surface, less a squeeze that ramps in from 1200 to 1680,
        // so it never fills the whole room.
        float squeeze = FarMath.Ramp(t, 1200f, 1680f, 36f);
        float room = surface - squeeze;
        if ((_fault & FarFault.NoFloorMin) == 0 && room > 1f)
        {
            float ratio = thick / room;
            // This computes room*ratio/sqrt(1+ratio²), which is always below the room. For
            // example, thick 64 in room 64 gives ratio 1 and about 45.
            thick = room * ratio / FarMath.SqrtOf(1f + ratio * ratio);
        }
        float grace = FarMath.Smooth(720f, 1680f, t);
        // grace is 0 up to t=720, so there the floor adds the full nat+8 and the start drops to 0,
        // which puts the deck on bedrock. From t=1680 the floor is just the thickness.
        float floor = thick + (1f - grace) * (nat + 8f);
        if ((_fault & FarFault.NoFloorMin) == 0) floor = System.MathF.Min(floor, surface - squeeze);

        float start = System.MathF.Max(0f, surface - floor);

        // A deck under 5 blocks between its start and its surface is reported as Thin sky.
        if (surface - start < 5f)
            return Sky(FarKind.Thin, r, t, in nature, in plate, noKarst); // sub-stepped: the fate's honest answer

        // Starts under 8 snap to 0, so Hangs is false for them and the deck stands on the world
        // bottom.
        int nominal = start < 8f ? 0 : (int)start; // a floor unreachable at its nominal thickness means no ground
        return new FarColumn(FarKind.Plate, r, t, nat, surface, nominal, lift,
            DrainOf(t, nature.WaterLevel, nat), true, true, noKarst, plate.Id, plate.FineId);
    }

    private static FarColumn Sky(FarKind kind, float r, float t, in FarNature nature, in PlateHit plate, bool noKarst) =>
        new(kind, r, t, nature.Height, -1, 0, 0, -1, true, true, noKarst, plate.Id, plate.FineId);

    /// <summary>The water level a column drains to: the sea less the drop at the ring stretch, or -1 where that falls at or
    /// below the ground.</summary>
    public static int Drain(float t, int waterLevel, int height)
    {
        int drain = waterLevel - DropAt(t);
        // -1 means no standing water; the test uses <=, so water level with the ground counts as
        // dry.
        if (drain <= height) return -1;
        return drain;
    }

    /// <summary>The corridor's drop below the sea at a ring stretch: nothing at the line, ramping to 96 by 480.</summary>
    public static int DropAt(float t) => (int)FarMath.Ramp(t, 0f, 480f, 96f);

    /// <summary>The fault-bound drain: SlowDrain reads the ramp at 30% of the stretch, and DrainByBed lowers the water by
    /// one on odd ground heights. Clean, the verdict is the static's.</summary>
    internal int DrainOf(float t, int waterLevel, int height)
    {
        if ((_fault & FarFault.SlowDrain) != 0) t *= 0.3f;
        if ((_fault & FarFault.DrainByBed) != 0) waterLevel -= height & 1; // the ground stands one below the sea on odd parity
        return Drain(t, waterLevel, height);
    }

    /// <summary>The plate's bank at a belt stretch: a fractal swing whose amplitude ramps to 40 between 360 and 2160.</summary>
    public float Bank(int wx, int wz, float t) => FarMath.Ramp(t, 360f, 2160f, 40f) * _bank.FbmR(wx / 260f, wz / 260f, 2);

    /// <summary>The deck's cap at a ring stretch: 511 up to 600, easing down to 360 by 2280, rounded down onto integers.</summary>
    public static int CapAt(float t) =>
        (int)(511f - 151f * FarMath.Smooth(600f, 2280f, t));

    // A two-sided lump that swells or thins the deck by up to 30%.
    private float Lump(int wx, int wz) => _lump.Perlin2(wx / 60f, wz / 60f);

    // The cone pile: 1-|n| turns the noise's zero line into a ridge, and squaring twice sharpens it into spikes from 14 up to 36.
    private float Cones(int wx, int wz)
    {
        float v = 1f - System.MathF.Abs(_cone.Perlin2(wx / 40f, wz / 40f));
        v *= v;
        // v is at most 1, so the pile stays within 14..36.
        return 14f + 22f * (v * v);
    }

    private static int RoundDown(float x) => (int)System.MathF.Floor(x + 0.5f);

    /// <summary>The +/-6 row warp added to every strata mapper - it keeps straight-edged bands from being the terrain's barcode.</summary>
    public float StrataWarp(int wx, int wz) => 6f * _strata.Perlin2(wx / 96f, wz / 96f);

    /// <summary>The 8-high band a height falls in, after the warp.</summary>
    public static int BandOf(float sy, float warp) => (int)System.MathF.Floor((sy + warp) / 8f);

    /// <summary>The step-2 strata mapping's answer at a band: a 52/18/18/12 split of stone, granite, dirt and gravel.</summary>
    public BlockType BandBlock(int band)
    {
        float u = Noise.Hash2(band, 0, _fs + 21);
        // The thresholds 0.52, 0.70 and 0.88 give the 52/18/18/12 split, assuming Hash2 is uniform
        // on [0,1). The band alone picks the block, so a band has one block across the whole belt.
        return u < 0.52f ? BlockType.Stone
            : u < 0.7f ? BlockType.Granite
            : u < 0.88f ? BlockType.Dirt
            : BlockType.Gravel;
    }

    public BlockType StrataAt(int wx, int wz, int sy) => BandBlock(BandOf(sy, StrataWarp(wx, wz)));

    /// <summary>The step-2 stand-in block pass: a plate column's deck standing over its own floor descent - basalt bedrock at y 0,
    /// grass at the top, 8 dirt under, then the band stream down to the floor - and air everywhere the floor says is air, with
    /// water above the deck up to the column's water level.</summary>
    public BlockType BlockAt(int wx, int wz, int wy, in FarColumn c)
    {
        if (c.Kind != FarKind.Plate) return BlockType.Air;
        // Water fills only above the top and up to the column's level. When Water is -1, the
        // result is always air.
        if (wy > c.Top) return wy <= c.Water ? BlockType.Water : BlockType.Air;
        if (wy < c.Floor) return BlockType.Air;
        // Bedrock is checked before grass, so a deck that reaches y 0 shows basalt even at its
        // top.
        if (wy == 0) return BlockType.Basalt;
        if (wy == c.Top) return BlockType.GrassPlains;
        // This gives the 8 dirt rows from Top-8 up to Top-1.
        if (wy > c.Top - 1 - 8) return BlockType.Dirt;
        // The bands read the height above the lifted ground, unless the fault board asks for the world height.
        return StrataAt(wx, wz, (_fault & FarFault.StrataByWorldHeight) != 0 ? wy : wy - c.Lift);
    }
}
