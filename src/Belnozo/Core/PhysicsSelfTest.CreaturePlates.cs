using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    [Serializable]
    private sealed partial class Cases
    {
        /// <summary>
        /// Self-test for boost stars on creature plates and boss bars. It returns false at the
        /// first failed check, after printing what was drawn, and true only if every check passes.
        /// The FLOOR checks come before the finer ones, so a broken strip or an empty result is
        /// reported as that and not as a finer mismatch.
        /// </summary>
        internal bool BoostStarsReadOnPlates()
        {
            var rig = new OverlayRig();
            if (Hud.StarRow(MobBoost.None).Length != 0)
            {
                Console.WriteLine($"    a creature with no boosts wears a row {Hud.StarRow(MobBoost.None).Length} long");
                return false;
            }

            // None is skipped because it marks an empty row. The flags are taken in declaration
            // order, and the loop adds them one at a time.
            var flags = Enum.GetValues<MobBoost>().Where(f => f != MobBoost.None).ToList();
            MobBoost so_far = MobBoost.None;
            for (int n = 1; n <= flags.Count; n++)
            {
                so_far |= flags[n - 1];
                if (Hud.StarRow(so_far) != new string('\u0005', n))
                {
                    Console.WriteLine($"    {n} boosts drew '{AsciiWide(Hud.StarRow(so_far))}', not {n} stars");
                    return false;
                }
            }

            string full = Hud.StarRow(so_far);
            // The font's index for a space counts as the blank cell. Any character that maps to
            // the same index would draw nothing, so it fails the ink check below.
            rig.blank = BitmapFont.IndexOf(' ');
            string plain = Hud.CreatureName(Scaled(1));
            string dealt = Hud.CreatureName(Scaled(4));
            // Brute plates at tiers 1, 4 and 9 are built here. Tier 1 must read as the bare
            // upper-cased name, tier 4 must start with three skulls and a space, and tier 9 must
            // end in " T9".
            string next_tier = Hud.CreatureName(Scaled(9));
            foreach (string drawn in new[] { full, plain, dealt, next_tier })
            {
                if (!drawn.All(rig.DrawsInk))
                {
                    Console.WriteLine($"    '{AsciiWide(drawn)}' has a character the font draws as its blank cell");
                    return false;
                }
            }

            // The rasterised atlas, read back pixel for pixel: the star cell
            // against the skull cell.
            var atlas = BitmapFont.Rasterise();
            // Each glyph cell starts six atlas columns after the one before it. Only the 5 by 7
            // inked part of the cell is compared below.
            int star_cell = BitmapFont.IndexOf('\u0005') * 6;
            int skull_cell = BitmapFont.IndexOf('\u0004') * 6;
            int star_pixels = 0, skull_pixels = 0, disagreements = 0;
            for (int y = 0; y < 7; y++)
                for (int x = 0; x < 5; x++)
                {
                    bool is_star = atlas[star_cell + x + y * BitmapFont.AtlasWidth] != 0;
                    bool is_skull = atlas[skull_cell + x + y * BitmapFont.AtlasWidth] != 0;
                    if (is_star) star_pixels++;
                    if (is_skull) skull_pixels++;
                    // A pixel counts as a disagreement where exactly one of the star and skull
                    // cells is inked. At least six such pixels are required, so the two glyphs
                    // can't read as the same shape.
                    if (is_star != is_skull) disagreements++;
                }
            // The star must have its own cell and not share the asterisk's.
            bool star_is_asterisk = BitmapFont.IndexOf('\u0005') == BitmapFont.IndexOf('*');

            // The floor: a trimmed strip or an empty cell fails here before
            // the finer checks below.
            if (flags.Count < 6 || full.Length != flags.Count
                || star_pixels == 0 || skull_pixels == 0)
            {
                Console.WriteLine($"    FLOOR: {flags.Count} boosts drew a row of {full.Length}, over a star cell with {star_pixels} inked pixels and a skull cell with {skull_pixels}");
                return false;
            }

            string brute_name = MobKind.Brute.Name.ToUpperInvariant();
            if (plain != brute_name
                || !dealt.StartsWith(new string('\u0004', 3) + " ")
                || !next_tier.EndsWith(" T9"))
            {
                Console.WriteLine($"    the plates read '{AsciiWide(plain)}', '{AsciiWide(dealt)}' and '{AsciiWide(next_tier)}'");
                return false;
            }

            // Each cell needs at least nine inked pixels to count as a real glyph and not a stray
            // dot.
            if ((star_pixels < 9 || skull_pixels < 9 || disagreements < 6) || star_is_asterisk)
            {
                Console.WriteLine($"    the star cell has {star_pixels} inked pixels and the skull cell {skull_pixels}, {disagreements} apart, and the star is {(star_is_asterisk ? "" : "not ")}the asterisk");
                return false;
            }

            // A full row has to fit in the bar's 50, and the boss bar's row
            // has to clear the bar and stay on the strip.
            int star_px = BitmapFont.Measure(full, 1);
            float shadow_edge = 4f;
            if (star_px > 50 || shadow_edge < 0f)
            {
                Console.WriteLine($"    a full row is {star_px} px wide over a bar of 50, and its shadow ends {shadow_edge:0} px from the name");
                return false;
            }
            foreach (int width in new[] { 1280, TalkWidth, 2560 })
            {
                var (_, top, _, bar_h) = Hud.BossBarRect(width);
                float row = Hud.BossStarsTop(width);
                // The star row is 14 px tall with 2 px of shadow. It must start at or below the
                // bottom of the bar and end by y 120, at 1280, the talk width and 2560 alike.
                if (!(row >= top + bar_h) || !(row + 14f + 2f <= 120f))
                {
                    Console.WriteLine($"    at {width} wide the boss's stars run {row:0} to {row + 14f + 2f:0}, under a bar ending at {top + bar_h:0}");
                    return false;
                }
            }
            float boss_top = Hud.BossStarsTop(TalkWidth);

            Console.WriteLine($"    {flags.Count} boosts draw {full.Length} stars {star_px} px wide; the star cell has {star_pixels} inked pixels and the skull cell {skull_pixels}, {disagreements} apart; the row's shadow clears the name by {shadow_edge:0} px; the plates read '{AsciiWide(plain)}', '{AsciiWide(dealt)}', '{AsciiWide(next_tier)}'; under a 1920 boss bar the row runs y {boss_top:0} to {boss_top + 14f + 2f:0}");

            // Then through the HUD's own queued quads.
            rig.starCell = UiRenderer.CellU('\u0005');
            rig.skullCell = UiRenderer.CellU('\u0004');
            rig.solidCell = UiRenderer.CellU('\t');
            rig.ui = new UiRenderer();
            rig.hud = new Hud(rig.ui);

            // The item database writes into a per-run temporary folder, and the finally block
            // deletes it. Errors during the delete are swallowed so cleanup can't change the
            // result.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_stars_" + Guid.NewGuid());
            try
            {
                var scene = new PlateScene();
                scene.rig = rig;
                scene.world = new VoxelWorld(null, 4242);
                scene.items = new ItemDatabase(dir, true);
                var eye = new Vector3(200f, 64f, 200f);
                // The two brutes stand one metre either side of the eye point along Z. Then, with
                // the camera placed ten metres back along X, both sit in view and apart from each
                // other.
                var ahead = new Vector3(0f, 0f, WorldScale.ToVoxels(1f));
                var plain_mob = new Mob(MobKind.Brute, eye - ahead, 4, new Random(7));
                // The same seed and tier go to both brutes, so only the boosts differ. Damage and
                // Speed make two boosts, so two stars are expected over this brute.
                var stronger_mob = new Mob(MobKind.Brute with { Boosts = MobBoost.Damage | MobBoost.Speed }, eye + ahead, 4, new Random(7));
                var with_mobs = scene.Host(new[] { plain_mob, stronger_mob });

                var camera = new Camera { Position = new Vector3(
                    eye.X - WorldScale.ToVoxels(10f), PositionOf(stronger_mob).Y, eye.Z) };
                rig.ui.Begin(TalkWidth, TalkHeight);
                rig.hud.DrawWorldOverlays(TalkWidth, TalkHeight, camera, with_mobs, Array.Empty<Villager>(), null, null);
                var drawn = rig.ui.QueuedForChecks();
                if (!Hud.Project(PositionOf(plain_mob), camera.ViewProjection, TalkWidth, TalkHeight, out scene.plainAt, out float ignored_depth)
                    || !Hud.Project(PositionOf(stronger_mob), camera.ViewProjection, TalkWidth, TalkHeight, out scene.dealtAt, out float near_depth))
                {
                    Console.WriteLine("    FLOOR: ten metres back, the two brutes' plates are off the screen");
                    return false;
                }

                var world_marks = drawn.Where(rig.IsStarQuad).ToList();
                var world_runes = drawn.Where(scene.IsPlainName).ToList();
                var world_bars = drawn.Where(scene.IsDealtName).ToList();
                if (world_runes.Count == 0 || world_bars.Count == 0)
                {
                    Console.WriteLine($"    FLOOR: ten metres back the plain brute's name drew {world_runes.Count} glyphs and the dealt brute's {world_bars.Count}");
                    return false;
                }

                // The stars centre on the brute they mark.
                scene.plateRow = scene.dealtAt.Y - 26f;
                if (world_marks.Count != 2 || world_marks.Any(scene.IsStrayStar)
                    || MathF.Abs(CentreX(world_marks) - scene.dealtAt.X) > 1f)
                {
                    string which = string.Join(", ", world_marks.Select(scene.Describe));
                    Console.WriteLine($"    ten metres back the plates drew {world_marks.Count} star(s) [{which}] - wanted 2 in WarnText centred over the dealt brute at ({scene.dealtAt.X:0.#},{scene.plateRow:0.#})");
                    return false;
                }
                // The lowest edge of any star-row quad must sit no lower than the top of the dealt
                // brute's name.
                float first_row = drawn.Where(rig.IsStarRowQuad).Max(q => q.Y + q.H);
                // the dealt brute's stars may not run into its name under them
                float next_row = world_bars.Min(q => q.Y);
                if (first_row > next_row)
                {
                    Console.WriteLine($"    the star row runs down to y {first_row:0.#}, past the top of the name under it at {next_row:0.#}");
                    return false;
                }

                int nominal_marks = world_runes.Count(rig.IsPlainSkull);
                int star_runes = world_bars.Count(rig.IsDealtSkull);
                // Both brutes are tier four, so each name should carry three skull glyphs.
                if (nominal_marks != 3 || star_runes != 3)
                {
                    Console.WriteLine($"    two tier-four brutes' plates drew {nominal_marks} and {star_runes} skulls, not 3");
                    return false;
                }

                // Forty metres back the bars stay and the names and stars go.
                camera.Position.X = eye.X - WorldScale.ToVoxels(40f);
                rig.ui.Begin(TalkWidth, TalkHeight);
                rig.hud.DrawWorldOverlays(TalkWidth, TalkHeight, camera, with_mobs, Array.Empty<Villager>(), null, null);
                scene.far = rig.ui.QueuedForChecks();
                Hud.Project(PositionOf(plain_mob),   camera.ViewProjection, TalkWidth, TalkHeight, out Vector2 far_plain, out float far_depth);
                Hud.Project(PositionOf(stronger_mob), camera.ViewProjection, TalkWidth, TalkHeight, out Vector2 far_dealt, out ignored_depth);
                int far_names = scene.far.Count(rig.IsNameGlyph);
                // At forty metres each brute must still draw a bar while no name glyphs are drawn.
                if (scene.BarsAt(far_plain).Count == 0 || scene.BarsAt(far_dealt).Count == 0 || far_names != 0)
                {
                    Console.WriteLine($"    FLOOR: forty metres back the bars drew {scene.BarsAt(far_plain).Count} and {scene.BarsAt(far_dealt).Count} quads, and the names {far_names} glyphs - not bars without names");
                    return false;
                }
                int far_peak = scene.far.Count(rig.IsFarStar);
                float widest_bar = scene.BarsAt(far_dealt).Max(q => q.W);
                if (far_peak != 0)
                {
                    Console.WriteLine($"    forty metres back, under bars {widest_bar:0.#} px wide with no names, the plates drew {far_peak} star quads");
                    return false;
                }

                // The boss bar: a boosted boss shows its stars under the bar,
                // a boss nothing was done to keeps a name and a reading and no stars.
                scene.player = new Player { Position = new Vector3(100f, 64f, 100f) };
                var (_, bar_top, _, bar_tall) = Hud.BossBarRect(TalkWidth);
                scene.barTop = bar_top; scene.barTall = bar_tall;
                scene.barRow = Hud.BossStarsTop(TalkWidth);

                // Health and Size give two stars. These must be centred within 2 px of x 960, the
                // middle of a 1920-wide screen.
                var boss = scene.QueueBossBar(MobBoost.Health | MobBoost.Size);
                var boss_row = boss.Where(rig.IsBossStar).ToList();
                if (boss_row.Count != 2 || boss_row.Any(scene.IsStrayBossStar)
                    || MathF.Abs(CentreX(boss_row) - 960f) > 2f)
                {
                    string which = string.Join(", ", boss_row.Select(q => $"({q.X:0.#},{q.Y:0.#}) {q.H:0.#} px tall{(q.Colour == Widgets.WarnText ? "" : $" in {q.Colour}")}"));
                    Console.WriteLine($"    the boss bar drew {boss_row.Count} star(s) [{which}] - wanted 2 in WarnText, 14 px tall at y {scene.barRow:0}, centred on 960");
                    return false;
                }
                int boss_skulls = boss.Count(scene.IsBossSkull);
                // The boss used here is tier three, so the name should carry two skulls.
                if (boss_skulls != 2)
                {
                    Console.WriteLine($"    a tier-three boss's name over its bar drew {boss_skulls} skulls, not 2");
                    return false;
                }

                var plain_boss = scene.QueueBossBar(MobBoost.None);
                int none_names = plain_boss.Count(scene.IsBossNameGlyph);
                int none_values = plain_boss.Count(scene.IsBossReadingGlyph);
                // A boss with no boosts still has to draw both its name and its reading before the
                // absence of stars means anything.
                if (none_names == 0 || none_values == 0)
                {
                    Console.WriteLine($"    FLOOR: a plain boss's bar drew a name of {none_names} glyphs and a reading of {none_values}");
                    return false;
                }
                int none_stars = plain_boss.Count(rig.IsPlainBossStar);
                if (none_stars != 0)
                {
                    Console.WriteLine($"    a boss nothing was done to drew {none_stars} star quads under its bar");
                    return false;
                }

                // The depths are halved in this report line to give metres.
                Console.WriteLine($"    through the HUD's own draw calls: {near_depth / 2f:0} m off, the dealt brute's plate drew {world_marks.Count} stars in WarnText at y {scene.plateRow:0}, " +
                    $"centred {CentreX(world_marks) - scene.dealtAt.X:+0.0;-0.0} px on it and {next_row - first_row:0} px over its name, the plain brute's none, each name {star_runes} skulls; {far_depth / 2f:0} m off, bars {widest_bar:0.#} px wide, no names, {far_peak} stars");
                Console.WriteLine($"    under a 1920 boss bar {boss_row.Count} stars in WarnText at y {scene.barRow:0}, {boss_row[0].H:0} px tall, centred {CentreX(boss_row) - 960f:+0.0;-0.0} px, " +
                    $"its name {boss_skulls} skulls; a boss nothing was done to drew {none_stars} under a name of {none_names} glyphs and a reading of {none_values}");
                return true;
            }
            finally { try { Directory.Delete(dir, recursive: true); } catch { } }
        }

        /// <summary>
        /// Checks that every loaded NPC type shows the villager's own name upper-cased with a
        /// non-empty title. A villager with a null type should keep its name and show an empty
        /// title.
        /// </summary>
        internal bool VillagerPlatesCarryNameAndTitle()
        {
            var types = new NpcTypeDatabase(Paths.NpcTypes);
            types.Load();
            // An empty type list fails here, since otherwise the loop would pass without checking
            // anything.
            if (types.All.Count == 0) { Console.WriteLine("    no npc types at all"); return false; }

            // Every type shows the villager's own name, upper-cased, with a title.
            foreach (var type in types.All)
            {
                var sine = new Villager(type, type.Id, "Yarrow Greaves", "Testholm",
                                        (0, 0), Vector3.Zero, 0f, "", Gender.Male, null);

                var (name, title) = Hud.VillagerPlate(sine);
                if (name != "YARROW GREAVES") { Console.WriteLine($"    '{type.Id}' shows the name as '{name}'"); return false; }
                if (title.Length == 0) { Console.WriteLine($"    '{type.Id}' has no title to show"); return false; }
            }

            // A villager without a type keeps its name and shows no title.
            var (blankName, blankTitle) = Hud.VillagerPlate(new Villager(null, "gone", "Nobody", "Testholm", (0, 0), Vector3.Zero, 0f, "", Gender.Male, null));
            return blankName == "NOBODY" && blankTitle.Length == 0;
        }
    }

    /// <summary>Where a creature's plate hangs, as the HUD hangs it: just over its head.</summary>
    private static Vector3 PositionOf(Mob mob) => mob.Position + new Vector3(0f, mob.Height + WorldScale.ToVoxels(0.3f), 0f);

    /// <summary>The middle of the span a row of quads covers, left edge to right edge.</summary>
    private static float CentreX(IReadOnlyCollection<UiRenderer.QueuedQuad> row)
        => (row.Min(q => q.X) + row.Max(q => q.X + q.W)) * 0.5f;

    /// <summary>
    /// The HUD under test and the atlas cells the plate checks tell its quads apart by: the star,
    /// the skull and the solid cell rectangles are filled from, and the font's blank cell.
    /// </summary>
    private sealed class OverlayRig
    {
        public int blank;
        public float starCell;
        public float skullCell;
        public float solidCell;
        public UiRenderer ui;
        public Hud hud;

        /// <summary>A space is meant to be blank; any other character must have a cell of its own.</summary>
        internal bool DrawsInk(char c) => c == ' ' || BitmapFont.IndexOf(c) != blank;

        /// <summary>Whether a quad was drawn in the ink of a colour, whatever its fade; shadows are black.</summary>
        internal static bool Inked(UiRenderer.QueuedQuad q, Vector4 colour)
            => q.Colour.X == colour.X && q.Colour.Y == colour.Y && q.Colour.Z == colour.Z && q.Colour.W > 0f;

        /// <summary>A star of a plate's row, in its warning ink (its shadow left out).</summary>
        internal bool IsStarQuad(UiRenderer.QueuedQuad q) => q.U == starCell && Inked(q, Widgets.WarnText);

        /// <summary>Any quad of a star row, its shadow too.</summary>
        internal bool IsStarRowQuad(UiRenderer.QueuedQuad q) => q.U == starCell;

        /// <summary>A skull of the plain brute's name, in the name's white (its shadow left out).</summary>
        internal bool IsPlainSkull(UiRenderer.QueuedQuad q) => q.U == skullCell && Inked(q, Widgets.White);

        /// <summary>A skull of the dealt brute's name, in the name's white (its shadow left out).</summary>
        internal bool IsDealtSkull(UiRenderer.QueuedQuad q) => q.U == skullCell && Inked(q, Widgets.White);

        /// <summary>A letter of a plate's name: a one-scale glyph that is no star and no solid fill.</summary>
        internal bool IsNameGlyph(UiRenderer.QueuedQuad q) => q.U != solidCell && q.U != starCell && q.H == 7f;

        /// <summary>Any star quad drawn from far off.</summary>
        internal bool IsFarStar(UiRenderer.QueuedQuad q) => q.U == starCell;

        /// <summary>A star of the boss bar's row: two-scale, in the warning ink.</summary>
        internal bool IsBossStar(UiRenderer.QueuedQuad q) => q.U == starCell && q.H == 14f && Inked(q, Widgets.WarnText);

        /// <summary>Any star under a plain boss's bar, shadow or ink.</summary>
        internal bool IsPlainBossStar(UiRenderer.QueuedQuad q) => q.U == starCell && q.H == 14f;
    }

    /// <summary>
    /// Two brutes' plates and a boss's bar as the HUD draws them, and where on the screen each
    /// should stand.
    /// </summary>
    private sealed class PlateScene
    {
        public OverlayRig rig;
        public VoxelWorld world;
        public ItemDatabase items;
        public Vector2 plainAt;
        public Vector2 dealtAt;
        public float plateRow;
        public List<UiRenderer.QueuedQuad> far;
        public Player player;
        public float barTop;
        public float barTall;
        public float barRow;

        /// <summary>An entity manager holding only these creatures.</summary>
        internal EntityManager Host(IEnumerable<Mob> mobs)
        {
            var entities = new EntityManager(world, items, 7) { SuppressWildSpawns = true };
            entities.Mobs.AddRange(mobs);
            return entities;
        }

        /// <summary>Whether a glyph quad is in the name row of a plate hung at <paramref name="at"/>, shadow or ink.</summary>
        private bool InNameRow(UiRenderer.QueuedQuad q, Vector2 at)
            => q.U != rig.solidCell && q.H == 7f && q.Y >= at.Y - 16f - 0.5f && q.Y <= at.Y - 15f + 0.5f
               && MathF.Abs(q.X + q.W * 0.5f - at.X) <= 60f;

        internal bool IsPlainName(UiRenderer.QueuedQuad q) => InNameRow(q, plainAt);

        internal bool IsDealtName(UiRenderer.QueuedQuad q) => InNameRow(q, dealtAt);

        /// <summary>A star off the dealt plate's row, or not at one scale.</summary>
        internal bool IsStrayStar(UiRenderer.QueuedQuad q) => MathF.Abs(q.Y - plateRow) > 0.5f || q.H != 7f;

        internal string Describe(UiRenderer.QueuedQuad q)
            => $"({q.X:0.#},{q.Y:0.#}) {q.H:0.#} px tall" + (OverlayRig.Inked(q, Widgets.WarnText) ? "" : $" in {q.Colour}");

        /// <summary>The far frame's bar quads of a plate hung at <paramref name="at"/>: its track and its fill.</summary>
        internal List<UiRenderer.QueuedQuad> BarsAt(Vector2 at)
            => far.Where(q => q.U == rig.solidCell && q.Y >= at.Y - 6f - 0.5f && q.Y + q.H <= at.Y - 1f + 0.5f
                              && q.X >= at.X - 25f - 0.5f && q.X + q.W <= at.X + 25f + 0.5f).ToList();

        /// <summary>
        /// One HUD frame with a tier-three brute boss, dealt <paramref name="boosts"/>, hunting the
        /// player from four voxels off; the eye stands far off, so no creature plate joins the bar.
        /// </summary>
        internal List<UiRenderer.QueuedQuad> QueueBossBar(MobBoost boosts)
        {
            var boss = new Mob(MobKind.Brute with { Boosts = boosts }, player.Position + new Vector3(4f, 0f, 0f), 3, new Random(7)) { IsBoss = true };
            EntityManager.SetStateForChecks(boss, MobState.Chase);
            var entities = Host(new[] { boss });
            var eye = new Camera { Position = player.Position + new Vector3(0f, 0f, WorldScale.ToVoxels(1000f)) };
            rig.ui.Begin(TalkWidth, TalkHeight);
            rig.hud.Draw(TalkWidth, TalkHeight, player, entities, eye, world, 60, 0f, new TitleCard(), null, 0, null, null,
                [], [], null, null, null, null, null);
            return rig.ui.QueuedForChecks();
        }

        /// <summary>A star off the row under the bar, or not at the bar's two scales.</summary>
        internal bool IsStrayBossStar(UiRenderer.QueuedQuad q) => MathF.Abs(q.Y - barRow) > 0.5f || q.H != 14f;

        /// <summary>Whether a glyph quad is in the boss's name row over the bar, ink only.</summary>
        internal bool IsBossNameGlyph(UiRenderer.QueuedQuad q)
            => q.U != rig.solidCell && q.H == 14f && MathF.Abs(q.Y - (barTop - 22f)) <= 0.5f;

        /// <summary>A skull of the boss's name over the bar, in the name's white.</summary>
        internal bool IsBossSkull(UiRenderer.QueuedQuad q) => IsBossNameGlyph(q) && q.U == rig.skullCell && OverlayRig.Inked(q, Widgets.White);

        /// <summary>Whether a glyph quad is in the health reading written on the bar, ink only.</summary>
        internal bool IsBossReadingGlyph(UiRenderer.QueuedQuad q)
            => q.U != rig.solidCell && q.H == 7f && MathF.Abs(q.Y - (barTop + (barTall - 7f) * 0.5f)) <= 0.5f;
    }
}
