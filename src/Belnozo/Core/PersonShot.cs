using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

// Headless view of PEOPLE and their kit: every voxel designer authors a person, and this shows what
// each one actually DRESSES into - the authored blueprint with its armour on. Computed, not enabled:
// after changing how a design or the overlay draws, run this rather than predict.
internal static class PersonShot
{
    private const int Width = 1920, Height = 1080;
    private static Matrix4x4 viewProjection;
    private static SoftRaster raster = null!;

    // Object space -> pixel, top-left origin (viewport convention).
    private static Vector3 Project(Vector3 point)
    {
        var clip = Vector4.Transform(new Vector4(point, 1), viewProjection);
        // Clamping W keeps the divide finite for points at or behind the camera plane; such points
        // land far off screen instead of flipping sign.
        float w = MathF.Max(clip.W, 0.0001f);
        return new Vector3((clip.X / w * 0.5f + 0.5f) * Width,
            (1 - (clip.Y / w * 0.5f + 0.5f)) * Height, clip.W);
    }

    public static int Run(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Belnozo --personshot <out.png> [--views front,three,side,back] " +
                "[--zoom N] [--weapon] <design id>[@size] ...");
            return 1;
        }

        string output = args[1];
        var views = new List<string> { "front", "three" };
        float zoom = 1f;
        bool withWeapon = false;
        var peopleToShow = new List<(string id, float size)>();
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--weapon") { withWeapon = true; continue; }
            // A --zoom whose value fails to parse has still consumed that argument, and the flag
            // itself then falls through to be read as a design id.
            if (args[i] == "--zoom" && i + 1 < args.Length
                && float.TryParse(args[++i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float z))
            {
                // The floor of 0.2 caps how far the camera can back away, at five times the fitted
                // distance.
                zoom = MathF.Max(0.2f, z);
                continue;
            }
            if (args[i] == "--views" && i + 1 < args.Length)
            {
                views = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                continue;
            }
            // `id@size` shows the same person at a larger build, clamped to 1-4.
            string id = args[i];
            float size = 1;
            int at = id.IndexOf('@');
            // An '@' at index 0 or an unparsable size keeps the whole argument, '@' included, as
            // the id, which then fails the lookup below.
            if (at > 0 && float.TryParse(id.Substring(at + 1), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float scale))
            {
                size = Math.Clamp(scale, 1f, 4f);
                id = id[..at];
            }
            peopleToShow.Add((id, size));
        }

        if (peopleToShow.Count == 0)
        {
            Console.WriteLine("--personshot: no person design given.");
            return 1;
        }

        // No window: this reads the authored files and dresses them, no GL.
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        Hairstyles.Load(Paths.Hairstyles);

        var people = new List<(MobBlueprint mob, float size, Equipment gear, int cells)>();
        foreach (var (id, size) in peopleToShow)
        {
            var mob = mobs.Find(id);
            if (mob is null || !mob.IsNpc)
            {
                Console.WriteLine($"--personshot: no person design '{id}'.");
                return 1;
            }
            var gear = new Equipment();
            // The authored blueprint, dressed in its armour.
            MobDatabase.Dress(gear, mob, items);
            // Armour ids that resolve to no item are dropped by OfType rather than failing; the
            // count covers forge cells only.
            int cells = mob.ArmourItemIds.Select(items.Find).OfType<ItemDefinition>()
                .Sum(i => i.ArmourForge?.Cells.Count ?? 0);
            people.Add((mob, size, gear, cells));
        }

        // SIZED TO FIT, nobody overlapping: every person stands side by side and the camera backs
        // off until the widest view of all of them fits.
        float laid = people.Sum(p => PeopleWidth(p.size)) * views.Count;
        float tallest = people.Max(p => p.size) * Villager.Height;

        var camera = new Camera { Yaw = -MathF.PI / 2, Pitch = 0, AspectRatio = Width / (float)Height };
        // Horizontal half-angle from the vertical FOV: tan(h) = tan(v/2) * aspect.
        float halfFov = MathF.Atan(MathF.Tan(camera.FovDegrees * MathF.PI / 360) * camera.AspectRatio);
        float standing = tallest + WorldScale.ToVoxels(0.8f);
        // The farther of the distances that fit the whole row across and the tallest person plus
        // headroom top to bottom, padded by five percent.
        float distance = 1.05f * MathF.Max(
            (laid * 0.5f + WorldScale.ToVoxels(0.3f)) / MathF.Tan(halfFov),
            standing * 0.5f / MathF.Tan(camera.FovDegrees * MathF.PI / 360));
        // Aimed at mid height of the tallest person; zoom above 1 moves closer and may crop the
        // outer slots.
        camera.Position = new Vector3(0, tallest * 0.5f, distance / zoom);
        viewProjection = camera.ViewProjection;

        raster = new SoftRaster(Width, Height);
        // One-pixel rows blend a lighter top into a darker bottom to form the backdrop.
        for (int y = 0; y < Height; y++)
            raster.Rect(0, y, Width, y + 1, Vector3.Lerp(new Vector3(0.62f, 0.60f, 0.56f), new Vector3(0.40f, 0.39f, 0.37f), y / 1080f));

        var ui = new UiRenderer();
        ui.Begin(Width, Height);

        // Left to right, every sheet down the same line, so one frame compares them.
        float x = -laid * 0.5f;
        foreach (var (mob, size, gear, cells) in people)
        foreach (var view in views)
        {
            // Yaw is measured from the camera's own yaw of -PI/2, so PI/2 faces the viewer;
            // "three" turns a further 0.75 radians. An unknown view name falls back to front.
            float yaw = view switch
            {
                "three" => MathF.PI / 2 + 0.75f,
                "side" => MathF.PI,
                "back" => MathF.PI * 1.5f,
                _ => MathF.PI / 2,
            };
            float width = PeopleWidth(size);
            var at = new Vector3(x + width * 0.5f, 0, 0);
            x += width;

            var avatar = VillagerBodies.FromCells("npc:" + mob.Id,
                MobDatabase.AvatarCells(mob), Hairstyles.WornBy(mob));
            var rig = CharacterRig.Headless(Villager.Height, avatar, dressed: true);
            var state = new CharacterState(at, yaw, 0, 0, 0, false, 0, SwingStyle.Stab, 0, false,
                null, 0, 0, 0, false, CharacterRig.ChestBulgeOf(gear, Villager.Height), 0,
                RidePose.None, 0, 0, default, 0, 0, SheathSlot.None, false, 0, size, false, 0,
                Repose.Standing, 0, default, false, default, false, 1f, false);

            // Every voxel model the rig draws is caught here and rasterised, lit towards the viewer.
            var toViewer = Vector3.Normalize(camera.Position - (at + new Vector3(0, Villager.Height * 0.5f * size, 0)));
            // The observer is static, so it is reset in finally; a throwing draw would otherwise
            // leave later drawing feeding this raster.
            VoxelModel.DrawObserver = (model, pos, matrix) =>
            {
                var mesh = model.Mesh;
                if (mesh != null)
                    raster.Mesh(mesh, matrix, pos, Project, toViewer, block => World.Blocks.Palette[block]);
            };
            try
            {
                rig.Draw(null, state, gear, false);
                // `--weapon`: also draw the main-hand weapon where the rig holds it.
                if (withWeapon)
                {
                    var item = gear.MainHand;
                    if (item != null)
                    {
                        var weapon = HeadlessModels.Weapon(item);
                        weapon.DrawWithMatrix(null, at, rig.HeldItemTransform(weapon, state, true,
                            RangedHold.ItemScaleFor(item), CharacterRig.HeldStyle.Standard));
                    }
                }
            }
            finally { VoxelModel.DrawObserver = null; }

            // The label anchors at each person's mid height, so it sits across the body rather
            // than below the feet.
            var screen = Project(at + new Vector3(0, Villager.Height * 0.5f * size, 0));
            ui.TextCentred(screen.X, screen.Y + 14, 1, Widgets.White,
                mob.Name.ToUpperInvariant() + (size > 1 ? $" x{size:0.0#}" : "") + " - " + view.ToUpperInvariant());
            ui.TextCentred(screen.X, screen.Y + 28, 1, Widgets.Dim,
                $"{cells} ARMOUR CELLS");
        }

        UiShot.Write(ui, Width, Height, output, raster.Rgb);
        Console.WriteLine($"Wrote {output}: {people.Count} people, {views.Count} views.");
        foreach (var (mob, size, _, cells) in people)
            Console.WriteLine($"  {mob.Id,-22} {mob.ArmourItemIds.Count} pieces, {cells} cells, weapon {mob.WeaponItemId}");
        return 0;
    }

    // Horizontal room one person takes in the line-up: 1.5 m, widened with a larger build.
    internal static float PeopleWidth(float size) =>
        WorldScale.ToVoxels(1.5f * MathF.Max(1f, size));

}
