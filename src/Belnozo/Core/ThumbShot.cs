/*
 * Renders item thumbnails in a hidden OpenGL 3.3 core window and writes comparison sheets, checks
 * and screenshots as PNG files to a folder. Run reads the arguments and loads items from a
 * temporary copy of the item JSON files. The window's Load handler then builds the shader, vehicle
 * and asset databases and the scene and thumbnail renderers, and calls the requested builders in a
 * fixed order before closing the window. Sheets are composed in CPU memory on a SoftRaster, where
 * the Blit helpers copy or alpha-blend tiles into its RGB buffer; screen captures instead draw the
 * real UI into an offscreen framebuffer and pump the thumbnail service until it settles. Builders
 * that turn items change the shared thumbs.Look and restore it afterwards.
 */
using System.Diagnostics;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using GL = Silk.NET.OpenGL.GL;

namespace Belnozo.Core;

internal static class ThumbShot
{
    /// <summary>
    /// Sheet colours as RGB in the 0 to 1 range: Well fills each tile's cell, Backdrop the whole
    /// sheet, Ivory the headers and Muted the labels.
    /// </summary>
    private static readonly Vector3 Well = new(0.11f, 0.098f, 0.082f);
    private static readonly Vector3 Backdrop = new(0.153f, 0.133f, 0.110f);
    private static readonly Vector3 Ivory = new(0.933f, 0.914f, 0.859f);
    private static readonly Vector3 Muted = new(0.769f, 0.737f, 0.675f);
    /// <summary>
    /// args[0] is not read. args[1] is the output folder, args[2] the armour id and args[3] the
    /// weapon id, each taken only when present and not a flag. The other switches are matched
    /// anywhere in args as exact words. For example, "x out iron_cuirass flint_spear sweep" writes
    /// to "out" with those two items and adds the sweep sheet. Returns 1 unless Make finishes;
    /// after that, a failed check sets it back to 1.
    /// </summary>
    public static int Run(string[] args)
    {
        string folder = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : ".";
        string armourId = args.Length > 2 && args[2] != "sweep" ? args[2] : "steel_cuirass";
        string weaponId = args.Length > 3 && args[3] != "sweep" ? args[3] : "copper_bladed_sword";
        bool armourSweep = args.Contains("armours");
        bool sweep = args.Contains("sweep");
        bool gallery = args.Contains("gallery");
        bool bag = args.Contains("bag");
        bool checks = args.Contains("checks");
        bool journal = args.Contains("journal");
        // Only the first "pick:" argument counts, e.g. "pick:flint_spear,asset:oak_chair"; an
        // empty string means no candidates sheet is drawn.
        string pick = args.FirstOrDefault(a => a.StartsWith("pick:", StringComparison.Ordinal)) ?? "";
        Directory.CreateDirectory(folder);

        // Load the items from a private copy of the item files.
        string proof = Path.Combine(Path.GetTempPath(), "belnozo_thumbshot_" + Guid.NewGuid().ToString("N"));
        // The folder name carries a new GUID, so each run copies into a folder of its own.
        Directory.CreateDirectory(proof);
        foreach (string file in Directory.GetFiles(Path.Combine(Paths.ContentRoot, "items"), "*.json"))
        {
            File.Copy(file, Path.Combine(proof, Path.GetFileName(file)), overwrite: true);
        }
        var items = new ItemDatabase(proof);
        items.Load();
        // Removing the copy is best effort: an IOException is swallowed and leaves the folder in
        // the temp directory.
        try { Directory.Delete(proof, recursive: true); } catch (IOException) { }
        // Require throws for an unknown id, so a bad armour or weapon id ends Run before any
        // window is created.
        ItemDefinition armour = Require(armourId);
        ItemDefinition weapon = Require(weaponId);
        var options = WindowOptions.Default;
        // The window is never shown; it exists to provide a GL context. Captures use their own
        // 1920 by 1080 targets.
        options.IsVisible = false;
        options.Size = new Vector2D<int>(1920, 1200);
        options.API = new(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default, new(3, 3));
        IWindow window = Window.Create(options);
        int exit;
        try
        {
            // Stays 1 if the Load handler fails before Make returns.
            exit = 1;
            // Everything that needs GL runs here, because the context exists only once the window
            // has loaded. The handler closes the window at the end, which lets window.Run return.
            window.Load += delegate
            {
                GL gl = window.CreateOpenGL();
                var shader = new ShaderProgram(gl,
                    Path.Combine(Paths.Shaders, "voxel.vert"),
                    Path.Combine(Paths.Shaders, "voxel.frag"));
                var machines = new VehicleDatabase(Paths.Vehicles);
                machines.Load();
                // By design id first, then the machine kind a name stands for,
                // then nothing.
                VehicleDatabase.Resolve = name => name.Length == 0
                    ? null
                    : machines.Find(name)
                      ?? (Enum.TryParse(name, ignoreCase: true, out VehicleKind k) ? machines.ForKind(k) : null);
                // ItemIcon is configured through static members, so the vehicle and asset
                // databases must be set before any icon or tile is drawn.
                ItemIcon.Machines = machines;
                // The same pieces the slots fit, by design id, so the tile
                // and the slot read one place.
                var designs = new AssetDatabase(Paths.AssetDesigns);
                designs.Load();
                ItemIcon.Pieces = designs;
                // Runs after designs.Load so the item database can add entries for the loaded
                // asset designs.
                items.EnsureAssetItems(designs);

                var scene = new SceneRenderer(gl, shader) { Machines = machines };
                var thumbs = new ItemThumbnailRenderer(gl, shader, scene);
                // Any exception from a builder is printed, not rethrown, so the window still
                // closes. exit keeps whatever value it held at that point.
                try
                {
                    // The three extra armours and weapons fill the bag mock-up. A missing one
                    // throws inside the handler and leaves exit at 1.
                    exit = Make(thumbs, folder, armour, weapon,
                        new[] { Require("iron_cuirass"), Require("leather_jerkin"), Require("gambeson_coat") },
                        new[] { Require("flint_spear"), Require("copper_bearded_axe"), Require("copper_nocked_bow") },
                        sweep);
                    if (armourSweep) ArmourSweep(thumbs, folder, items);
                    // The gallery gets clones of every library item, so whatever it draws leaves
                    // the database's definitions as they were.
                    if (gallery) Gallery(thumbs, folder, items.All.Select(i => i.Clone()).ToList());
                    // The bag and the journal each get a fresh service wrapping the same renderer.
                    if (bag) RealBag(gl, new Rendering.ItemThumbnailService(thumbs), folder, items);
                    if (checks && Checks(gl, thumbs, items, folder) != 0) exit = 1;
                    if (journal) RealJournal(gl, new Rendering.ItemThumbnailService(thumbs), folder, scene, shader, thumbs);
                    // The ids after "pick:" are split on commas; blanks are dropped and spaces are
                    // trimmed.
                    if (pick.Length > 0) Candidates(thumbs, folder, items,
                        pick["pick:".Length..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"thumbshot failed: {exception}");
                }
                window.Close();
            };
            // Blocks until the Load handler calls Close, so exit holds its final value when Run
            // returns.
            window.Run();
            return exit;
        }
        finally
        {
            window?.Dispose();
        }

        // Hands back a clone of the found item and throws InvalidOperationException for an unknown
        // id.
        ItemDefinition Require(string id) => items.Find(id)?.Clone()
            ?? throw new InvalidOperationException($"no item '{id}' in content/items");
    }

    /// <summary>Checks on the thumbnail renderer: a tile does not depend on
    /// what was drawn before it, each asset design gives its own picture, a
    /// blade with an effect is drawn the same every time, and a draw that
    /// throws leaves the framebuffer and viewport alone. Prints the cost of a
    /// draw and returns the number of failed checks.</summary>
    private static int Checks(GL gl, ItemThumbnailRenderer thumbs, ItemDatabase items, string folder)
    {
        int failures = 0;

        // Returns the fraction of pixels where any of R, G, B or A differs by more than 12. For a
        // 96 by 96 tile (9216 pixels), the 0.001 limit lets at most 9 pixels differ. Both arrays
        // must have the same length.
        static float Different(byte[] x, byte[] y)
        {
            int n = 0;
            for (int i = 0; i < x.Length; i += 4)
            {
                if (Math.Abs(x[i] - y[i]) > 12 || Math.Abs(x[i + 1] - y[i + 1]) > 12
                    || Math.Abs(x[i + 2] - y[i + 2]) > 12 || Math.Abs(x[i + 3] - y[i + 3]) > 12) n++;
            }
            return n / (float)(x.Length / 4);
        }

        // A sword painted in one colour, drawn to change the renderer's state
        // between two draws of the same coin.
        static ItemDefinition Probe(string colour)
        {
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "palette_probe";
            sword.Visual.Primary = sword.Visual.Secondary = sword.Visual.Accent = colour;
            return sword;
        }

        ItemDefinition minted = Belnozo.Items.Coins.Mint();
        // Red sword, coin, green sword, coin: if the renderer carried state from one draw to the
        // next, the two coin tiles would differ.
        thumbs.Render(Probe("#FF0000"), 32, 0.07f);
        byte[] coin = thumbs.Render(minted, 96, 0.07f);
        thumbs.Render(Probe("#00FF00"), 32, 0.07f);
        byte[] after = thumbs.Render(minted, 96, 0.07f);
        Assert("a coin is the same picture whatever was drawn before it",
               Different(coin, after) < 0.001f, $"{Different(coin, after):P1} of its pixels differ");

        // And it is still a coin.
        long gr = 0, gg = 0, gb = 0, gn = 0;
        // Averages only pixels with alpha above 200. Comparing the sums is the same as comparing
        // the means, so a mean of (200,160,80) passes: 200 > 120 and 160 > 96.
        for (int i = 0; i < coin.Length; i += 4)
        {
            if (coin[i + 3] <= 200) continue;
            gr += coin[i]; gg += coin[i + 1]; gb += coin[i + 2]; gn++;
        }
        Assert("and it is gold", gn > 0 && gr > gb * 1.5 && gg > gb * 1.2,
               gn == 0 ? "nothing was drawn" : $"mean colour ({gr / gn},{gg / gn},{gb / gn})");

        // Each design yields its own picture, and an unknown one falls back
        // to the crate.
        byte[] chair = Piece("oak_chair");
        byte[] bed = Piece("bed_double");
        byte[] fallback = Piece("no_such_piece_in_the_library");
        Assert("a chair is not a bed", Different(chair, bed) > 0.02f, $"{Different(chair, bed):P1} differ");
        Assert("a chair is not the crate", Different(chair, fallback) > 0.02f, $"{Different(chair, fallback):P1} differ");
        Assert("a bed is not the crate", Different(bed, fallback) > 0.02f, $"{Different(bed, fallback):P1} differ");

        // A blade with a visual effect gives the same tile whenever it is
        // drawn, and the same tile as the blade without the effect.
        ItemDefinition? swordish = items.Find("forged_sword_9")?.Clone();
        if (swordish != null && swordish.VisualEffect != WeaponEffect.None)
        {
            byte[] a1 = thumbs.Render(swordish, 96, 0.07f);
            // The pause gives any time-driven effect 0.9 s to move the blade between the two
            // draws.
            Thread.Sleep(900);
            byte[] a2 = thumbs.Render(swordish, 96, 0.07f);
            var stock = swordish.Clone();
            stock.VisualEffect = WeaponEffect.None;
            byte[] bare = thumbs.Render(stock, 96, 0.07f);
            Assert("a blade with a visual effect is the same picture whenever it is drawn",
                   Different(a1, a2) < 0.001f, $"{Different(a1, a2):P2} of its pixels moved in 0.9 s");
            Assert("and it is the assembled blade", Different(a1, bare) < 0.01f,
                   $"{Different(a1, bare):P2} differ from the blade with no effect");
        }
        else
        {
            // A missing or plain forged_sword_9 counts as a failed check, not a skipped one.
            Assert("the effect sword is in the library", false, "forged_sword_9 is missing or has no effect");
        }

        // Records the draw framebuffer and viewport, then forces a throwing draw with a null item.
        // Only NullReferenceException is caught; any other exception leaves Checks and reaches
        // Run's handler.
        gl.GetInteger((GetPName)GLEnum.DrawFramebufferBinding, out int window);
        var viewport = new int[4];
        gl.GetInteger(GetPName.Viewport, viewport);
        try { thumbs.Render(null!, 32, 0.07f); } catch (NullReferenceException) { }
        gl.GetInteger((GetPName)GLEnum.DrawFramebufferBinding, out int after2);
        var viewport2 = new int[4];
        gl.GetInteger(GetPName.Viewport, viewport2);
        Assert("a draw that throws leaves the framebuffer and viewport as it found them",
               after2 == window && viewport2.SequenceEqual(viewport),
               $"framebuffer {window} -> {after2}, viewport {string.Join(",", viewport)} -> {string.Join(",", viewport2)}");

        // The cost, counted over the first twenty-four weapons and pieces of
        // armour: the GL half of a new tile.
        var cost = items.All.Where(i => i.Category is ItemCategory.Weapon or ItemCategory.Armour)
            .Take(24).Select(i => i.Clone()).ToList();
        var elapsed = new List<double>();
        foreach (ItemDefinition i in cost)
        {
            Stopwatch clock = Stopwatch.StartNew();
            thumbs.Draw(i);
            elapsed.Add(clock.Elapsed.TotalMilliseconds);
        }
        if (elapsed.Count > 0)
        {
            Console.WriteLine(
                $"  cost  the GL half of a thumbnail, {elapsed.Count} weapons and armour: " +
                $"mean {elapsed.Average():F1} ms, worst {elapsed.Max():F1} ms " +
                "(the first draw of each bakes its model)");
        }

        Console.WriteLine(failures == 0 ? "All thumbshot checks passed." : $"{failures} thumbshot check(s) FAILED.");
        return failures;

        // Prints one line per check and increments the failures count that Checks returns.
        void Assert(string what, bool ok, string detail = "")
        {
            Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what + (ok ? "" : " - " + detail));
            if (!ok) failures++;
        }

        // Uses the design id as both the asset and the name.
        byte[] Piece(string asset)
            => thumbs.Render(ItemDefinition.NewAsset(asset, asset), 96, 0.07f);
    }

