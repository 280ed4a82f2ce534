/*
 * Test helpers that wire an edit rig's host into a plan resolver and placement extras, and search
 * a homestead lot for building spots. Both searches combine a structure's footprint with its
 * doorstep into one bounding rectangle and require standable ground on every cell of it.
 * HouseSpots records each accepted rectangle in a shared taken list so that later spots keep clear
 * of earlier ones, while NearTheDesk returns the first fit it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Features = Belnozo.World.Features;
using Homesteads = Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The plans delegate reads the keeper's snapshot each time it is invoked, not once when the
    /// resolver is built.
    /// </summary>
    private static Homesteads.HomesteadPlanResolver RigPlans(
        HomesteadSelfTest.EditRig rig, Func<RectI, int?>? keel = null)
        => new(rig.Host.Player, rig.Host.Account,
               () => rig.Host.Keeper.Snapshot.Plans, keel, null);

    /// <summary>
    /// When no resolver is passed, a fresh RigPlans resolver with no keel function is used.
    /// </summary>
    private static HomesteadOffice.PlacementExtras RigExtras(
        HomesteadSelfTest.EditRig rig, Homesteads.IPlanResolver? plans = null)
        => new() { Plans = plans ?? HomesteadSelfTest.RigPlans(rig), DeskChecked = true };

    /// <summary>
    /// Free interior spots for a <paramref name="plan"/> well away from the
    /// desk: the footprint plus its doorstep, inside the lot's 4-block margin,
    /// kept <paramref name="gap"/> blocks plus clearance from everything
    /// already taken, and standing on standable ground throughout.  Swept on
    /// a 4-block stride.
    /// </summary>
    private static List<(int X, int Z, int Rotation)> HouseSpots(
        HomesteadSelfTest.EditRig rig, string plan, int count, int rotation = 0, int gap = 4,
        List<RectI>? taken = null)
    {
        var record = rig.Record;
        var standable = HomesteadPlacement.StandableOn(rig.World);
        var def = Features.StructureLibrary.Find(plan)
                  ?? throw new InvalidOperationException($"{plan} is not shipped");
        var building = new Features.AuthoredPrefab(def, Features.BuildStyle.ForBiome(Biome.Plains));
        var found = new List<(int X, int Z, int Rotation)>();
        // The caller's list is mutated, so repeated calls sharing one list keep all their spots
        // apart.
        taken ??= new List<RectI>();
        int dx = record.Desk.X, dz = record.Desk.Z;
        // Offsets run from 24 to 176 from the founder corner. Once count is reached, the inner
        // loop exits at once, so the remaining outer passes add nothing.
        for (int z = 24; z <= 176; z += 4)
        for (int x = 24; x <= 176 && found.Count < count; x += 4)
        {
            // Candidates are skipped only when they are within 40 blocks of the desk on both axes,
            // which excludes a 79-block square.
            if (Math.Abs(x - dx) < 40 && Math.Abs(z - dz) < 40) continue;
            int wx = record.FounderX + x, wz = record.FounderZ + z;
            var (ax, az, aw, ah) = Features.StructureFeature.Anchor(wx, wz, def.SizeX, def.SizeZ, rotation);
            var footprint = RectI.FromSize(ax, az, aw, ah);
            // For example, a footprint of (10,10)-(16,16) with a doorstep of (12,17)-(13,18) gives
            // a whole of (10,10)-(16,18).
            var whole = Features.SettlementSource.DoorstepOf(building, wx, wz, rotation) is { } door
                ? new RectI(Math.Min(footprint.MinX, door.MinX), Math.Min(footprint.MinZ, door.MinZ),
                            Math.Max(footprint.MaxX, door.MaxX), Math.Max(footprint.MaxZ, door.MaxZ))
                : footprint;
            // Each taken rectangle is grown by gap plus 4, so the default gap of 4 keeps 8 clear
            // blocks between areas.
            if (whole.MinX < record.FounderX + 4
                || whole.MinZ < record.FounderZ + 4
                || whole.MaxX > record.FounderX + 195
                || whole.MaxZ > record.FounderZ + 195
                || taken.Any(t => t.Expanded(gap + 4).Overlaps(whole)))
                continue;
            // The scan stops at the first cell that is not standable.
            bool open = true;
            for (int z2 = whole.MinZ; z2 <= whole.MaxZ && open; z2++)
            for (int x2 = whole.MinX; x2 <= whole.MaxX && open; x2++)
                open = standable(x2, z2);
            if (!open) continue;
            taken.Add(whole);
            found.Add((x, z, rotation));
        }
        return found;
    }

    /// <summary>A free anchor for <paramref name="plan"/> whose footprint comes
    /// within two blocks of the 3-block ring round the desk while its doorstep
    /// stays off that ring.</summary>
    private static (int X, int Z)? NearTheDesk(
        HomesteadSelfTest.EditRig rig, string plan)
    {
        var record = rig.Record;
        var standable = HomesteadPlacement.StandableOn(rig.World);
        var def = Features.StructureLibrary.Find(plan)!;
        var building = new Features.AuthoredPrefab(def, Features.BuildStyle.ForBiome(Biome.Plains));
        var desk = new RectI(record.FounderX + record.Desk.X - 3, record.FounderZ + record.Desk.Z - 3,
                             record.FounderX + record.Desk.X + 3, record.FounderZ + record.Desk.Z + 3);
        // Offsets step by 2 across a 61-block square centred on the desk, scanned row by row.
        for (int z = -30; z <= 30; z += 2)
        for (int x = -30; x <= 30; x += 2)
        {
            int wx = record.FounderX + record.Desk.X + x, wz = record.FounderZ + record.Desk.Z + z;
            var (ax, az, aw, ah) = Features.StructureFeature.Anchor(wx, wz, def.SizeX, def.SizeZ, 0);
            var footprint = RectI.FromSize(ax, az, aw, ah);
            var door = Features.SettlementSource.DoorstepOf(building, wx, wz, 0)!.Value;
            // A candidate is kept when its footprint, grown by 2, touches the desk ring while its
            // doorstep does not.
            if (!footprint.Expanded(2).Overlaps(desk) || door.Overlaps(desk)) continue;
            bool open = true;
            for (int z2 = Math.Min(footprint.MinZ, door.MinZ);
                 z2 <= Math.Max(footprint.MaxZ, door.MaxZ) && open; z2++)
            for (int x2 = Math.Min(footprint.MinX, door.MinX);
                 x2 <= Math.Max(footprint.MaxX, door.MaxX) && open; x2++)
                open = standable(x2, z2);
            // The result is relative to the founder corner, not in world coordinates. The method
            // returns null when no candidate fits.
            if (open) return (record.Desk.X + x, record.Desk.Z + z);
        }
        return null;
    }
}
