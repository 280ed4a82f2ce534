using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The world boss, with its creature open for the run. Boots with no window,
/// on the real databases: the Hollow Tempest is in the library, its three mouths
/// each have eyes, teeth and nostrils, every limb is a chain of joints that
/// bends, the limbs trail when it flies and keep clear of its mouths, the
/// gunship carries its guns on its own cells, the boss's kit is found, and the
/// forge carries the world bosses out for a fight.
/// </summary>
public static partial class WorldBossSelfTest
{
    private sealed partial class BossChecks
    {
        /// <summary>
        /// That the creature carries its mouths:
        /// every lit cell belongs to a face, and each face has eyes set back
        /// from its mouth, enough teeth and lip, and nostrils over its mouth.
        /// </summary>
        internal bool CheckFaces()
        {
            // The reach scales with Detail, so at Detail 2 a lit cell may lie up to 28 cells from
            // a mouth and still count as that face's.
            FaceReach faces = new();
            faces.boss = mobs.Find("hollow_tempest")!;
            faces.reach = 14f * faces.boss.Detail;
            // The cells are grouped by FaceOf: keys 0 to 2 are the three faces, and -1 collects
            // any lit cell out of every face's reach.
            ILookup<int, MobCellData> lit = faces.boss.Cells.Where(c => WorldBossRig.Lit(c.Material)).ToList()
                .ToLookup(faces.FaceOf);
            // A single stray lit cell fails the whole check, even if all three faces pass.
            if (lit[-1].Any())
            {
                return Say($"    {lit[-1].Count()} lit cells lie out of every face's reach");
            }

            // Faces are numbered as WeakPoints are, so the boss needs at least three weak points,
            // with face n's mouth at WeakPoints[n].
            for (int face = 0; face < 3; face++)
            {
                FaceMouth mouth = new();
                mouth.w = faces.boss.WeakPoints[face];
                // The list holds every lit cell of the face. Eyes, teeth and nostrils are all
                // counted out of it by mouth's own tests.
                List<MobCellData> teeth = lit[face].ToList();

                List<MobCellData> eyes = teeth.Where(mouth.IsEye).ToList();
                if (eyes.Count == 0)
                {
                    return Say($"    face {face} has no eyes over its mouth");
                }

                // a snout: the eyes set back from the mouth.
                float rootMouth = (float)eyes.Average(c => c.S);
                // S is the axis the snout runs along. The mouth must stand at least 8 cells ahead
                // of the eyes' average S, so if the eyes sit at S 40 the mouth needs S 48 or more.
                if (mouth.w.S - rootMouth < 8f)
                {
                    return Say(
                        $"    face {face}'s mouth stands {mouth.w.S - rootMouth:0.0} cells in front of its eyes - no snout"
                    );
                }

                // Counted over the lit cells of this face only. A face needs at least 20 of them
                // to pass.
                int teethCount = teeth.Count(mouth.IsMouthCell);
                if (teethCount < 20)
                {
                    return Say($"    face {face}'s mouth has {teethCount} lit cells of teeth and lip");
                }

                // At least 4 nostril cells per face, again counted only among that face's lit
                // cells.
                int mark = teeth.Count(mouth.IsNostril);
                if (mark < 4)
                {
                    return Say($"    face {face} has {mark} cells of violet nostril over its mouth");
                }
            }

            return true;
        }