    /// <summary>Each piece of armour at eight turns, one row per piece, on
    /// one sheet per pitch.</summary>
    private static void ArmourSweep(ItemThumbnailRenderer thumbs, string folder, ItemDatabase items)
    {
        // One row per plate, to read the eight views of each side by side.
        string[] pieces = { "leather_cap", "iron_helm", "leather_jerkin", "iron_cuirass", "leather_leggings", "iron_greaves", "leather_boots", "iron_boots" };
        // Offsets in radians added to a base yaw of -π/2, giving eight columns per piece. The
        // sheet is 8 + 8 × 128 = 1032 pixels wide and 8 + 8 × 140 = 1128 tall.
        float[] reads = { 0f, 0.4f, 0.8f, 1.2f, 1.6f, 2f, -0.4f, -0.8f };
        // Flat and lifted.
        foreach (float pitch in new[] { 0f, 0.35f })
        {
            var metal = new SoftRaster(8 + reads.Length * 128, 8 + pieces.Length * 140);
            metal.Fill(Backdrop);
            // The look is saved, changed per cell with a with-expression, and restored after each
            // sheet, so later builders start from the same look.
            ThumbnailLook armourLook = thumbs.Look;
            for (int r = 0; r < pieces.Length; r++)
                for (int s = 0; s < reads.Length; s++)
                {
                    var d = items.Find(pieces[r])?.Clone();
                    // A piece missing from the library leaves its cell as bare backdrop, with no
                    // well and no label.
                    if (d == null) continue;
                    thumbs.Look = armourLook with { ArmourYaw = -MathF.PI / 2 + reads[s], ArmourPitch = pitch };
                    int x = 8 + s * 128, y = 8 + r * 140;
                    metal.Rect(x, y, x + 120, y + 120, Well);
                    BlitRgba(metal, x, y, thumbs.Render(d, 120, 0.07f), 120);
                    metal.Text(x, y + 120 + 2, $"{pieces[r].ToUpperInvariant()} {reads[s]:0.0}", 1, Muted);
                }
            thumbs.Look = armourLook;
            // The file name carries the pitch times 100, truncated to an integer, so the flat and
            // lifted sheets get separate names.
            string path = Path.Combine(folder, $"thumb_armours_pitch{(int)(pitch * 100)}.png");
            PngFile.Write(path, metal.Width, metal.Height, metal.Rgb);
            Console.WriteLine($"Wrote {path}.");
        }
    }

