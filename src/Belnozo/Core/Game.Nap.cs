using System.Numerics;
using Belnozo.Animation;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// THE BED: a nap sets your spawn beside it. The first use is explained once; where your house already holds the
// spawn, the nap asks first.

public sealed partial class Game
{
    internal static bool IsNappingBed(AssetBlueprint? print) => Beds.IsNapping(print);

    (Vector3 Position, int Head, string Asset)? NearBed() =>
        Beds.Nearest(VisibleProps(), _player.Position, BuildingDesign.ResolveAsset, 2.4f);

    string? NapPrompt() =>
        _player.IsAlive && _nap == null && _vehicles.Riding == null && NearBed() != null ? "NAP  E" : null;

    // Nap in the nearest bed in reach: first the explaining note (once ever), then the question over the house's
    // spawn (only where there is one), then the nap.
    bool NapUse()
    {
        if (!_player.IsAlive || _nap != null || _vehicles.Riding != null ||
            NearBed() is not { } bed)
            return false;
        ExplainBedsThen(() => AskOverTheHouseThen(() => BeginNap(bed)));
        return true;
    }

    // THE FIRST USE: the note explains beds once. Its button marks them explained and carries on.
    void ExplainBedsThen(Action then)
    {
        // Already explained: go straight on, with no note opened.
        if (_bedsExplained) { then(); return; }
        _bedNote.Open(
            "BEDS",
            "SLEEPING IN A BED SETS YOUR SPAWN POINT.|" +
            "WHEN YOU DIE, YOU WAKE BESIDE THE LAST BED YOU SLEPT IN.|" +
            "YOU CAN NAP IN ANY BED, ANY TIME.",
            "OKAY, NOW SLEEP", "",
            () => { _bedsExplained = true; then(); });
        OpenScreen(Screen.BedNote);
    }

    // When your house holds a respawn, napping here asks first: NAP carries on, CANCEL leaves the bed alone.
    // No house spawn and nothing is asked.
    void AskOverTheHouseThen(Action then)
    {
        // Without a house respawn anchor the question is skipped.
        if (_homes.RespawnAnchor() is not { }) { then(); return; }
        _bedNote.Open(
            "NAP HERE?",
            "THIS WILL OVERWRITE YOUR HOUSE SPAWN SAVE.",
            "NAP", "CANCEL",
            then);
        OpenScreen(Screen.BedNote);
    }

    // The nap: the player lies down on the bed, the spawn is set once he has settled, the screen goes dark and
    // he gets up again.
    void BeginNap((Vector3 Position, int Head, string Asset) bed)
    {
        if (!_player.IsAlive) return;
        (Vector3 dir, float berthYaw) = BedShape(bed.Asset, bed.Head);
        Vector3 shell = BesideTheBed((bed.Position, bed.Head));
        // The lift is taken against the double bed's top and adds the second value BedShape
        // returns.
        float lift = 1.15f - BedTopOf("bed_double") + berthYaw;
        // Set back along the bed, lifted to its top.
        Vector3 at = bed.Position - dir * WorldScale.ToVoxels(0.2f) +
                     Vector3.UnitY * WorldScale.ToVoxels(lift);
        _player.HoldBlock(false);   // a nap puts the held block away
        // Only where the nap moves the body is the player stood beside the bed first.
        if (Beds.NapMovesTheBody(Online))
            _player.TeleportTo(shell + Vector3.UnitY * 0.05f);
        _player.Ride = RidePose.None;
        _player.Facing = MathF.Atan2(-dir.Z, -dir.X);
        _facingYaw = _player.Facing;
        _storyFacing = _player.Facing;
        _storyPerch = at;
        _player.RidePerch = at;
        var run = new NapRun { Bed = (bed.Position, bed.Head), Stand = shell, Perch = at, Health = _player.Health };
        var lie = AnimationLibrary.TryGet("bed-liedown");
        if (lie != null) { _player.Animation.Start(lie); run.LieSeconds = lie.Duration; }
        var rise = AnimationLibrary.TryGet("bed-getup");
        if (rise != null) run.GetUpSeconds = rise.Duration;
        _nap = run;
        Console.WriteLine($"Nap: in {bed.Asset} at {bed.Position.X:F0},{bed.Position.Y:F0},{bed.Position.Z:F0}.");
    }