        /// <summary>
        /// The tentacles for the boss: one of these is a part like any other,
        /// a chain of joints down it, each overlapping the one it hangs from
        /// so the pose turns it at every joint without a crack.
        /// </summary>
        internal bool CheckTentacles()
        {
            MobBlueprint boss = mobs.Find("hollow_tempest")!;
            List<TentacleChain> chains = TentacleChain.Chains(boss);

            // one chain to a joint.
            if (chains.Count != boss.Joints.Count)
            {
                return Say($"    {chains.Count} chains for {boss.Joints.Count} joints");
            }

            foreach (TentacleChain chain in chains)
            {
                // Deepest counts from 0, so Deepest < 3 means fewer than four levels. The message
                // adds one to report the levels themselves.
                if (chain.Links.Count < 4 || chain.Deepest < 3)
                {
                    return Say(
                        $"    a {chain.Kind} has {chain.Links.Count} links, {chain.Deepest + 1} deep"
                    );
                }

                // Only the root has a negative Parent. Every other link has to share cells with
                // the link it hangs from.
                if (chain.Links.Any(l => l.Parent >= 0 && l.Overlap.Count == 0))
                {
                    return Say(
                        $"    a {chain.Kind} has a link that overlaps nothing of its parent - a crack when it bends"
                    );
                }

                for (int i = 0; i < chain.Links.Count; i++)
                {
                    // A parent must come earlier in the list than its child, so that posing the
                    // links in order always reads a parent that is already posed.
                    if (chain.Links[i].Parent >= i)
                    {
                        return Say(
                            $"    a {chain.Kind}'s link {i} hangs from a link posed after it"
                        );
                    }
                }

                // that it swings:
                // the deepest link is the limb's tip,
                // pose the chain and find out how far the tip and the root go.
                int tip = Enumerable.Range(0, chain.Links.Count)
                    .MaxBy(i => chain.Links[i].Depth);
                // The tip and root are measured at their cells' rest centres. Each sample's
                // distance is taken from that rest point.
                Vector3 tipPoint = LinkCenter(chain.Links[tip]);
                Vector3 rootPoint = LinkCenter(chain.Links[0]);
                Matrix4x4[] model = new Matrix4x4[chain.Links.Count];
                float swing = 0f;
                float root = 0f;

                // Sixty seconds of it, standing still.
                for (float t = 0; t <= 60f; t += 0.5f)
                {
                    chain.Pose(t, 1f, model);
                    swing = MathF.Max(swing, Vector3.Distance(Vector3.Transform(tipPoint, model[tip]), tipPoint));
                    root = MathF.Max(root, Vector3.Distance(Vector3.Transform(rootPoint, model[0]), rootPoint));
                }

                // The stiff swing: the whole limb turned at its first link's
                // pivot, with no joint bent.
                Matrix4x4 canvas = TentacleChain.CanvasToModel;
                // The stiff swing goes from model into canvas space, turns about the root pivot
                // there, and comes back. This is a rigid limb to compare the jointed one against.
                Matrix4x4.Invert(canvas, out Matrix4x4 model2Canvas);
                Vector3 pivot = chain.Links[0].Pivot;
                Vector3 pivotCanvas = Vector3.Transform(pivot, canvas);
                float stiff = 0f;
                for (float t = 0; t <= 60f; t += 0.5f)
                {
                    Matrix4x4 onCanvas = Matrix4x4.CreateTranslation(-pivotCanvas)
                        * WorldBossRig.Sway(chain.Kind, chain.Order, 1f, t, 0f, 1f)
                        * Matrix4x4.CreateTranslation(pivotCanvas);
                    // The transforms run right to left: model to canvas, rotate about the pivot,
                    // canvas back to model.
                    stiff = MathF.Max(stiff, Vector3.Distance(Vector3.Transform(tipPoint, canvas * onCanvas * model2Canvas), tipPoint));
                }

                if (Environment.GetEnvironmentVariable("BW_SWAYPROBE") != null)
                {
                    Console.WriteLine(
                        $"    probe: {chain.Kind} {chain.Order}: {chain.Links.Count} links, {chain.Deepest + 1} deep, tip {Vector3.Distance(tipPoint, pivot):0} cells out - tip sweeps {swing:0.0} (stiff swing {stiff:0.0}), root {root:0.0}"
                    );
                }

                // The tip must move at least 6 cells, and no less than the same limb swung stiff.
                // Otherwise the joints add nothing.
                if (swing < MathF.Max(6f, stiff))
                {
                    return Say(
                        $"    a {chain.Kind}'s tip travels {swing:0.0} cells at most - the stiff swing took it {stiff:0.0}"
                    );
                }

                // The tip has to travel more than twice as far as the root. A root swinging 3
                // cells needs a tip sweep above 6.
                if (swing <= root * 2f)
                {
                    return Say(
                        $"    a {chain.Kind}'s tip travels {swing:0.0} cells, its root {root:0.0} - it swings stiff"
                    );
                }
            }

            return true;
        }