    /// <summary>The old flat icon of a thing, painted over the well colour.</summary>
    private static byte[] OldIcon(ItemDefinition item, int size)
    {
        // Paints the 2D icon through a CPU UiRenderer onto a square already filled with the well
        // colour. It returns RGB, which Blit copies with no blending.
        var icon = new UiRenderer();
        icon.Begin(size, size);
        // For a 288 tile the inset is floor(20.16) = 20, so the icon is 248 pixels wide.
        float inset = MathF.Floor(size * 0.07f);
        ItemIcon.Draw(icon, inset, inset, size - inset * 2, item);
        var fill = new byte[size * size * 3];
        for (int i = 0; i < size * size; i++)
        {
            // The byte casts truncate, so the fill is (28,24,20).
            fill[i * 3] = (byte)(Well.X * 255);
            fill[i * 3 + 1] = (byte)(Well.Y * 255);
            fill[i * 3 + 2] = (byte)(Well.Z * 255);
        }
        return UiShot.Paint(icon, size, size, fill);
    }

    /// <summary>
    /// Copies a square of RGB rows straight into the target. There is no clipping, so the square
    /// must lie fully inside the target.
    /// </summary>
    private static void Blit(SoftRaster target, int x, int y, byte[] rgb, int size)
    {
        for (int row = 0; row < size; row++)
            System.Buffer.BlockCopy(rgb, row * size * 3, target.Rgb,
                                    ((y + row) * target.Width + x) * 3, size * 3);
    }

