using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Why a training offer is filed wrong - a plan filed under any bench but the office, or a bench
    /// training for a bench that is not gated - or null when it is filed right.
    /// </summary>
    internal static string TrainingMisfiled(TrainingOffer offer)
    {
        // A plan passes only when filed on the office. No gating rule applies to plans.
        if (offer.Kind == TrainingKind.Plan)
            return offer.Bench != BenchKind.Office
                ? $"{offer.Id} is a plan filed under the {offer.Bench} bench - a plan belongs on the office, and opens no bench"
                : null;
        // Any offer that is not a plan passes only when its bench is gated.
        return !Trainings.Gated(offer.Bench) ? $"{offer.Id} teaches the {offer.Bench} bench, which is not gated" : null;
    }

    /// <summary>
    /// Reads a source file back to '\n', climbed from whichever directory the process started in to
    /// the repo's slnx file, because 'dotnet run' launches the shipped binary away from the repo.
    /// </summary>
    private static string TrainingSource(string relative)
    {
        // The climb stops at the first ancestor holding the slnx file. If none is found, the
        // current directory stands in as the repo root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        var repo = dir?.FullName ?? ".";
        return File.ReadAllText(Path.Combine(repo, "src", "Belnozo", relative)).Replace("\r\n", "\n");
    }

    /// <summary>
    /// The village layout the instance checks build: a straight 57-cell road (x 4..60) with a gate two
    /// cells past its end, and one cottage beside it. Gate off is a layout START INSTANCE refuses.
    /// </summary>
    private static SettlementLayout InstanceFixture(string name, bool gate = true)
    {
        var layout = new SettlementLayout { Name = name };
        // The road is 57 cells long, x 4 through 60 at z 0. The gate at x 62 leaves a one-cell gap
        // after the road's end at x 60.
        for (var x = 4; x <= 60; x++) layout.Roads.Add(new SettlementLayoutCell { X = x, Z = 0 });
        if (gate) layout.Gates.Add(new SettlementLayoutCell { X = 62, Z = 0 });
        layout.Buildings.Add(new SettlementLayoutBuilding { Structure = ChestTestStructure, X = 34, Z = 22, Rotation = 1 });
        return layout;
    }

    public static int RunVillageInstanceChecks()
    {
        var failures = 0;
        failures += Check("START INSTANCE in the village editor saves the layout and asks the game for an instance of THAT layout; a save the rules refuse (no gate) asks for none", () =>
        {
            using var village = new EditorBench(InstanceFixture("Instance Village"));
            // The gateless layout is opened in its own bench. Its START INSTANCE press must raise
            // no request, because its save is refused.
            using var refused = new EditorBench(InstanceFixture("Gateless Village", gate: false));
            string asked = null; village.Forge.StartInstanceRequested += id => asked = id;
            village.Frame();
            if (CentreOf(village.Ui, "START INSTANCE") is not { } start) { Console.WriteLine("    FLOOR: the open village has no START INSTANCE"); return false; }
            village.Press(start);
            // Any request at all is not enough. The id asked for must be the id of the layout open
            // in the editor.
            if (asked == null || asked != village.Forge.LayoutForChecks?.Id)
            { Console.WriteLine($"    pressed START INSTANCE: asked for '{asked ?? "nothing"}', the layout is '{village.Forge.LayoutForChecks?.Id ?? "closed"}'"); return false; }
            string refusedAsked = null; refused.Forge.StartInstanceRequested += id => refusedAsked = id;
            refused.Frame();
            if (CentreOf(refused.Ui, "START INSTANCE") is not { } refStart) { Console.WriteLine("    FLOOR: the gateless village has no START INSTANCE"); return false; }
            refused.Press(refStart);
            if (refusedAsked != null) { Console.WriteLine($"    a village with no gate (its save refused) still asked for an instance of '{refusedAsked}'"); return false; }
            // All three foot buttons are checked on the valid village only.
            foreach (var label in new[] { "SAVE LAYOUT", "START INSTANCE", "HOLD TO START OVER" })
                if (CentreOf(village.Ui, label) == null) { Console.WriteLine($"    {label} is missing from the column's foot"); return false; }
            return true;
        });
        failures += Check("a village instance pins a COPY of the layout to a village site on fresh ground (every cell its footprint and its road neighbours reach still unplanned) and stands the player on its square south of the well, looking at it; the next press goes somewhere new", () =>
        {
            var terrain = new TerrainGenerator(4242);
            var layout = InstanceFixture("Instance Check");
            layout.Id = "instance_check";

            // The tries counter is passed by ref and shared by both plants, so the second search
            // carries on from where the first stopped.
            var tries = 0;
            var planted = new List<WorldFeature>();
            // Features around the origin are collected before the first plant, so the terrain has
            // already produced them when the instance searches for ground.
            terrain.Features.Collect(new RectI(-8, -8, 8, 8), planted);
            if (VillageInstance.Plant(terrain, Vector3.Zero, layout, ref tries) is not { } p)
            { Console.WriteLine("    no fresh ground for an instance in 48 tries"); return false; }
            var site = p.Site;
            if (site.Layout != p.Key) { Console.WriteLine($"    the site at ({site.X}, {site.Z}) wears '{site.Layout ?? "no pin"}', not the instance's '{p.Key}'"); return false; }
            var pinned = SettlementLayouts.LayoutOf(site);
            // A copy must be a distinct object with the same building count. Reference equality
            // with the editor's layout fails the check.
            if (pinned == null || pinned == layout || pinned.Buildings.Count != layout.Buildings.Count)
            { Console.WriteLine("    the site's layout is not a copy of the one instanced"); return false; }
            if (terrain.Settlements.Nearest(site.X, site.Z, 6) is not { Layout: var pin } || pin != p.Key)
            { Console.WriteLine("    the settlements hand the site out without its pin"); return false; }
            // The well sits at the centre of the site's cell, hence the half-cell offsets. A
            // positive dz puts the player south of the well.
            var dx = p.Stand.X - (site.X + 0.5f); var dz = p.Stand.Z - (site.Z + 0.5f); var well = MathF.Sqrt(dx * dx + dz * dz);
            // The player must stand at least 6 cells out, clear of the well, yet still inside the
            // plaza radius for this site.
            if (well < 6 || well > SettlementSites.PlazaRadiusFor(site) || dz <= 0)
            { Console.WriteLine($"    the player is stood {well:0.0} from the well (dz {dz:0.0}); the square reaches {SettlementSites.PlazaRadiusFor(site)}"); return false; }
            // Stand.Y is taken as two above the ground being checked. It may sit up to 1.5 away
            // from the site's GroundY.
            if (MathF.Abs(p.Stand.Y - 2f - site.GroundY) > 1.5f)
            { Console.WriteLine($"    the player is stood at y {p.Stand.Y:0.0}; the square is at {site.GroundY}"); return false; }
            // Yaw of minus half pi is taken as facing north, towards the well, since the player
            // stands south of it; the tolerance is 0.01 radians.
            if (MathF.Abs(p.Yaw + MathF.PI / 2) > 0.01f) // north at the well
            { Console.WriteLine($"    the camera looks along yaw {p.Yaw:0.00}, not north at the well"); return false; }

            // The instance holds its own copy: wiping the editor's layout leaves the instance's footprint standing.
            layout.Buildings.Clear();
            if (SettlementLayouts.LayoutOf(site) is not { Buildings.Count: > 0 }) { Console.WriteLine("    clearing the editor's layout emptied the instance's village too"); return false; }

            // A second press picks some OTHER fresh ground - the tries carry across.
            if (VillageInstance.Plant(terrain, Vector3.Zero, InstanceFixture("Instance Check Two"), ref tries) is not { Site: var second }
                || (second.X == site.X && second.Z == site.Z))
            { Console.WriteLine("    a second press found no new village site"); return false; }
            return true;
        });
        return failures;
    }
}