        /// <summary>
        /// The reach, dragged behind where it flies: each tip posed standing
        /// still and moving over sixty seconds, and on the whole the tips hang
        /// further back moving, and sweep no less than standing still.
        /// </summary>
        internal bool CheckTrailing()
        {
            MobBlueprint boss = mobs.Find("hollow_tempest")!;
            List<TentacleChain> chains = TentacleChain.Chains(boss);
            // Drift runs along +Z. drag is standing Z minus moving Z, so a positive drag puts the
            // moving tip further toward -Z.
            Vector3 sway = new(0f, 0f, 1f);
            float forward = 0f;
            int counted = 0;
            foreach (TentacleChain chain in chains)
            {
                int tip = Enumerable.Range(0, chain.Links.Count)
                    .MaxBy(i => chain.Links[i].Depth);
                List<MobCellData> tipCells = chain.Links[tip].Cells;
                Vector3 tipRest = tipCells.Aggregate(
                        Vector3.Zero,
                        (sum, c) => sum + new Vector3(c.X + 0.5f, c.Y + 0.5f, c.S + 0.5f)
                    ) / tipCells.Count;

                Matrix4x4[] model = new Matrix4x4[chain.Links.Count];
                Vector3 standingAt = Vector3.Zero;
                Vector3 movingAt = Vector3.Zero;
                float standingSwing = 0f;
                float movingSwing = 0f;
                int samples = 0;
                // Steps of 0.25 give 241 samples, from 0 to 60. Each sample poses the chain twice:
                // standing, then drifting.
                for (float t = 0; t <= 60f; t += 0.25f)
                {
                    chain.Pose(t, 1f, model);
                    Vector3 standing = Vector3.Transform(tipRest, model[tip]);
                    chain.Pose(t, 1f, model, sway * 1f);
                    Vector3 moving = Vector3.Transform(tipRest, model[tip]);

                    standingAt += standing;
                    movingAt += moving;
                    standingSwing = MathF.Max(
                        standingSwing,
                        Vector3.Distance(standing, tipRest)
                    );
                    movingSwing = MathF.Max(
                        movingSwing,
                        Vector3.Distance(moving, tipRest)
                    );
                    samples++;
                }

                // This is the average gap over every sample, not the largest one.
                float drag = (standingAt.Z - movingAt.Z) / samples;
                if (Environment.GetEnvironmentVariable("BW_SWAYPROBE") != null)
                {
                    Console.WriteLine(
                        $"    probe: {chain.Kind} {chain.Order}: moving, its tip hangs {drag:0.0} cells further back; sweeps {movingSwing:0.0} (standing {standingSwing:0.0})"
                    );
                }

                // A tip may sit up to one Detail forward of its standing place before this fails.
                if (drag < -1f * boss.Detail)
                {
                    return Say(
                        $"    a {chain.Kind}'s tip hangs {-drag:0.0} cells FORWARD of where it hangs standing still"
                    );
                }

                // Arms are only held to not hanging forward. They count neither toward the sweep
                // test nor toward the mean drag.
                if (chain.Kind == MobPartKind.Arm)
                {
                    continue;
                }

                if (movingSwing < standingSwing)
                {
                    return Say(
                        $"    a {chain.Kind}'s tip sweeps {movingSwing:0.0} cells moving, {standingSwing:0.0} standing"
                    );
                }

                forward += drag;
                counted++;
            }

            // Math.Max keeps the divide from hitting zero when every chain is an arm. In that case
            // mean is 0 and fails whenever Detail is above 0.
            float mean = forward / Math.Max(1, counted);
            // Written as a negation so that a NaN mean fails too.
            if (!(mean >= 3f * boss.Detail))
            {
                return Say($"    the tips hang {mean:0.0} cells further back on the whole - they do not trail");
            }

            return true;
        }

