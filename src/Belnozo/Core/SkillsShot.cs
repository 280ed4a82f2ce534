/*
 * Draws the skills page, the ability icons and the ability preview film to PNG files so they can
 * be looked at outside the game. Each entry point reads its settings from args, starting at
 * args[1]; a missing argument takes a default, and a number that fails to parse takes the default
 * too. Each one loads the animation library first, then draws in order: Begin on the renderer,
 * then the widgets' frame, then the screen, then writing the file. Run, RunIcons and RunPreview
 * draw off screen through UiShot. RunLive draws in a hidden OpenGL window and reads the pixels
 * back, so the film can be compared across time.
 */
using System;
using System.Globalization;
using System.IO;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// A page to look at: who has what, what is pinned, and what each ability
/// does. Drawn off screen and written to image files.
internal static class SkillsShot
{
    public static int Run(string[] args)
    {
        int w = 1920, h = 1080;
        string pick = args.Length > 1 ? args[1] : "shriek";
        // "ability@WIDEPIXELSxHIGH", to have a look at a size the
        // recording uses but a desktop screenshot cannot reach.
        string[] wh = pick.Split('@');
        // For "leap@2560x1440" this gives pick "leap" at 2560 by 1440; if either number fails to
        // parse, the whole argument, '@' included, stays as the ability name and the size stays
        // 1920 by 1080.
        if (wh.Length == 2 && wh[1].Split('x') is { Length: 2 } d
            && int.TryParse(d[0], out int dw) && int.TryParse(d[1], out int dh))
            (pick, w, h) = (wh[0], dw, dh);
        int tier = args.Length > 2 && int.TryParse(args[2], out var t) ? t : 0;
        // The moment in the film to freeze the page at.
        float age = args.Length > 3 && float.TryParse(args[3],
            CultureInfo.InvariantCulture, out var s) ? s : 1f;
        // With no arguments this is "skills_shriek_0.png".
        string path = args.Length > 4 ? args[4] : $"skills_{pick}_{tier}.png";

        Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"),
            new Audio.SoundBank(Paths.Sfx).Has);
        World.WorldRings.Reset();
        var db = new Items.AssetDatabase(Paths.AssetDesigns);
        db.Load();
        Rendering.ItemIcon.Pieces = db;
        var ui = new Rendering.UiRenderer();
        var wg = new Rendering.Widgets(ui);
        var player = new Player();
        // Five abilities at different levels, so the page has a mix to show however the selection
        // is set.
        player.TeachAbility("shriek", 2);
        player.TeachAbility("leap", 3);
        player.TeachAbility("fissure", 1);
        player.TeachAbility("enrage", 5);
        player.TeachAbility("groundslam", 4);