    /// <summary>
    /// Blends RGBA over the target's RGB by alpha, truncating the result. A target value of 40
    /// under a source value of 240 with alpha 128 gives 40 × 0.498 + 240 × 0.502 ≈ 140. There is no
    /// clipping.
    /// </summary>
    private static void BlitRgba(SoftRaster target, int x, int y, byte[] rgba, int size)
    {
        for (int row = 0; row < size; row++)
        for (int col = 0; col < size; col++)
        {
            int s = (row * size + col) * 4;
            int d = ((y + row) * target.Width + x + col) * 3;
            float a = rgba[s + 3] / 255f;
            target.Rgb[d] = (byte)(target.Rgb[d] * (1 - a) + rgba[s] * a);
            target.Rgb[d + 1] = (byte)(target.Rgb[d + 1] * (1 - a) + rgba[s + 1] * a);
            target.Rgb[d + 2] = (byte)(target.Rgb[d + 2] * (1 - a) + rgba[s + 2] * a);
        }
    }

    /// <summary>Mean-reduces an RGBA tile onto a cell: the tile's picture at
    /// exactly the slot's own size, not wherever a PNG reader resamples it.</summary>
    private static void BlitRaw(SoftRaster target, int x, int y, byte[] rgba, int sourceSize, int size)
    {
        // Uses integer division: 512 onto 288 gives a block of 1, so each cell pixel takes one
        // source pixel at row × 512 / 288 and nothing is averaged. 1024 onto 256 would give a
        // block of 4 by 4.
        int block = Math.Max(1, sourceSize / size);
        for (int row = 0; row < size; row++)
        for (int col = 0; col < size; col++)
        {
            float r = 0, g = 0, b = 0, weight = 0;
            for (int dy = 0; dy < block; dy++)
            for (int dx = 0; dx < block; dx++)
            {
                int s = (((row * sourceSize / size + dy) * sourceSize)
                         + col * sourceSize / size + dx) * 4;
                // Samples that fall past the end of the buffer are skipped rather than read.
                if (s + 3 >= rgba.Length) continue;
                float a = rgba[s + 3] / 255f;
                r += rgba[s] * a; g += rgba[s + 1] * a; b += rgba[s + 2] * a;
                weight += a;
            }
            // Colour is the alpha-weighted mean of the block; coverage is the mean alpha. With a 2
            // by 2 block holding two opaque pixels and two clear ones, coverage is 0.5 and the
            // colour is the mean of the two opaque pixels.
            float covered = weight / (block * block);
            int d = ((y + row) * target.Width + x + col) * 3;
            // A block with no coverage leaves the target pixel untouched. This also keeps the
            // division by weight from reaching zero.
            if (weight <= 0) continue;
            target.Rgb[d] = (byte)(target.Rgb[d] * (1 - covered) + r / weight * covered);
            target.Rgb[d + 1] = (byte)(target.Rgb[d + 1] * (1 - covered) + g / weight * covered);
            target.Rgb[d + 2] = (byte)(target.Rgb[d + 2] * (1 - covered) + b / weight * covered);
        }
    }

    /// <summary>
    /// Draws the example page: one row each for armour and weapon, in four 288-pixel columns spaced
    /// 304 apart. The columns are the 2D icon, the raw Draw output, the finished Render, and Render
    /// at the 104-pixel bag size. Then it writes the bag mock-up and, if asked, the sweep. It
    /// returns 0 whenever it finishes.
    /// </summary>
    private static int Make(ItemThumbnailRenderer thumbs, string folder, ItemDefinition armour, ItemDefinition weapon,
                            ItemDefinition[] moreArmour, ItemDefinition[] moreWeapons, bool sweep)
    {
        int tile = 104;
        var page = new SoftRaster(1232, 728);
        page.Fill(Backdrop);
        string[] headers = ["TODAY - 2D PIXEL ART", "3D, RAW RENDER", "3D, FINISHED (AO, SHADOW, FALL-OFF)",
            "3D AT THE BAG'S OWN SIZE"];
        for (int i = 0; i < 4; i++) page.Text(16 + i * 304, 14, headers[i], 1, Ivory);

        var rows = new[] {("ARMOUR", armour), ("WEAPON", weapon)};
        for (int r = 0; r < rows.Length; r++)
        {
            var (label, item) = rows[r];
            // The rows sit at y = 44 and y = 378, leaving room under each for its label.
            int y = 44 + r * 334;
            for (int c = 0; c < 4; c++)
                page.Rect(16 + c * 304, y, 16 + c * 304 + 288, y + 288, Well);

            Blit(page, 16, y, OldIcon(item, 288), 288);

            // The first part of Draw's result is read as a 512-pixel-square RGBA buffer and
            // reduced onto the 288 cell.
            var (flat, _) = thumbs.Draw(item);
            BlitRaw(page, 320, y, flat, 512, 288);

            byte[] rich = thumbs.Render(item, 288);
            BlitRgba(page, 624, y, rich, 288);
            // At the size the bag draws it.
            int bag = tile;
            // Centres the 104 tile in the fourth cell, at x = 928 + 92 = 1020, inside a 3-pixel
            // frame.
            int x = 928 + (288 - bag) / 2, oy = y + (288 - bag) / 2;
            page.Rect(x - 3, oy - 3, x + bag + 3, oy + bag + 3, new Vector3(0.18f, 0.16f, 0.13f));
            page.Rect(x, oy, x + bag, oy + bag, Well);
            BlitRgba(page, x, oy, thumbs.Render(item, bag), bag);
            page.Text(16, y + 288 + 8, $"{label}: {item.Name.ToUpperInvariant()}", 2, Muted);
        }
        string path = Path.Combine(folder, "thumb_example.png");
        PngFile.Write(path, page.Width, page.Height, page.Rgb);
        Console.WriteLine($"Wrote {path}: {armour.Name} and {weapon.Name}.");

        // The bag gets four armours and four weapons but has three cells for each, so BagMock uses
        // only the first three of each list.
        BagMock(thumbs, folder, [armour, .. moreArmour], [weapon, .. moreWeapons]);
        if (sweep) Sweep(thumbs, folder, armour, weapon);
        return 0;
    }