        /// <summary>
        /// The reach may pass over the body, where it curls;
        /// the mouths may not.
        /// A limb that swings into a face, or within fourteen cells of a mouth,
        /// would stamp on it.
        /// </summary>
        internal bool CheckMouthsClear()
        {
            MobBlueprint boss = mobs.Find("hollow_tempest")!;
            List<TentacleChain> chains = TentacleChain.Chains(boss);
            var mouths = new HashSet<(int x, int y, int s)>();
            float reach = 14f * boss.Detail;
            foreach (MobCellData cell in boss.Cells.Where(c => WorldBossRig.Lit(c.Material)))
            {
                // The lit cells about a mouth, and a margin round them.
                bool nearMouth = false;
                for (int f = 0; f < 3; f++)
                {
                    MobMarkData mark = boss.WeakPoints[f];
                    int dx = cell.X - mark.X, dy = cell.Y - mark.Y, ds = cell.S - mark.S;
                    // This compares squared distances, so there is no square root. The test is
                    // strict, so a cell exactly reach away does not count.
                    if (dx * dx + dy * dy + ds * ds < reach * reach)
                    {
                        nearMouth = true;
                    }
                }

                if (nearMouth)
                {
                    // Each lit cell near a mouth marks a 7×7×7 block around it, 343 cells, as
                    // forbidden to limbs.
                    for (int dx = -3; dx <= 3; dx++)
                    for (int dy = -3; dy <= 3; dy++)
                    for (int ds = -3; ds <= 3; ds++)
                    {
                        mouths.Add((cell.X + dx, cell.Y + dy, cell.S + ds));
                    }
                }
            }

            // Every limb over the whole sixty seconds, at each sway and drift
            // the ride may pose it with.
            var cells = chains
                .SelectMany(ch => ch.Links.SelectMany(l => l.Cells))
                .Select(c => new Vector3(c.X + 0.5f, c.Y + 0.5f, c.S + 0.5f))
                .ToList();
            // Sway 1.2 is tested only against the face blocks, because the fourteen-cell distance
            // test below applies only at sway 1 or less.
            var poses = new (float sway, Vector3 drift)[]
            {
                (1f, Vector3.Zero),
                (1.2f, Vector3.Zero),
                (1f, new Vector3(0, 0, -1)),
                (1f, new Vector3(1, 0, -0.5f)),
                (1f, new Vector3(-1, 0, -0.5f)),
                (1f, new Vector3(0, 1, 0)),
                (1f, new Vector3(0, -1, 0)),
            };

            bool probing = Environment.GetEnvironmentVariable("BW_SWAYPROBE") != null;

            // The limb each cell belongs to, by the creature's name for it.
            var owner = new Dictionary<(int, int, int), string>();
            foreach (TentacleChain ch in chains)
            foreach (TentacleChain.Link l in ch.Links)
            foreach (MobCellData c in l.Cells)
            {
                // The name is kept only for messages. A cell shared between links carries the last
                // chain's name.
                owner[(c.X, c.Y, c.S)] = $"{ch.Kind} {ch.Order}";
            }

            string? first = null;
            foreach ((float sway, Vector3 drift) in poses)
            {
                float nearest = float.MaxValue;
                string? where = null;
                var faces = new SortedSet<string>();
                for (float t = 0; t <= 60f; t += 0.5f)
                {
                    foreach (((int cx, int cy, int cs), Matrix4x4 onModel) in
                        TentacleChain.PoseCells(chains, t, sway, drift)
                    )
                    {
                        Vector3 swung = Vector3.Transform(
                            new Vector3(cx + 0.5f, cy + 0.5f, cs + 0.5f),
                            onModel
                        );
                        if (
                            mouths.Contains(
                                ((int)MathF.Floor(swung.X), (int)MathF.Floor(swung.Y), (int)MathF.Floor(swung.Z))
                            )
                        )
                        {
                            where ??= $"    at sway {sway:0.0} drifting ({drift.X:0},{drift.Y:0},{drift.Z:0}), {t:0.0} s, the limb cell ({cx},{cy},{cs}) swings to ({swung.X:0},{swung.Y:0},{swung.Z:0}), against a face";
                            faces.Add($"{owner[(cx, cy, cs)]} on a face");
                        }

                        for (int f = 0; f < 3; f++)
                        {
                            MobMarkData mark = boss.WeakPoints[f];
                            float distance = Vector3.Distance(
                                swung,
                                new Vector3(mark.X + 0.5f, mark.Y + 0.5f, mark.S + 0.5f)
                            );
                            nearest = MathF.Min(nearest, distance);
                            // This distance is a flat 14 cells, not scaled by Detail the way reach
                            // is.
                            if (distance < 14f && sway <= 1f)
                            {
                                where ??= $"    at sway {sway:0.0} drifting ({drift.X:0},{drift.Y:0},{drift.Z:0}), {t:0.0} s, the limb cell ({cx},{cy},{cs}) swings within fourteen of mouth {f}";
                                faces.Add($"{owner[(cx, cy, cs)]} near mouth {f}");
                            }
                        }
                    }
                }

                if (probing)
                {
                    Console.WriteLine(
                        $"    probe: at sway {sway:0.0} drifting ({drift.X:0},{drift.Y:0},{drift.Z:0}) a limb comes {nearest:0.0} cells from a mouth at the nearest - {(faces.Count == 0 ? "clear" : string.Join(", ", faces))}"
                    );
                }

                // Only the first failure message is kept. Without the probe the check stops at the
                // first pose that has one.
                first ??= where;
                if (first != null && !probing)
                {
                    return Say(first);
                }
            }

            // Under the probe every pose is walked,
            // and those a limb stamps on are named;
            // a red run still fails after all of them.
            if (first != null)
            {
                return Say(first);
            }

            // Passes only when there are limb cells. A boss with no limbs fails rather than
            // passing empty.
            return cells.Count > 0 || Say("    it has no limb cells to sway");
        }

