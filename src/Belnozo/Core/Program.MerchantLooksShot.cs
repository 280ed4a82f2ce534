/*
 * Renders merchant villagers in a grid to a PNG and prints a summary to the console. Run loads the
 * item, mob, NPC-type and hairstyle data, then spawns one villager per requested slot by cycling
 * through the merchant types. It fits a camera to the grid and draws each villager's rig. While
 * the rig draws, a temporary static observer sends its voxel meshes into a software raster, and a
 * UI renderer collects the labels. Both go to UiShot.Write together, and try/finally clears the
 * observer after every rig.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// <c>merchants &lt;out.png&gt; [count]</c> — one figure for each merchant look, in rows of six facing
/// the camera. Each is labelled with its name, its gender and its type, so the looks can be compared.
/// </summary>
internal static class MerchantLooksShot
{
    private const int Width = 1920, Height = 1080;

    public static int Run(string[] args)
    {
        string output = args.Length > 1 ? args[1] : "merchants.png";
        // A missing or non-numeric count gives 12, and any other value is clamped to 1..16, so
        // "40" becomes 16.
        int requested = args.Length > 2 && int.TryParse(args[2], out int n) ? Math.Clamp(n, 1, 16) : 12;

        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var npcTypes = new NpcTypeDatabase(Paths.NpcTypes);
        // Without the NPC-type directory the library stays empty, so no merchants are found and
        // Run returns 1.
        if (Directory.Exists(Paths.NpcTypes)) npcTypes.Load();
        Hairstyles.Load(Paths.Hairstyles);

        // Every merchant type in the library, in order of id, paired with a generated name.
        const int SeedA = 1000, SeedB = -500;
        // Ordinal ordering by id keeps the order of the type cycle the same under any culture.
        var merchants = npcTypes.All.Where(t => t.Merchant.Kind != MerchantKind.None)
                                    .OrderBy(t => t.Id, StringComparer.Ordinal).ToList();
        if (merchants.Count == 0)
        {
            Console.WriteLine($"No merchant types in the library.");
            return 1;
        }
        var spawner = new VillagerSpawner(new TerrainGenerator(20260821), items, mobs, npcTypes);
        float columnStep = Step(1.15f), rowStep = Step(2.6f);
        // Ceiling division: 7 requested gives 2 rows and 6 columns, while 4 gives 1 row of 4.
        int rows = (requested + 6 - 1) / 6, cols = Math.Min(requested, 6);
        var people = new List<Villager>();
        for (int i = 0; i < requested; i++)
        {
            // When more are requested than there are types, the types repeat. The sector and
            // district pair still differs per index.
            var type = merchants[i % merchants.Count];
            (int sector, int district) = (SeedA + i * 977, SeedB + i * 613);
            // Rows of six, each row centred.
            var feet = new System.Numerics.Vector3((i % 6 - (cols - 1) * 0.5f) * columnStep,
                                                   -(i / 6) * rowStep, 0f);
            // With 6 columns, index 0 stands at x = -2.5 column steps; each later row drops one
            // row step on y.
            people.Add(spawner.PersonFor(type, (sector, district), "Ashford", feet, (float)(Math.PI / 2)));
        }

        var camera = new Camera { Yaw = -(float)(Math.PI / 2), Pitch = 0f, AspectRatio = 16f / 9f };
        // Converts half the vertical FOV (degrees times π/360) to a horizontal half-angle with
        // tan(h) = tan(v) · aspect.
        float halfHFov = MathF.Atan(MathF.Tan(camera.FovDegrees * MathF.PI / 360f) * camera.AspectRatio);
        float blockZ = (rows - 1) * rowStep + Villager.Height + Step(0.8f);
        // The camera distance is the larger of two values: the one that fits half the grid width
        // plus margin, and the one that fits half the block height.
        float want = System.MathF.Max((cols * columnStep * 0.5f + Step(0.4f)) / MathF.Tan(halfHFov),
                                      blockZ * 0.5f / MathF.Tan(camera.FovDegrees * MathF.PI / 360f));
        // Starts just above the first row's feet and lowers by half the rows' span to centre
        // vertically, then backs off 10% past the fitted distance.
        camera.Position = new System.Numerics.Vector3(
            0f, Step(0.95f) - (rows - 1) * rowStep * 0.5f, want * 1.10f);

        var soft = new SoftRaster(Width, Height);
        var viewProjection = camera.ViewProjection;
        // Observe shares this and reads it, so it is set for each person before that rig is drawn.
        System.Numerics.Vector3 toViewer;
        System.Numerics.Vector3 Screen(System.Numerics.Vector3 world)
        {
            var clip = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(world, 1f), viewProjection);
            // Clamping W keeps the divide away from zero. W is returned as Z for depth.
            float w = MathF.Max(clip.W, 0.0001f);
            return new System.Numerics.Vector3((clip.X / w * 0.5f + 0.5f) * Width,
                                               (1f - (clip.Y / w * 0.5f + 0.5f)) * Height, clip.W);
        }
        void Observe(VoxelModel model, System.Numerics.Vector3 at, System.Numerics.Matrix4x4 matrix)
        {
            // Models without a mesh are skipped.
            if (model.Mesh is { } mesh)
                soft.Mesh(mesh, matrix, at, Screen, toViewer, block => Blocks.Palette[block], System.Numerics.Vector3.Zero, 0f);
        }

        // A dusk gradient behind them.
        for (int y = 0; y < Height; y++)
            soft.Rect(0, y, Width, y + 1, System.Numerics.Vector3.Lerp(
                new System.Numerics.Vector3(0.20f, 0.24f, 0.30f), new System.Numerics.Vector3(0.10f, 0.12f, 0.15f),
                y / (float)Height));

        var writer = new UiRenderer();
        writer.Begin(Width, Height);
        foreach (Villager person in people)
        {
            var rig = CharacterRig.Headless(Villager.Height, AvatarOf(person, mobs), dressed: true);
            CharacterState state = SceneRenderer.StateOf(person, rig);
            // Points from the villager's mid-height to the camera.
            toViewer = System.Numerics.Vector3.Normalize(
                camera.Position - (person.Feet + new System.Numerics.Vector3(0f, Villager.Height * 0.5f, 0f)));

            // The finally clears the hook even if Draw throws, so later model draws are not
            // rasterised here.
            VoxelModel.DrawObserver = Observe;
            try { rig.Draw(shader: null, state, person.Equipment, holdingItem: false); }
            finally { VoxelModel.DrawObserver = null; }

            // Labels hang 14 and 28 pixels below the projected feet.
            System.Numerics.Vector3 label = Screen(person.Feet);
            string gender = person.Gender == Gender.Female ? "WOMAN" : "MAN";
            writer.TextCentred(label.X, label.Y + 14, 1, Widgets.White, person.Name.ToUpperInvariant());
            writer.TextCentred(label.X, label.Y + 28, 1, Widgets.Dim,
                $"{gender} - {(person.Type?.Name ?? person.TypeId).ToUpperInvariant()}");
        }
        writer.TextShadowed(24, 24, 2, Widgets.White, "THE MERCHANTS - EACH A PERSON OF THEIR OWN");

        UiShot.Write(writer, Width, Height, output, soft.Rgb);
        Console.WriteLine($"Wrote {output}: {people.Count} merchants, {people.Count(p => p.Gender == Gender.Female)} women.");
        foreach (Villager p in people) Console.WriteLine($"  {p.Name,-22} {p.TypeId,-18} {p.AvatarKey}");
        return 0;
    }

    /// <summary>
    /// Sizes in this file are converted to voxels through WorldScale.
    /// </summary>
    private static float Step(float voxels) => WorldScale.ToVoxels(voxels);

    /// <summary>The body for a villager's avatar key: a merchant look restyles its mob, an <c>npc:</c> key
    /// uses its mob as it is, and anything else falls back to the type's own body.</summary>
    private static VillagerBodies.Avatar AvatarOf(Villager person, MobDatabase mobs)
    {
        // A merchant look is its mob, restyled.
        if (MerchantLooks.TryParse(person.AvatarKey, out string styleKey, out MerchantLooks.Look look)
            && mobs.Find(styleKey) is { Cells.Count: > 0 } style)
        {
            // Reached only when the key parses as a look and its mob has cells; otherwise the next
            // case is tried.
            Items.MobBlueprint restyled = MerchantLooks.Restyle(style, look);
            return VillagerBodies.FromCells(person.AvatarKey, MobDatabase.AvatarCells(restyled), Hairstyles.WornBy(restyled));
        }
        // Removes the four-character "npc:" prefix to get the mob key.
        if (person.AvatarKey.StartsWith("npc:", StringComparison.Ordinal)
            && mobs.Find(person.AvatarKey.Substring(4)) is { Cells.Count: > 0 } wanted)
            return VillagerBodies.FromCells(person.AvatarKey, MobDatabase.AvatarCells(wanted), Hairstyles.WornBy(wanted));
        // Also reached when a look or npc: key names no mob with cells.
        return VillagerBodies.For(person.TypeId);
    }
}