    // Called every frame: runs the nap, lets go the moment you are hurt.
    void TickNap(float dt)
    {
        // The "spawn updated" note ages here too.
        if (_spawnNoteAge >= 0f && (_spawnNoteAge += dt) > 3.2f) _spawnNoteAge = -1f;
        NapRun? run = _nap;
        if (run == null) return;
        // Any drop of more than 0.01 health since the last frame ends the nap before the spawn can
        // be set.
        if (_player.Health < run.Health - 0.01f)
        {
            EndNap(); // an arrow through the curtains does not carry you into the next day
            return;
        }
        run.Health = _player.Health;
        run.Clock += dt;
        _storyPerch = run.Perch;
        _player.RidePerch = run.Perch; // held in the bed every frame
        // Spawn set a second after the lie-down settles.
        float settled = run.LieSeconds + 1f;
        // The spawn is set once, at the stand point beside the bed, not at the perch in it.
        if (!run.SpawnSet && run.Clock >= settled)
        {
            run.SpawnSet = true;
            SetSpawn(run.Stand, "bed", announce: true);
        }
        // The rise, once the dark has held.
        float riseAt = settled + 1.4f + 1f;
        if (!run.GettingUp && run.Clock >= riseAt)
        {
            run.GettingUp = true;
            var rise = AnimationLibrary.TryGet("bed-getup");
            if (rise != null) _player.Animation.Start(rise);
        }
        // With no get-up animation the nap ends right when the rise begins.
        if (run.Clock >= riseAt + run.GetUpSeconds)
            EndNap();
    }

    void EndNap()
    {
        _nap = null;
        OutOfTheBed();
    }

    // The nap's darkness: a second fading in after the lie-down, 1.4s held, a second fading out.
    float NapDarkness()
    {
        NapRun? run = _nap;
        if (run == null) return 0f;
        // Darkness is timed from the end of the lie-down; e.g. with 2s lie-down, clock 2.5 gives
        // half NapDark.
        float t = run.Clock - run.LieSeconds;
        if (t <= 0f) return 0f;
        if (t < 1.0f) return NapDark * (t / 1f);
        t -= 1f;
        if (t < 1.4f) return NapDark;
        t -= 1.4f;
        return t < 1.0f ? NapDark * (1f - t / 1f) : 0f;
    }

    // The bed's head direction, turned by its quarter turns, and its top. The head lies along the longer axis, at
    // the end that weighs more; a bed without cells falls back to -Z and the double bed's top.
    internal static (Vector3 Direction, float SurfaceTop) BedShape(string assetId, int turn)
    {
        var print = BuildingDesign.ResolveAsset(assetId);
        List<AssetCellData>? cells = print?.Cells;
        if (cells == null || cells.Count == 0)
            return (TurnHead(new Vector2(0f, -1f), turn), BedTopOf("bed_double"));
        int minX = cells.Min(c => c.X), maxX = cells.Max(c => c.X);
        int minZ = cells.Min(c => c.Z), maxZ = cells.Max(c => c.Z);
        bool alongZ = maxZ - minZ >= maxX - minX;
        int lo = alongZ ? minZ : minX, hi = alongZ ? maxZ : maxX;
        // On a tie the low end is the head.
        bool headLow = EndWeight(cells, alongZ, lo, hi, true) >= EndWeight(cells, alongZ, lo, hi, false);
        Vector2 head = alongZ ? new Vector2(0f, headLow ? -1f : 1f) : new Vector2(headLow ? -1f : 1f, 0f);
        return (TurnHead(head, turn), BedTopOf(assetId));
    }

    static Vector3 TurnHead(Vector2 local, int turn)
    {
        var head = local;
        // The turn is taken modulo 4, so negative or large turns still give one of four
        // directions.
        for (int i = 0; i < (turn & 3); i++)
            head = new Vector2(-head.Y, head.X); // one quarter turn
        return new Vector3(head.X, 0f, head.Y);
    }

    // TOP OF THE BED: the highest cell over the bed's middle, in blocks above its lowest cell (half a block without cells).
    internal static float BedTopOf(string assetId)
    {
        List<AssetCellData>? cells = BuildingDesign.ResolveAsset(assetId)?.Cells;
        if (cells == null || cells.Count == 0) return 0.5f;
        int minX = cells.Min(c => c.X), maxX = cells.Max(c => c.X);
        int minZ = cells.Min(c => c.Z), maxZ = cells.Max(c => c.Z);
        int floor = cells.Min(c => c.Y);
        float cx = (minX + maxX) * 0.5f, cz = (minZ + maxZ) * 0.5f;
        // The middle window is at least one cell wide each way, or a sixth of the span.
        float rx = MathF.Max(1f, (maxX - minX) / 6f), rz = MathF.Max(1f, (maxZ - minZ) / 6f);
        int top = cells.Where(c => MathF.Abs(c.X - cx) <= rx && MathF.Abs(c.Z - cz) <= rz)
            .Select(c => c.Y).DefaultIfEmpty(floor).Max();
        // Cells are eighths of a block: a top 3 cells above the floor gives (3+1)/8 = 0.5.
        return (top - floor + 1) / 8f;
    }
}