        /// <summary>
        /// The ride's guns, carried out from the vehicle database:
        /// every muzzle point has a cell of the gunship at it,
        /// and the gunship is more than the plain plane.
        /// </summary>
        internal bool CheckGunship()
        {
            string vehicleRoot = Path.Combine(scratch, "vehicles");
            VehicleDatabase vehicles = new(vehicleRoot);
            vehicles.Load();
            VehicleBlueprint? warbird = vehicles.Find("warbird");
            if (warbird == null || warbird.Kind != VehicleKind.Plane)
            {
                return Say("    no gunship");
            }

            // The plain plane stays the one asked for by kind.
            if (vehicles.ForKind(VehicleKind.Plane)?.Id != "plane")
            {
                return Say($"    ForKind(Plane) is {vehicles.ForKind(VehicleKind.Plane)?.Id}");
            }

            // Muzzles are compared as whole cells in the vehicle's own X, Y, Z.
            var lit = warbird.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
            foreach ((int, int, int) muzzle in WorldBossSeeds.GunMuzzles)
            {
                if (!lit.Contains(muzzle))
                {
                    return Say($"    nothing at the muzzle {muzzle}");
                }
            }

            // The gunship needs strictly more cells than the plain plane, so the plain plane must
            // be in the database.
            return warbird.Cells.Count > vehicles.Find("plane")!.Cells.Count
                || Say($"    the gunship has no more to it than the biplane");
        }

        /// <summary>
        /// The world bosses in the forge,
        /// carried out for a fight.
        /// </summary>
        internal bool CheckForge()
        {
            UiRenderer ui = new();
            Widgets widgets = new(ui);
            ItemDatabase items = new(Path.Combine(scratch, "items"), false);
            items.Load();

            NpcTypeDatabase npcTypes = new(Path.Combine(scratch, "npc-types"));
            npcTypes.Load();
            MobForgeScreen screen = new(widgets, mobs, items, npcTypes);

            // the creature list holds no world boss.
            screen.PickRosterForChecks(false, false);
            if (screen.RosterListForChecks().Any(m => m.IsWorldBoss))
            {
                return Say("    the creatures list a world boss");
            }

            screen.PickRosterForChecks(false, true);
            IReadOnlyList<MobBlueprint> bosses = screen.RosterListForChecks();
            // An empty boss list fails as well as a mixed one.
            if (bosses.Count == 0 || bosses.Any(m => !m.IsWorldBoss))
            {
                return Say(
                    $"    the world bosses list {bosses.Count}, not all world bosses"
                );
            }

            screen.OpenForChecks(mobs.Find("hollow_tempest")!);

            // The screen is laid out and drawn for two frames before the text is read back.
            for (int i = 0; i < 2; i++)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                widgets.BeginFrame(new Vector2(-1f, -1f));
                screen.Draw(1920, 1080);
            }