        var screen = new SkillsScreen(wg) { FrozenAt = age };
        screen.Select(pick, tier);
        ui.Begin(w, h);
        wg.BeginFrame(new System.Numerics.Vector2(-1, -1));
        screen.Draw(w, h, player);
        // Drawn after the screen so the tabs sit over it. The callbacks do nothing because nothing
        // is clicked in a still picture.
        PlayerChrome.DrawTabs(wg, w, PlayerTab.Skills, "", _ => { }, () => { });
        Rendering.UiShot.Write(ui, w, h, path);
        System.Console.WriteLine($"Wrote {path}.");
        return 0;
    }

    /// The same screen through the real frame and taken again later, so the
    /// movement of the film can be seen rather than argued about.
    public static int RunLive(string[] args)
    {
        string ability = args.Length > 1 ? args[1] : "shriek";
        int tier = args.Length > 2 && int.TryParse(args[2], out var t) ? t : 3;
        string prefix = args.Length > 3 ? args[3] : $"skillgl_{ability}_{tier}";
        Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"),
            new Audio.SoundBank(Paths.Sfx).Has);
        World.WorldRings.Reset();

        var opts = Silk.NET.Windowing.WindowOptions.Default;
        opts.IsVisible = false;
        opts.Size = new Silk.NET.Maths.Vector2D<int>(1920, 1080);
        opts.API = new Silk.NET.Windowing.GraphicsAPI(Silk.NET.Windowing.ContextAPI.OpenGL,
            Silk.NET.Windowing.ContextProfile.Core, Silk.NET.Windowing.ContextFlags.Default,
            new Silk.NET.Windowing.APIVersion(3, 3));
        // The GL objects below can only be made once the window's context exists. That is why they
        // start null and are filled in Load, and why Render uses them with '!'.
        using var window = Silk.NET.Windowing.Window.Create(opts);
        Silk.NET.OpenGL.GL? gl = null;
        Rendering.UiRenderer? ui = null;
        Rendering.Widgets? widgets = null;
        SkillsScreen? screen = null;
        var player = new Player();
        // Taught one level under the shown tier, with at least level 1: tier 3 teaches level 2,
        // and tiers 0 and 1 both teach level 1.
        player.TeachAbility(ability, Math.Max(1, tier - 1));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Seconds on the clock at which the two pictures are taken; a picture is only taken on the
        // first frame at or past each time.
        double[] takeAt = [2.5, 4.0];
        int taken = 0;
        byte[]? first = null;
        // Stays 1 unless the second picture is taken and shows the film's box changed.
        int exit = 1;

        window.Load += () =>
        {
            gl = window.CreateOpenGL();
            ui = new Rendering.UiRenderer(gl, Paths.Shaders);
            widgets = new Rendering.Widgets(ui);
            screen = new SkillsScreen(widgets);
            screen.Select(ability, tier);
        };
        window.Render += _ =>
        {
            gl!.Viewport(0, 0, 1920, 1080);
            gl.ClearColor(0.36f, 0.44f, 0.5f, 1f);
            gl.Clear(Silk.NET.OpenGL.ClearBufferMask.ColorBufferBit);
            ui!.Begin(1920, 1080);
            widgets!.BeginFrame(new System.Numerics.Vector2(-1, -1));
            screen!.Draw(1920, 1080, player);
            PlayerChrome.DrawTabs(widgets, 1920, PlayerTab.Skills, "", _ => { }, () => { });
            ui.End();
            // Reading happens after End and before SwapBuffers, so it reads the frame just drawn.
            if (taken < takeAt.Length && clock.Elapsed.TotalSeconds >= takeAt[taken])
            {
                var px = new byte[1920 * 1080 * 3];
                // A pack alignment of 1 keeps rows tight, so the buffer of width times height
                // times 3 bytes matches what ReadPixels writes.
                gl.PixelStore(Silk.NET.OpenGL.PixelStoreParameter.PackAlignment, 1);
                gl.ReadPixels(0, 0, 1920, 1080, Silk.NET.OpenGL.PixelFormat.Rgb,
                    Silk.NET.OpenGL.PixelType.UnsignedByte, new Span<byte>(px));
                // OpenGL gives the bottom row first; after flipping, row 0 is the top, which
                // matches the page coordinates of FilmRect used below.
                byte[] rows = ProbeShot.FlipRows(px, 1920, 1080);
                string file = $"{prefix}_{taken + 1}.png";
                World.PngFile.Write(file, 1920, 1080, rows);
                System.Console.WriteLine($"Wrote {file} at {clock.Elapsed.TotalSeconds:0.0} s.");
                if (taken == 0) first = rows;
                else if (first is not null)
                {
                    long diff = 0;
                    var (bx, by, bw, bh) = screen!.FilmRect;
                    // The box is shrunk by 4 pixels on each side, so its border does not count as
                    // movement.
                    for (int y = (int)by + 4; y < (int)(by + bh) - 4; y++)
                        for (int x = (int)bx + 4; x < (int)(bx + bw) - 4; x++)
                        {
                            int i = (y * 1920 + x) * 3;
                            // The sum of the absolute differences over the red, green and blue
                            // channels of every pixel inside the box.
                            diff += Math.Abs(rows[i] - first[i]) + Math.Abs(rows[i + 1] - first[i + 1])
                                  + Math.Abs(rows[i + 2] - first[i + 2]);
                        }
                    // A fixed limit: a film frozen in place still adds a little to the difference
                    // without crossing it.
                    bool moved = diff > 20000;
                    System.Console.WriteLine($"The film's box changed between the two pictures: {(moved ? "yes" : "NO")} (difference {diff}).");
                    exit = moved ? 0 : 1;
                }
                // The window closes after the last picture; the exit code is whatever the
                // comparison left.
                if (++taken == takeAt.Length) window.Close();
            }
            window.GLContext!.SwapBuffers();
        };
        window.Run();
        return exit;
    }

    /// Every skill's picture alone, at several sizes, pinned, and beside its
    /// drawing in the design library where it has one.
    public static int RunIcons(string[] args)
    {
        string path = args.Length > 1 ? args[1] : "skillicons.png";
        Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"),
            new Audio.SoundBank(Paths.Sfx).Has);
        var db = new Items.AssetDatabase(Paths.AssetDesigns);
        db.Load();
        Rendering.ItemIcon.Pieces = db;
        var ui = new Rendering.UiRenderer();
        var w = new Rendering.Widgets(ui);
        var names = SkillsScreen.Abilities();
        const int W = 1400, row = 130;
        // One row more than the ability count, for the "locked" picture. With 10 abilities this is
        // 20 + 11 × 130 = 1450 pixels.
        int H = 20 + (names.Count + 1) * row;
        ui.Begin(W, H);
        ui.Rect(0, 0, W, H, CharacterTheme.Panel);
        for (int i = 0; i <= names.Count; i++)
        {
            string id = i < names.Count ? names[i] : "locked";
            float y = 10 + i * row;
            CharacterTheme.Recess(ui, 10, y, W - 20, row - 10);
            w.Label(26, y + 50, 2, id.ToUpperInvariant(), CharacterTheme.Text);
            // These show what each size keeps, since shrinking a picture is
            // where its lines go.
            float x = 260;
            foreach (float size in new[] { 72f, 48f, 24f })
            {
                // Each size is centred in a 112-pixel slot: at 72 it starts 5 + 20 pixels down, at
                // 24 it starts 5 + 44 down. If Draw returns false, the slot is labelled instead.
                if (!AbilityIcons.Draw(ui, id, x, y + 5 + (112 - size) / 2, size))
                    w.Label(x, y + 50, 1, "NONE", CharacterTheme.Muted);
                // With x starting at 260, the sizes land at 260, 356 and 428, and the pinned
                // picture at 476.
                x += size + 24;
            }
            // And how it would read if a player had this one pinned.
            AbilityIcons.Draw(ui, id, x, y + 21, 72, true);
            x += 120;
            // And where it has a picture in the design library, the two
            // beside each other.
            if (!Rendering.ItemIcon.DrawAsset(ui, x, y + 5, 112, "ability_" + id))
                w.Label(x, y + 50, 1, "NO OLD DRAWING", CharacterTheme.Muted);
        }
        Rendering.UiShot.Write(ui, W, H, path);
        System.Console.WriteLine($"Wrote {path}.");
        return 0;
    }

    public static int RunPreview(string[] args)
    {
        string id = args.Length > 1 ? args[1] : "shriek";
        int tier = args.Length > 2 && int.TryParse(args[2], out var t) ? t : 5;
        string baseOut = args.Length > 3 ? args[3] : "skillpreview";
        Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"),
            new Audio.SoundBank(Paths.Sfx).Has);
        // "all", in any case, draws every staged skill; anything else draws just that one.
        string[] ids = id.Equals("all", StringComparison.OrdinalIgnoreCase) ? SkillPreview.Staged : [id];
        foreach (string skill in ids)
        {
            float[] times = [0.45f, 0.9f, 1.4f, 2.0f, 2.9f, 3.9f];
            // A fresh renderer for each skill, so each file holds only its own six panels.
            var ui = new Rendering.UiRenderer();
            ui.Begin(1920, 720);
            var preview = new SkillPreview();
            for (int i = 0; i < times.Length; i++)
            {
                // Six moments in three columns and two rows of 640 by 360. For i = 4 the panel is
                // at (640, 360). Panels are drawn 638 by 358, leaving a 2-pixel gap.
                float x = i % 3 * 640, y = i / 3 * 360;
                preview.Draw(ui, x, y, 638, 358, skill, tier, times[i]);
                ui.Text(x + 6, y + 360 - 22, 2, new System.Numerics.Vector4(1, 1, 1, 1), $"{times[i]:0.0}S");
            }
            // With more than one skill, each file gets the skill's name added, e.g.
            // "skillpreview_leap.png". A single skill uses the base name and adds ".png" only if
            // the name lacks it.
            string path = ids.Length > 1 ? $"{baseOut}_{skill}.png"
                : baseOut.EndsWith(".png") ? baseOut : baseOut + ".png";
            Rendering.UiShot.Write(ui, 1920, 720, path);
            System.Console.WriteLine($"Wrote {path}.");
        }
        return 0;
    }
}
