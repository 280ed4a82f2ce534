/*
 * Renders the levels screen to PNG images in named scenes, or writes the text of every level
 * benefit to a file. Run reads the arguments: "words" goes to Words, "all" writes each scene in
 * Scenes, and anything else picks one scene and an output path. Write sizes the canvas with
 * CanvasOf and builds a renderer, widgets, screen and player from Character. It then sets the
 * selection, lesson or key presses the scene needs, draws two frames, and for "tip" draws one more
 * with a hovered row before saving.
 */
using System.Numerics;
using Attribute = Belnozo.Core.Attribute;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Renders the levels screen to an image for checking, in one of several scenes,
/// or writes out the words of every level's tooltip.
/// </summary>
internal static class LevelsShot
{
    /// <summary>
    /// A null or unknown scene falls to the last arm and gets 1920 by 1080.
    /// </summary>
    internal static (int Width, int Height) CanvasOf(string? scene) => (scene, true) switch
    {
        ("wide", _) => (2580, 1080),
        ("tall", _) => (1920, 1440), // 4:3, more rows than fit at 1080p.
        _ => (1920, 1080),
    };

    /// <summary>
    /// Run checks args[1] against these names, and "all" writes them in this order.
    /// </summary>
    static readonly string[] Scenes = ["default", "fresh", "late", "lesson", "keys", "wide", "tall", "tip"];

    /// <summary>Every word each level tooltip will say.</summary>
    internal static string Words()
    {
        // Load runs before Mint reads mobs.All.
        var mobs = new Items.MobDatabase(Paths.Mobs);
        mobs.Load();

        foreach (var item in Items.Larder.Mint(mobs.All)) { } // Enumerating mints the items.

        var words = new System.Text.StringBuilder();

        foreach (var attribute in LifeSkills.All)
        {
            words.AppendLine(PlayerAttributes.NameOf(attribute));

            foreach (var benefit in LevelsScreen.BenefitsOf(attribute))
            {
                // N0 prints the threshold with no decimals and the current culture's group
                // separators, so 12345 shows as "(from 12,345 XP)".
                words.AppendLine($"  LEVEL {benefit.Level}   {benefit.Name}   (from {benefit.ThresholdXp:N0} XP)");

                // Each line of a multi-line explanation is indented on its own.
                foreach (var line in benefit.Explain.Split('\n'))
                    words.AppendLine($"      {line}");

                words.AppendLine();
            }
        }

        return words.ToString();
    }

    public static int Run(string[] args)
    {
        // args[1] picks the mode and args[2], when present, the output file or folder.
        if (args.Length > 1 && args[1] == "words")
        {
            var file = args.Length > 2 ? args[2] : "levels_words.txt";
            System.IO.File.WriteAllText(file, Words());
            System.Console.WriteLine($"Wrote {file}: the words of every rung's tooltip.");
            return 0;
        }

        // If args[1] is neither a known scene nor "all", the scene is "default", so a lone file
        // name such as "shot.png" still renders the default scene.
        var scene = args.Length > 1 && (System.Array.Exists(Scenes, s => s == args[1]) || args[1] == "all")
            ? args[1] : "default";

        if (scene == "all")
        {
            var directory = args.Length > 2 ? args[2] : ".";
            System.IO.Directory.CreateDirectory(directory);

            foreach (var name in Scenes)
                Write(name, System.IO.Path.Combine(directory, $"levels_{name}.png"));

            return 0;
        }

        // Traced: ["x","late","a.png"] gives a.png; ["x","late"] gives levels_late.png;
        // ["x","shot.png"] gives shot.png; ["x"] gives levels_default.png.
        var path = scene != "default" || (args.Length > 1 && System.Array.Exists(Scenes, s => s == args[1]))
            ? args.Length > 2 ? args[2] : $"levels_{scene}.png"
            : args.Length > 1 ? args[1] : "levels_default.png";

        Write(scene, path);
        return 0;
    }