            List<PhysicsSelfTest.Written> texts = PhysicsSelfTest.ReadBack(ui);
            foreach (string want in new[] { "WORLD BOSSES", "START THE FIGHT", "FIGHT", "WEAK" })
            {
                if (!texts.Any(w => w.Text == want))
                {
                    return Say($"    \"{want}\" is not on the screen");
                }
            }

            // the button hands the fight over,
            // saved so that arriving loads what was built.
            MobBlueprint? fighting = screen.StartFightForChecks();
            if (fighting == null || !fighting.IsWorldBoss)
            {
                return Say("    START FIGHT asked for no fight");
            }

            // START FIGHT must have saved the boss under its id before handing it over.
            if (mobs.Find(fighting.Id) == null)
            {
                return Say("    START FIGHT did not save it first");
            }

            // NEW BOSS starts a flying world boss.
            screen.StartNewForChecks();
            if (screen.StatsForChecks.WorldBoss == null
                || screen.DesignForChecks?.Flies != true)
            {
                return Say("    NEW BOSS is not a flying world boss");
            }

            return true;
        }

        /// <summary>
        /// The boss's kit: four pieces of skysteel armour, the sword,
        /// the heaviest musket and its lead balls.
        /// </summary>
        internal bool CheckKit()
        {
            // the armour, the sword and the guns copied into a scratch
            // items directory of their own.
            string scratchItems = Path.Combine(scratch, "kit-items");
            Directory.CreateDirectory(scratchItems);
            foreach (string file in Directory.GetFiles(Paths.Items, "*.json"))
            {
                string name = Path.GetFileName(file);
                if (name.StartsWith("skysteel", StringComparison.Ordinal)
                    || name.Contains("musket", StringComparison.Ordinal)
                    || name.Contains("pistol", StringComparison.Ordinal)
                    || name.Contains("rifle", StringComparison.Ordinal)
                    || name.StartsWith("forged_sword", StringComparison.Ordinal)
                    || name == "lead_ball.json"
                    || name.Contains("wall_gun", StringComparison.Ordinal))
                {
                    File.Copy(file, Path.Combine(scratchItems, name));
                }
            }

            ItemDatabase items = new(scratchItems, false);
            items.Load();
            WorldBoss.WorldBossKit kit =
                WorldBoss.WorldBossKit.From(items);
            if (kit.Armour.Count != 4
                || kit.Armour.Any(a => !a.Name.Contains(
                    "Skysteel", StringComparison.OrdinalIgnoreCase)))
            {
                return Say(
                    $"    the armour is {string.Join(", ", kit.Armour.Select(a => a.Name))}"
                );
            }

            // The four armour pieces must each fill a different slot.
            if (kit.Armour.Select(a => a.Slot).Distinct().Count() != 4)
            {
                return Say("    two pieces for one slot");
            }

            if (kit.Sword == null
                || !string.Equals(kit.Sword.Name, "god skimmy", StringComparison.OrdinalIgnoreCase))
            {
                return Say($"    the sword is {kit.Sword?.Name}");
            }

            // A boss carries the heaviest musket there is - never a pistol,
            // never anything of the name.
            if (kit.Musket == null)
            {
                return Say("    no musket");
            }

            // This uses the same filter as the musket check below. Any non-pistol musket that does
            // more damage than the chosen one fails the kit.
            List<ItemDefinition> stronger = items.Weapons
                .Where(i => i.Archetype == Archetype.Musket
                    && !Guns.IsPistol(i)
                    && !i.Name.Contains("pistol", StringComparison.OrdinalIgnoreCase)
                    && i.Stat(StatKind.Damage) > kit.Musket.Stat(StatKind.Damage))
                .ToList();
            if (stronger.Count > 0)
            {
                return Say(
                    $"    {stronger[0].Name} shoots heavier than {kit.Musket.Name}"
                );
            }

            if (Guns.IsPistol(kit.Musket) || kit.Musket.Name.Contains("pistol", StringComparison.OrdinalIgnoreCase))
            {
                return Say($"    {kit.Musket.Name} is a pistol");
            }

            if (kit.Shot?.Ammo != AmmoKind.Bullet)
            {
                return Say("    no lead balls");
            }

            return true;
        }
    }
}
