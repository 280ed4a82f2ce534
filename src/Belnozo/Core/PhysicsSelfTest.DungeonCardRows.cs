using System.Text.Json.Serialization;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using static Belnozo.World.Biomes;
using Belnozo.World.Features;
using Silk.NET.Input;
using Silk.NET.Maths;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    static int RunDungeonCardAttackChecks()
    {
        // Each Check adds its count to the total, and the method returns that sum.
        int failures = 0;
        // The card's attack pace, stepped on the shipped brute's spawner and boss cards, is
        // checked by the bench's own probe.
        failures += Check("a dungeon card sets how often its creatures swing - a spawner's and the boss's, a tenth a press, back to the design's own", new ckf().anlu);
        failures += Check("the dungeon's DEATH row sets where a death wakes you - AT THE START, or BEFORE BOSS - a press each way", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_deathrow_" + Guid.NewGuid());
            try
            {
                var mobs = new MobDatabase(Paths.Mobs);
                mobs.Load();
                var ui = new UiRenderer();
                var widgets = new Widgets(ui);
                // Every database is rooted under the per-run temp folder, so the finally block
                // removes whatever the screen writes.
                var forge = new DungeonForgeScreen(widgets, new DungeonDatabase(Path.Combine(dir, "dungeons")), new DungeonRoomDatabase(Path.Combine(dir, "rooms")), mobs, new ItemDatabase(Path.Combine(dir, "items"), seedDerived: true), new AssetDatabase(Path.Combine(dir, "assets")));
                Belnozo.Items.DungeonBlueprint open = new Belnozo.Items.DungeonBlueprint { Name = "Checked" };
                open.Bosses.Add(new Belnozo.Items.DungeonBoss { Mob = "brute" });
                OpenDeathRow(ui, widgets, forge, open);
                // A fresh blueprint is expected to wake its dead at the start, so this is checked
                // before any press; the two presses after it must flip the setting and then flip
                // it back.
                bool startsAtStart = !DungeonFeature.RespawnsBeforeBoss(open);
                string first = PressDeathRow(ui, widgets, forge, open);
                bool beforeBoss = DungeonFeature.RespawnsBeforeBoss(open);
                string second = PressDeathRow(ui, widgets, forge, open);
                bool backAtStart = !DungeonFeature.RespawnsBeforeBoss(open);
                Console.WriteLine($"    a new dungeon wakes its dead at the start {startsAtStart}; a press: '{first}'; another: '{second}'");
                // The non-short-circuit & still evaluates every flag, though each was already read
                // above.
                return startsAtStart & beforeBoss & backAtStart;
            }
            finally
            {
                try { Directory.Delete(dir, true); }
                catch { }
            }
        });
        return failures;
    }

    /// <summary>Draws the dungeon bench's dial plate in a fresh frame, so the DEATH row stands where a press can find it.</summary>
    static void OpenDeathRow(UiRenderer ui, Widgets widgets, DungeonForgeScreen forge, Belnozo.Items.DungeonBlueprint open)
    {
        ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
        forge.DrawDialsForChecks(100f, 100f, 420f, 900f, open);
    }

    /// <summary>
    /// Presses the forward arrow on the DEATH row and returns what the row reads after the
    /// press, its words joined by spaces.
    /// </summary>
    static string PressDeathRow(UiRenderer ui, Widgets widgets, DungeonForgeScreen forge, Belnozo.Items.DungeonBlueprint open)
    {
        OpenDeathRow(ui, widgets, forge, open);
        float row = forge.DeathRowForChecks;
        bool OnTheRow(Written w) => w.Y >= row && w.Y < row + GmTools.RowH;
        // The row's arrows are "<" and ">", and the last ">" on it is the forward one.
        if (ReadBack(ui).Where(w => OnTheRow(w) && w.Text == ">").Select(w => (Written?)w).LastOrDefault() is not { } forward)
            return "";
        widgets.Click(new System.Numerics.Vector2((forward.X + forward.Right) * 0.5f, (forward.Y + forward.Bottom) * 0.5f), false);
        OpenDeathRow(ui, widgets, forge, open);
        row = forge.DeathRowForChecks;
        return string.Join(" ", ReadBack(ui).Where(OnTheRow).Select(w => w.Text));
    }
}