    /// <summary>
    /// The same pieces at a run of turns, so a turn that puts any of them
    /// head on, mid-turn, or badly lit can be seen.
    /// </summary>
    private static void Sweep(ItemThumbnailRenderer thumbs, string folder,
                              ItemDefinition armour, ItemDefinition weapon)
    {
        // Armour turns are added to a base yaw of -π/2, while a weapon's yaw is the turn itself.
        // The grid is 10 + 10 × 160 = 1610 pixels wide.
        float[] turns = { -0.5f, -0.2f, 0f, 0.2f, 0.35f, 0.5f, 0.65f, 0.8f, 1f, 1.3f };
        var grid = new SoftRaster(10 + turns.Length * 160, 388);
        grid.Fill(Backdrop);
        ThumbnailLook look = thumbs.Look;
        for (int row = 0; row < 2; row++)
        {
            ItemDefinition item = row == 0 ? armour : weapon;
            int y = 30 + row * 174;
            for (int i = 0; i < turns.Length; i++)
            {
                thumbs.Look = row == 0
                    ? look with { ArmourYaw = -MathF.PI / 2 + turns[i] }
                    : look with { WeaponYaw = turns[i] };
                int x = 10 + i * 160;
                grid.Rect(x, y, x + 150, y + 150, Well);
                BlitRgba(grid, x, y, thumbs.Render(item, 150), 150);
                grid.Text(x, y + 150 + 3, $"TURN {turns[i]:0.00}", 1, Muted);
            }
        }
        // Restores the look saved before the loop, so later draws are not left at the last turn.
        thumbs.Look = look;
        string path = Path.Combine(folder, "thumb_sweep.png");
        PngFile.Write(path, grid.Width, grid.Height, grid.Rgb);
        Console.WriteLine("Wrote " + path + ".");
    }