    /// <summary>
    /// The player each scene shows.
    /// </summary>
    internal static Player Character(string? scene)
    {
        var player = new Player();

        switch (scene)
        {
            case "fresh" or "lesson" or "keys" or "wide" or "tall":
                // Only "lesson" is leveled, to level 2 with 0 health and 2 unspent points; the
                // other four keep a new player.
                return scene == "lesson" ? Leveled(player, 2, 0, 2) : player;
            case "late":
                Leveled(player, 31, 14, 0);
                player.Attributes.SetSkillLevel(Attribute.Fishing, 52);
                // Adds two fifths of the gap between the level 52 and 53 thresholds, truncated, so
                // a gap of 1000 adds 400.
                player.Attributes.AddXp(Attribute.Fishing, (LifeSkills.XpForLevel(53) - LifeSkills.XpForLevel(52)) * 2 / 5);
                player.Attributes.SetSkillLevel(Attribute.Forging, 18);
                player.Attributes.SetSkillLevel(Attribute.Cooking, 9);
                player.Attributes.SetSkillLevel(Attribute.Harvesting, 24);
                player.Attributes.SetSkillLevel(Attribute.Farming, 33);
                player.Attributes.SetSkillLevel(Attribute.Smithing, 41);
                return player;
            default:
                Leveled(player, 4, 2, 4, 231);
                player.Attributes.SetSkillLevel(Attribute.Smithing, 7);
                player.Attributes.AddXp(Attribute.Smithing, (LifeSkills.XpForLevel(8) - LifeSkills.XpForLevel(7)) * 2 / 5);

                return player;
        }
    }

    static Player Leveled(Player player, int level, int health, int unspent, int experience = 0)
    {
        // LegacySkillPoints is set to 0 and the given health and unspent counts go in the
        // attributes.
        player.RestoreVitals(level, experience, float.MaxValue, float.MaxValue, 120,
            new PlayerAttributes { Health = health, Unspent = unspent, LegacySkillPoints = 0 });
        return player;
    }

    static void Write(string scene, string path)
    {
        var (width, height) = CanvasOf(scene);

        var renderer = new UiRenderer();
        var widgets = new Widgets(renderer);
        var screen = new LevelsScreen(widgets);
        var player = Character(scene);

        if (scene is "default" or "tip")
            screen.Select(Attribute.Smithing);

        if (scene == "late")
            screen.Select(Attribute.Fishing);

        if (scene == "lesson")
            screen.Lesson = ("LEVELS", new[] { "YOU HAVE LEVELLED UP.", "PRESS THE + BESIDE HEALTH TO SPEND A POINT.", "NOTHING IS SPENT FOR YOU." });

        if (scene == "keys")
        {
            // The keys scene presses Right, Down and Left before drawing, so the image shows the
            // screen after those keys.
            screen.OnKeyDown(Silk.NET.Input.Key.Right);
            screen.OnKeyDown(Silk.NET.Input.Key.Down);
            screen.OnKeyDown(Silk.NET.Input.Key.Left);
        }

        renderer.Begin(width, height);
        // The mouse at (-1, -1) lies outside the canvas.
        widgets.BeginFrame(new Vector2(-1, -1));
        screen.Draw(width, height, player);

        // A second frame is drawn, so it sees any state the first pass left in the screen and
        // widgets.
        renderer.Begin(width, height);
        widgets.BeginFrame(new Vector2(-1, -1));
        screen.Draw(width, height, player);

        if (scene == "tip")
        {
            // First throws if no Smithing benefit's name contains "RICH SMELT".
            var hint = LevelsScreen.BenefitsOf(Attribute.Smithing)
                .First(r => r.Name.Contains("RICH SMELT", StringComparison.Ordinal));

            // With no row for that level, the tip is skipped and the plain frame is saved.
            if (screen.RowForChecks(hint.Level) is var row && row != null)
            {
                (float x, float y, _, float rowHeight) = row.Value;
                var delay = Widgets.TipDelay;
                // The old delay is saved and restored in the finally block even if drawing throws,
                // and ForgetTip clears the tip so later shots start without it.
                Widgets.TipDelay = 0;

                try
                {
                    Widgets.ForgetTip();
                    renderer.Begin(width, height);
                    // The mouse sits 420 pixels right of the row's left edge at its vertical
                    // middle: a row at y 300 with height 40 gives y 320.
                    widgets.BeginFrame(new Vector2(x + 420, y + rowHeight * 0.5f));
                    screen.Draw(width, height, player);
                    widgets.DrawTip(width, height);
                }
                finally { Widgets.TipDelay = delay; Widgets.ForgetTip(); }
            }
        }

        UiShot.Write(renderer, width, height, path);
        System.Console.WriteLine($"Wrote {path}: {scene}, reading {screen.ReadingForChecks}.");
    }
}