    /// <summary>The real inventory screen with a showcase player, drawn
    /// offscreen through the live thumbnail service until its queue has
    /// settled, and saved as a screenshot.</summary>
    private static void RealBag(GL gl, Rendering.ItemThumbnailService service, string folder, ItemDatabase items)
    {
        var ui = new UiRenderer(gl, Paths.Shaders);
        var widgets = new Widgets(ui);
        var screen = new InventoryScreen(widgets);
        Player player = Showcase(items);

        // An offscreen target the size of the screen.
        Rendering.ItemThumbnails.Current = service;
        uint target = gl.GenFramebuffer();
        uint colour = gl.GenRenderbuffer();
        gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, colour);
        gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.Rgba8, 1920, 1080);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, target);
        gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            RenderbufferTarget.Renderbuffer, colour);
        (int w, int h) = (1920, 1080);
        // quiet counts frames in a row with nothing queued or in flight; frames caps the loop.
        int quiet = 0, frames = 0;

        void Frame()
        {
            gl.BindFramebuffer(FramebufferTarget.Framebuffer, target);
            gl.Viewport(0, 0, (uint)w, (uint)h);
            gl.ClearColor(0.36f, 0.44f, 0.50f, 1f);
            gl.Clear(ClearBufferMask.ColorBufferBit);
            ui.Begin(w, h);
            widgets.BeginFrame(new Vector2(-1, -1));
            screen.Draw(w, h, player);
            PlayerChrome.DrawTabs(widgets, w, PlayerTab.Inventory, "", _ => { }, () => { });
            ui.End();
            // Pumping after the UI is drawn means tiles that finish this frame show up on the next
            // one.
            service.Pump(6d);
            frames++;
        }

        // Pump until nothing has been queued or in flight for five frames
        // running, and at most 1500 frames.
        var clock = Stopwatch.StartNew();
        while (frames < 1500 && quiet < 5)
        {
            Frame();
            (int queued, int inFlight, _, _) = service.Counts;
            // Any new work resets the count to 0, so five idle frames must come in a row.
            quiet = queued == 0 && inFlight == 0 ? quiet + 1 : 0;
            // The short sleep gives work in flight time to finish rather than spinning the loop.
            if (inFlight > 0) Thread.Sleep(2);
        }
        // Captures a frame drawn after the last tiles arrived, not the one that found the queue
        // empty.
        Frame(); // one more frame in the settled state

        var bytes = new byte[1920 * 1080 * 3];
        // A 1920-pixel RGB row is 5760 bytes, already a multiple of 4; an alignment of 1 keeps the
        // buffer tightly packed at any width.
        gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
        gl.ReadPixels(0, 0, (uint)w, (uint)h, PixelFormat.Rgb, PixelType.UnsignedByte, new Span<byte>(bytes));
        string path = Path.Combine(folder, "thumb_realbag.png");
        // ReadPixels returns rows from the bottom up, so they are flipped before the PNG is
        // written.
        PngFile.Write(path, w, h, ProbeShot.FlipRows(bytes, w, h));
        var (_, _, ready, failed) = service.Counts;
        Console.WriteLine($"Wrote {path}: {frames} frames, {clock.Elapsed.TotalSeconds:0.0} s; {ready} thumbnails ready, {failed} failed.");
    }

    /// <summary>A player wearing leather and carrying a spread of weapons,
    /// armour, materials and reserved picks.</summary>
    private static Player Showcase(ItemDatabase items)
    {
        var player = new Player { Position = new System.Numerics.Vector3(0f, 64f, 0) };
        player.RestoreVitals(4, 625, float.MaxValue, float.MaxValue, 186, new PlayerAttributes { Health = 2, Cooking = 1 });

        // Learn the level each leather piece demands, then wear it.
        foreach (string piece in new[] { "leather_cap", "leather_jerkin", "leather_leggings", "leather_boots" })
            if (Copy(piece) is { } cover && player.Inventory.TryAdd(cover))
            {
                // When GearTier gives a demand, the matching wear level is learned before the
                // piece is equipped. A piece the inventory refuses is neither learned nor worn.
                if (Belnozo.Items.GearTier.Demands(cover) is { } demand)
                    player.Learn(Belnozo.Items.GearTier.LearnId(Belnozo.Items.GearUse.Wear, demand.Item2));
                player.EquipFromInventory(cover);
            }

        foreach (string id in new[]
        {
            "steel_cuirass", "iron_arming_sword", "flint_spear", "copper_bearded_axe",
            "iron_heater_shield", "greenwood_bow", "iron_helm", "brass_boots", "iron_greaves",
            "iron_felling_axe", "steel_edged_longsword", "miners_jacket",
        })
        {
            if (Copy(id) is { } piece) player.Inventory.TryAdd(piece);
        }

        // A stack of each of several materials.
        foreach ((ForgeMaterial material, int count) in new (ForgeMaterial, int)[]
        {
            (ForgeMaterial.Iron, 20), (ForgeMaterial.Copper, 25), (ForgeMaterial.Steel, 11),
            (ForgeMaterial.Brass, 6), (ForgeMaterial.WoolBlue, 14), (ForgeMaterial.Soot, 9),
            (ForgeMaterial.Wood, 32), (ForgeMaterial.Stone, 40), (ForgeMaterial.Leather, 7),
            (ForgeMaterial.LinenCream, 12),
        })
        {
            var stack = ItemDefinition.NewMaterial(material);
            stack.Count = count;
            player.Inventory.TryAdd(stack);
        }

        string[] picks = { "iron_arming_sword", "arrow", "fishing_pole", "cooked_meat_wolf", "flint_spear", "iron_heater_shield" };
        for (int i = 0; i < picks.Length; i++)
        {
            // Ids are placed into reserve slots 0 to 5 in order. A missing id leaves its slot
            // empty, and a stackable pick is set to 14.
            if (Copy(picks[i]) is not { } pick) continue;
            if (pick.Stackable) pick.Count = 14;
            player.Inventory.Place(Inventory.ReserveIndex(i), pick);
        }

        return player;

        ItemDefinition? Copy(string id) => items.Find(id)?.Clone();
    }

    /// <summary>Every named thing, drawn the way a tile is drawn, ninety-eight
    /// to a page, so that the whole library can be looked at together.</summary>
    private static void Gallery(ItemThumbnailRenderer thumbs, string folder, IEnumerable<ItemDefinition> library)
    {
        // A stable order, so two runs of the gallery can be compared page for
        // page.
        var all = library.OrderBy(i => i.Category).ThenBy(i => i.Name, StringComparer.Ordinal).ToList();
        // Kinds the library does not carry are drawn once each.
        foreach (Belnozo.Items.ForgeMaterial m in Enum.GetValues<Belnozo.Items.ForgeMaterial>())
            all.Add(ItemDefinition.NewMaterial(m));
        // Only Arrow and Bullet are added here, not every AmmoKind.
        foreach (Belnozo.Items.AmmoKind a in new[] {Belnozo.Items.AmmoKind.Arrow, Belnozo.Items.AmmoKind.Bullet})
            all.Add(ItemDefinition.NewAmmo(a));
        // A few asset designs.
        foreach ((string asset, string name) in new[] {("oak_chair", "Oak Chair"), ("bed_double", "Double Bed"),
                 ("anvil_block", "Anvil"), ("alembic_table", "Alembic Table"), ("bench_carpenter", "Carpenter Bench")})
            all.Add(ItemDefinition.NewAsset(asset, name));
        // Farm tools, tackle, books, a deed, a coin and every vehicle.
        foreach (ItemDefinition tool in Farm.Mint().Concat(Tackle.Mint()).Concat(FishBook.Mint())) all.Add(tool);
        all.Add(LandDeeds.Mint());
        all.Add(Coins.Mint());
        // Any exception from NewVehicle is swallowed, so a kind that cannot be built is left out
        // of the gallery.
        foreach (VehicleKind kind in Enum.GetValues<VehicleKind>())
            try { all.Add(ItemDefinition.NewVehicle(kind)); } catch (Exception) { }

        const int perPage = 98;
        // Rounds up: 250 items give (250 + 97) / 98 = 3 pages, with 54 on the last.
        int pages = (all.Count + perPage - 1) / perPage;
        for (int page = 0; page < pages; page++)
        {
            const int col = 14, rowHeight = 128, tile = 104;
            const int width = col * (tile + 10) + 10;
            int rows = (perPage + col - 1) / col;
            var sheet = new SoftRaster(width, 10 + rows * rowHeight);
            sheet.Fill(Backdrop);
            for (int i = 0; i < perPage && page * perPage + i < all.Count; i++)
            {
                ItemDefinition item = all[page * perPage + i];
                int x = 10 + (i % col) * (tile + 10), y = 10 + (i / col) * rowHeight;
                sheet.Rect(x, y, x + tile, y + tile, Well);
                BlitRgba(sheet, x, y, thumbs.Render(item, tile), tile);
                string name = item.Name.ToUpperInvariant();
                // Names are cut to 17 characters to fit under a 104 tile at text scale 1.
                sheet.Text(x, y + tile + 3, name.Length > 17 ? name[..17] : name, 1, Muted);
            }
            string path = Path.Combine(folder, $"thumb_gallery_{page + 1}.png");
            PngFile.Write(path, sheet.Width, sheet.Height, sheet.Rgb);
            Console.WriteLine($"Wrote {path}: items {page * perPage + 1} to {Math.Min(all.Count, (page + 1) * perPage)} of {all.Count}.");
        }
    }

    /// <summary>Draws the turning 3D items a screen lays out over its UI,
    /// each clipped to its own cell, through a studio camera; a screen with
    /// no such views draws nothing.</summary>
    private static void DrawCounterViews(
        GL gl, ShaderProgram shader, SceneRenderer scene,
        ItemThumbnailRenderer studio, IReadOnlyList<TradeScreen.CounterView> views,
        int width, int height)
    {
        // Returns before changing any GL state, so a screen with no views leaves the UI's state as
        // it was.
        if (views.Count == 0) return;
        float stand = WorldScale.ToVoxels(20f);
        var camera = new Camera
        {
            FovDegrees = 70f, AspectRatio = (float)width / height,
            NearPlane = WorldScale.ToVoxels(0.1f), FarPlane = WorldScale.ToVoxels(200f),
        }.Studio();
        // The visible world height at distance stand is 2 × stand × tan(fov / 2). With fov 70 that
        // is about 1.40 × stand, and dividing by 1080 gives world units per screen pixel. Scaling
        // it by PxPerVoxel sizes each item in voxels.
        float worldPerPixel = (2f * stand * MathF.Tan(camera.FovDegrees * MathF.PI / 360f)) / height;

        // This state change needs a depth buffer on the bound framebuffer, which RealJournal
        // attaches. Blending is enabled again at the end for the UI.
        gl.Disable(EnableCap.Blend);
        gl.Enable(EnableCap.DepthTest);
        gl.DepthMask(true);
        gl.DepthFunc(GLEnum.Less);
        gl.Enable(EnableCap.CullFace);
        gl.CullFace(TriangleFace.Back);
        gl.Clear(ClearBufferMask.DepthBufferBit);
        shader.Use();
        shader.SetMatrix("uViewProj", camera.ViewProjection);
        shader.SetVector3("uCameraPos", camera.Position);
        studio.UseStudioLighting();
        shader.SetFloat("uAlpha", 1f);
        gl.Enable(EnableCap.ScissorTest);
        foreach (TradeScreen.CounterView v in views)
        {
            int x0 = (int)MathF.Floor(v.ClipX), x1 = (int)MathF.Ceiling(v.ClipX + v.ClipW);
            int y0 = (int)MathF.Floor(v.ClipY), y1 = (int)MathF.Ceiling(v.ClipY + v.ClipH);
            // Clip rects that round to zero width or height are skipped.
            if (x1 <= x0 || y1 <= y0) continue;
            // Flips y, because clip rects are measured from the top and GL scissor boxes from the
            // bottom.
            gl.Scissor(x0, height - y1, (uint)(x1 - x0), (uint)(y1 - y0));
            // Converts the centre of the view rect to normalized device coordinates, with y
            // flipped. The item is placed where that ray meets distance stand.
            float ndcX = (v.X + v.W * 0.5f) / width * 2f - 1f;
            float ndcY = 1f - (v.Y + v.H * 0.5f) / height * 2f;
            scene.DrawCounterItem(v.Item, camera.PointAtNdc(ndcX, ndcY, stand),
                                  v.Spin, v.PxPerVoxel * worldPerPixel, v.Middle);
        }
        gl.Disable(EnableCap.ScissorTest);
        gl.Disable(EnableCap.DepthTest);
        gl.Enable(EnableCap.Blend);
    }

    /// <summary>Draws each journal tab with a settled thumbnail service and
    /// saves one screenshot per tab.</summary>
    private static void RealJournal(GL gl, Rendering.ItemThumbnailService service, string folder,
                                    SceneRenderer scene, ShaderProgram shader, ItemThumbnailRenderer studio)
    {
        Rendering.ItemThumbnails.Current = service;
        uint target = gl.GenFramebuffer();
        uint colour = gl.GenRenderbuffer();
        gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, colour);
        gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.Rgba8, 1920, 1080);
        gl.BindFramebuffer(FramebufferTarget.Framebuffer, target);
        gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            RenderbufferTarget.Renderbuffer, colour);
        // Unlike RealBag, this target gets a depth renderbuffer, which DrawCounterViews clears and
        // tests against.
        uint depth = gl.GenRenderbuffer();
        gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depth);
        gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24, 1920, 1080);
        gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            RenderbufferTarget.Renderbuffer, depth);

        foreach (string tab in new[] { "quests", "done", "next", "townboard", "achievements", "spear", "collections", "collections-armour", "found", "found-armour", "shipwrecked" })
        {
            // Each tab gets a new UI renderer and widget set, so nothing from the previous tab's
            // scene is carried over.
            var ui = new UiRenderer(gl, Paths.Shaders);
            var widgets = new Widgets(ui);
            var captured = JournalShot.Scene(widgets, tab);
            Action<int, int> draw = captured.Draw;
            int quiet = 0, frames = 0;
            void Frame()
            {
                gl.BindFramebuffer(FramebufferTarget.Framebuffer, target);
                gl.Viewport(0, 0, 1920, 1080);
                gl.ClearColor(0.36f, 0.44f, 0.50f, 1f);
                gl.Clear(ClearBufferMask.ColorBufferBit);
                ui.Begin(1920, 1080);
                widgets.BeginFrame(new Vector2(-1f, -1f));
                draw(1920, 1080);
                ui.End();
                // Drawn after ui.End so the turning items land on top of the finished UI in their
                // cells.
                DrawCounterViews(gl, shader, scene, studio, captured.Views(), 1920, 1080);
                service.Pump(6d);
                frames++;
            }
            var clock = Stopwatch.StartNew();
            // The same settling rule as RealBag applies: five idle frames in a row, at most 1500
            // frames, and then one more frame before capture.
            while (frames < 1500 && quiet < 5)
            {
                Frame();
                (int queued, int inFlight, _, _) = service.Counts;
                quiet = queued == 0 && inFlight == 0 ? quiet + 1 : 0;
                if (inFlight > 0) Thread.Sleep(2);
            }
            Frame();
            var bytes = new byte[1920 * 1080 * 3];
            gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
            gl.ReadPixels(0, 0, 1920, 1080, PixelFormat.Rgb, PixelType.UnsignedByte, new Span<byte>(bytes));
            string path = Path.Combine(folder, "thumb_journal_" + tab + ".png");
            PngFile.Write(path, 1920, 1080, ProbeShot.FlipRows(bytes, 1920, 1080));
            var (_, _, ready, failed) = service.Counts;
            Console.WriteLine($"Wrote {path}: {frames} frames, {clock.Elapsed.TotalSeconds:0.0} s; {ready} thumbnails ready, {failed} failed.");
        }
    }

    /// <summary>The items named on the command line, eight to a row; an id
    /// with the "asset:" prefix is drawn as that asset design.</summary>
    private static void Candidates(ItemThumbnailRenderer thumbs, string folder, ItemDatabase items, string[] ids)
    {
        // Rounds up to whole rows of eight; the width 1290 is 10 + 8 × 160.
        int rows = (ids.Length + 7) / 8;
        var sheet = new SoftRaster(1290, 10 + rows * 174);
        sheet.Fill(Backdrop);
        for (int i = 0; i < ids.Length; i++)
        {
            int x = 10 + (i % 8) * 160, y = 10 + (i / 8) * 174;
            sheet.Rect(x, y, x + 150, y + 150, Well);
            // Strips the six-character "asset:" prefix and uses the rest as both design id and
            // name. Other ids are looked up in the library.
            ItemDefinition? item = ids[i].StartsWith("asset:", StringComparison.Ordinal)
                ? ItemDefinition.NewAsset(ids[i][6..], ids[i][6..])
                : items.Find(ids[i])?.Clone();
            // An unknown id still gets its well and label, with an empty cell.
            if (item != null) BlitRgba(sheet, x, y, thumbs.Render(item, 150), 150);
            string name = ids[i].ToUpperInvariant();
            sheet.Text(x, y + 150 + 3, name.Length > 24 ? name[..24] : name, 1, Muted);
        }
        string path = Path.Combine(folder, "thumb_candidates.png");
        PngFile.Write(path, sheet.Width, sheet.Height, sheet.Rgb);
        Console.WriteLine($"Wrote {path}: {ids.Length} items.");
    }

    /// <summary>
    /// Paints the inventory screen as it is now, then the same screen with 3D tiles pasted into
    /// chosen cells. It then writes a side-by-side crop of the bag area.
    /// </summary>
    private static void BagMock(ItemThumbnailRenderer thumbs, string folder, ItemDefinition[] armours, ItemDefinition[] weapons)
    {
        // Three armour pieces and three weapons, each in a fixed cell of the bag.
        var worn = armours;
        var carried = weapons;
        int[] armourCells = { 4, 6, 9 };
        int[] weaponCells = { 3, 8, 10 };
        var drawn = new Dictionary<int, ItemDefinition>();
        // Cells are filled in order up to the shorter of the cell list and the item list; a cell
        // index used twice would keep the later item.
        for (int i = 0; i < armourCells.Length && i < worn.Length; i++) drawn[armourCells[i]] = worn[i];
        for (int i = 0; i < weaponCells.Length && i < carried.Length; i++) drawn[weaponCells[i]] = carried[i];

        var player = BagShot.Populate("default", drawn);
        var entries = drawn.Select(p => (index: p.Key, item: p.Value)).ToList();

        // The bag as it is, and the same bag with the new tiles in those cells.
        var rig = new BagRig(player) { CanvasWidth = 1920, CanvasHeight = 1080 };
        rig.Frame();
        PlayerChrome.DrawTabs(rig.Widgets, 1920, PlayerTab.Inventory, "", _ => { }, () => { });
        byte[] painted = UiShot.Paint(rig.Ui, 1920, 1080);
        PngFile.Write(Path.Combine(folder, "thumb_bag_now.png"), 1920, 1080, painted);
        var modern = (byte[])painted.Clone();
        // The cell is the slot size less 5 pixels on each side, so a 64-pixel slot gives a
        // 54-pixel tile.
        float slot = InventoryScreen.SquareSizes.Item1;
        int pad = 5, cell = (int)slot - pad * 2;
        foreach ((int index, ItemDefinition piece) in entries)
        {
            // Each chosen index must have a square on screen; a null centre throws here.
            Vector2 at = rig.Screen.SquareCentre(index)!.Value;
            int x = (int)MathF.Round(at.X - slot * 0.5f) + pad;
            int y = (int)MathF.Round(at.Y - slot * 0.5f) + pad;
            for (int r = 0; r < cell; r++)
                for (int c = 0; c < cell; c++)
                {
                    int o = ((y + r) * 1920 + x + c) * 3;
                    // Each cell is first cleared to a dark well so the old 2D icon does not show
                    // through the tile's transparent pixels. Nothing is clipped to the 1920 by
                    // 1080 canvas.
                    modern[o] = 28; modern[o + 1] = 25; modern[o + 2] = 21;
                }
            byte[] tile = thumbs.Render(piece, cell, 0.03f);
            for (int r = 0; r < cell; r++)
                for (int c = 0; c < cell; c++)
                {
                    int s = (r * cell + c) * 4, o = ((y + r) * 1920 + x + c) * 3;
                    float a = tile[s + 3] / 255f;
                    modern[o] = (byte)(modern[o] * (1 - a) + tile[s] * a);
                    modern[o + 1] = (byte)(modern[o + 1] * (1 - a) + tile[s + 1] * a);
                    modern[o + 2] = (byte)(modern[o + 2] * (1 - a) + tile[s + 2] * a);
                }
        }
        PngFile.Write(Path.Combine(folder, "thumb_bag.png"), 1920, 1080, modern);

        // And the two side by side, cropped to the bag as the screen lays it out.
        var measured = InventoryScreen.Measured;
        // The crop starts 10 pixels left of and above the measured bag and is 20 pixels larger
        // each way. The sheet holds two crops with 24-pixel margins, plus 40 pixels above for the
        // headers and 24 below.
        int bagLeft = (int)measured.Item1 - 10, bagTop = (int)measured.Item4 - 10;
        int crop = (int)measured.Item5 + 20, top = (int)measured.Item3 + 20;
        var sheet = new SoftRaster(crop * 2 + 72, top + 40 + 24);
        sheet.Fill(Backdrop);
        sheet.Text(24, 14, "TODAY - 2D PIXEL ART", 1, Ivory);
        sheet.Text(48 + crop, 14, "NEW - 3D, ARMOUR AND WEAPONS FIRST", 1, Ivory);
        // Copies each crop row from both canvases, the old on the left and the new one 24 pixels
        // past the first crop.
        for (int row = 0; row < top; row++)
        {
            System.Buffer.BlockCopy(painted, ((bagTop + row) * 1920 + bagLeft) * 3,
                             sheet.Rgb, ((40 + row) * sheet.Width + 24) * 3, crop * 3);
            System.Buffer.BlockCopy(modern, ((bagTop + row) * 1920 + bagLeft) * 3,
                             sheet.Rgb, ((40 + row) * sheet.Width + 48 + crop) * 3, crop * 3);
        }
        PngFile.Write(Path.Combine(folder, "thumb_compare.png"), sheet.Width, sheet.Height, sheet.Rgb);
        Console.WriteLine($"Wrote {Path.Combine(folder, "thumb_bag.png")} (and thumb_bag_now.png): {entries.Count} pieces drawn the new way.");
    }
}
